/*
 * Reports whether both components of a vector are finite: neither NaN nor infinite.
 */
using System.Numerics;

namespace LorraLia.ImGuiSdk;

internal static class VectorExtensions
{
    public static bool IsValid(this Vector2 v)
    {
        return !float.IsNaN(v.X) && !float.IsNaN(v.Y) &&
               !float.IsInfinity(v.X) && !float.IsInfinity(v.Y);
    }
}
