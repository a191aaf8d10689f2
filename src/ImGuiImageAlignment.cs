/*
 * Image alignment choices; it is not a flag set, so a value holds one choice.
 */
using SixLabors.ImageSharp.Processing;

namespace LorraLia.ImGuiSdk;

public enum ImGuiImageAlignment
{
    Left,
    Center,
    Right,
    Top,
    Middle,
    Bottom
}
