/*
 * Extension methods on ImDrawListPtr that accept System.Drawing types or draw dashed shapes, all
 * ending in ImGui's own AddLine, AddRect or AddCircleFilled calls. The Color and Rectangle
 * overloads convert through ToImGuiColor and the rectangle's edges. The dashed helpers walk along
 * a line or a circle and emit one solid line per dash.
 */
using System.Drawing;
using System.Numerics;
using ImGuiNET;

namespace LorraLia.ImGuiSdk;

public static class ImGuiExtensions
{
    public static void AddCircleFilled(this ImDrawListPtr ptr, Vector2 center, float radius, Color color)
    {
        ptr.AddCircleFilled(center, radius, color.ToImGuiColor());
    }

    public static void AddRect(this ImDrawListPtr ptr, Rectangle rect, Color color)
    {
        // Left/Top become the min corner and Right/Bottom the max corner, so Rectangle(10, 20, 30,
        // 40) draws from (10,20) to (40,60).
        ptr.AddRect(new Vector2(rect.Left, rect.Top), new Vector2(rect.Right, rect.Bottom), color.ToImGuiColor());
    }

    public static void AddRect(this ImDrawListPtr ptr, Rectangle rect, Color color, float rounding)
    {
        ptr.AddRect(new Vector2(rect.Left, rect.Top), new Vector2(rect.Right, rect.Bottom), color.ToImGuiColor(), rounding);
    }

    public static void AddRect(this ImDrawListPtr ptr, Rectangle rect, Color color, float rounding, ImDrawFlags flags)
    {
        ptr.AddRect(new Vector2(rect.Left, rect.Top), new Vector2(rect.Right, rect.Bottom), color.ToImGuiColor(), rounding, flags);
    }

    public static void AddRect(this ImDrawListPtr ptr, Rectangle rect, Color color, float rounding, ImDrawFlags flags, float thickness)
    {
        ptr.AddRect(new Vector2(rect.Left, rect.Top), new Vector2(rect.Right, rect.Bottom), color.ToImGuiColor(), rounding, flags, thickness);
    }
    
    public static void AddDashedLine(
        this ImDrawListPtr dl,
        Vector2 a, Vector2 b,
        uint col, float thickness,
        float dashLen, float gapLen)
    {
        // direction & length
        var d = b - a;
        float total = d.Length();
        // Near-zero lengths stop here so that dir is never computed by dividing by a near-zero
        // length.
        if (total <= 1e-4f) return;
        var dir = d / total;

        // draw segments manually
        for (float t = 0f; t < total; t += dashLen + gapLen)
        {
            // A dash starts every dashLen + gapLen pixels and the last one is clipped to the end,
            // so a 10 px line with dash 3 and gap 2 gets dashes 0–3 and 5–8.
            float t0 = t;
            float t1 = MathF.Min(t + dashLen, total);
            var p0 = a + dir * t0;
            var p1 = a + dir * t1;
            dl.AddLine(p0, p1, col, thickness);
        }
    }

    public static void AddDashedCircle(
        this ImDrawListPtr dl,
        Vector2 center, float radiusPx,
        uint col, float thickness,
        float dotLenPx, float gapLenPx)
    {
        if (radiusPx <= 0f) return;
        if (dotLenPx <= 0f) return;

        // Dash positions are measured as arc length along this circumference; below, a negative
        // gap counts as zero and the step is floored at 1e-4 so the loop always advances.
        float circumference = MathF.Tau * radiusPx;
        if (circumference <= 1e-4f) return;

        // arc-length step
        float step = MathF.Max(1e-4f, dotLenPx + MathF.Max(0f, gapLenPx));

        // walk around the circle, drawing short chords
        for (float s = 0f; s < circumference; s += step)
        {
            // With radius 10, dot 4 and gap 2, the circumference is about 62.83 and the step is 6,
            // giving eleven dashes starting at 0, 6, …, 60, the last clipped to 62.83.
            float s0 = s;
            float s1 = MathF.Min(s + dotLenPx, circumference);

            // map arc-length to angle
            float a0 = s0 / radiusPx;
            // Dividing arc length by radius gives radians, measured from the positive x axis.
            float a1 = s1 / radiusPx;

            // Each dash is one straight chord between its endpoints, so dashes long compared with
            // the radius look flattened.
            var p0 = center + new Vector2(MathF.Cos(a0), MathF.Sin(a0)) * radiusPx;
            var p1 = center + new Vector2(MathF.Cos(a1), MathF.Sin(a1)) * radiusPx;

            dl.AddLine(p0, p1, col, thickness);
        }
    }

}
