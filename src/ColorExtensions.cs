/*
 * Converts colors between System.Drawing, WPF, packed 32-bit and Vector4 forms used by ImGui draw
 * calls. Byte channels become floats by multiplying with Inv255, so 255 maps to 1.0 and 0 stays 0.
 */
using System.Drawing;
using System.Numerics;

namespace LorraLia.ImGuiSdk;

public static class ColorExtensions
{
    private const float Inv255 = 1f / 255f;

    public static Color WithAlpha(this Color color, byte alpha)
    {
        return Color.FromArgb(alpha, color.R, color.G, color.B);
    }

    public static uint ToImGuiColor(this Color c)
    {
        // Packs A,B,G,R from the high byte down, with R in the lowest byte; opaque red (A=255,
        // R=255) gives 0xFF0000FF.
        return (uint)(c.A << 24 | c.B << 16 | c.G << 8 | c.R);
    }

    public static Vector4 ToImGuiVector(this Color c)
    {
        return new Vector4(c.R * Inv255, c.G * Inv255, c.B * Inv255, c.A * Inv255);
    }

    public static Vector4 ToImGuiVector(this System.Windows.Media.Color c)
    {
        return new Vector4(c.R * Inv255, c.G * Inv255, c.B * Inv255, c.A * Inv255);
    }
    
    /// <summary>
    /// Reads A,R,G,B from the high byte down, which is not the A,B,G,R order ToImGuiColor writes.
    /// </summary>
    public static Vector4 ToImGuiVector(this uint argb)
    {
        byte a = (byte)(argb >>  24);
        byte r = (byte)(argb >>  16);
        byte g = (byte)(argb >>   8);
        byte b = (byte)(argb);
        return new Vector4(r * Inv255, g * Inv255, b * Inv255, a * Inv255);
    }

    public static uint ToImGuiU32(this Vector4 rgba)
    {
        return ImGuiNET.ImGui.ColorConvertFloat4ToU32(rgba);
    }
}
