/*
 * Holds four independent float edge widths (left, top, right, bottom). Zero builds a new all-zero
 * value on each access.
 */
namespace LorraLia.ImGuiSdk;

public struct ImGuiThickness
{
    public float Left;
    public float Top;
    public float Right;
    public float Bottom;

    public ImGuiThickness(float left, float top, float right, float bottom)
    {
        this.Left = left;
        this.Top = top;
        this.Right = right;
        this.Bottom = bottom;
    }

    public static ImGuiThickness Zero => new(0, 0, 0, 0);
}
