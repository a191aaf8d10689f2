/*
 * Holds per-window state shared between a window host and its content. Content can rename the
 * window, ask for focus, or close it.
 */
namespace LorraLia.ImGuiSdk;

public sealed class ImGuiWindowCtx
{
    internal ImGuiWindowCtx(string id, string title)
    {
        Id = id;
        Title = title;
    }

    public string Id { get; }
    public string Title { get; set; }
    public bool FocusRequested { get; set; }
    public bool CloseRequested { get; internal set; }
    public void Close() => CloseRequested = true;
}
