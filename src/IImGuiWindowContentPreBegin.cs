/*
 * Extends window content with a PreBegin hook that also receives the window context.
 */
namespace LorraLia.ImGuiSdk;

public interface IImGuiWindowContentPreBegin : IImGuiWindowContent
{
    void PreBegin(ImGuiWindowCtx window);
}
