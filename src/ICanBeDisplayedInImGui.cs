namespace LorraLia.ImGuiSdk;

/// <summary>
/// Object that can declare its UI
/// </summary>
public interface ICanBeDisplayedInImGui
{
    /// <summary>
    /// Draws the object's UI into the current ImGui context.
    /// </summary>
    void ToImGui();
}
