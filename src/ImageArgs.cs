/*
 * Immutable record struct with value equality and init-only settings; default leaves Alt and every
 * nullable member null and both Percent flags false.
 */
using System.Numerics;

namespace LorraLia.ImGuiSdk;

public readonly record struct ImageArgs
{
    public string Alt { get; init; }

    public float? Width { get; init; }

    public bool WidthPercent { get; init; }

    public float? Height { get; init; }

    public bool HeightPercent { get; init; }

    public Vector4? BorderColor { get; init; }
    
    public ImGuiThickness? BorderThickness { get; init; }
    
    public ImGuiThickness? Padding { get; init; }

    public ImGuiImageAlignment? Alignment { get; init; }
}
