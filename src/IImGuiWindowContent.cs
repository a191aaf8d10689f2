namespace LorraLia.ImGuiSdk;

/// <summary>
/// Object that can be displayed in ImGui window with additional context
/// </summary>
public interface IImGuiWindowContent : ICanBeDisplayedInImGui
{
    /// <summary>
    /// Draw overload that also receives the hosting window context.
    /// </summary>
    void ToImGui(ImGuiWindowCtx window);
}
