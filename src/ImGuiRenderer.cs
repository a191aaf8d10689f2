/*
 * Draws lines, boxes, frames, circles and text onto the ImGui background draw list in screen
 * coordinates, converting Drawing colors with ToImGuiColor. InitFrame must run each frame before
 * any draw call, because every draw method uses the draw list it stores. Text is drawn with a font
 * picked from the fonts dictionary by name, which is pushed onto ImGui's font stack around the
 * call and popped afterwards.
 */
#nullable enable
using System.Drawing;
using System.Numerics;
using LorraLia.ImGuiSdk;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using ClickableTransparentOverlay;
using ImGuiNET;

namespace LorraLia.ImGuiSdk;

internal class ImGuiRenderer
{
    private static readonly IFluentLog Log = typeof(ImGuiRenderer).PrepareLogger();
    
    /// <summary>
    /// Maps font names to loaded fonts. DrawText falls back to the first enumerated entry, and
    /// First throws InvalidOperationException when the dictionary is empty.
    /// </summary>
    private readonly Dictionary<string, FontContainer> fonts = new();
    private readonly string LastFontName = "";
    
    public ImDrawListPtr BackgroundDrawList { get; private set; }

    public ImGuiIOPtr InputOutput { get; private set; }

    private FontContainer lastFontContainer;

    public void InitFrame()
    {
        InputOutput = ImGui.GetIO();
        BackgroundDrawList = ImGui.GetBackgroundDrawList();
    }

    public void DrawLine(Vector2 p1, Vector2 p2, float borderWidth, Color color)
    {
        BackgroundDrawList.AddLine(p1, p2, color.ToImGuiColor(), borderWidth);
    }

    public void DrawBox(Vector2 p1, Vector2 p2, Color color, float rounding = 0)
    {
        BackgroundDrawList.AddRectFilled(p1, p2, color.ToImGuiColor(), rounding);
    }

    public void DrawFrame(Vector2 p1, Vector2 p2, Color color, float rounding, int thickness, ImDrawFlags flags)
    {
        BackgroundDrawList.AddRect(p1, p2, color.ToImGuiColor(), rounding, flags, thickness);
    }

    public void AddCircleFilled(Vector2 center, float radius, Color color)
    {
        BackgroundDrawList.AddCircleFilled(center, radius, color.ToImGuiColor());
    }
    
    public Vector2 MeasureText(string text)
    {
        return ImGui.CalcTextSize(text);
    }
    
    public Vector2 MeasureText(string text, int height)
    {
        return ImGui.CalcTextSize(text);
    }

    public unsafe Vector2 DrawText(string text, Vector2 position, Color color, int height, string? fontName, FontAlign align)
    {
        // True whenever fontName differs from LastFontName. The push below is matched by the pop
        // at the end, since fontName is non-null by then.
        var fontSwitchNeeded = !string.Equals(LastFontName, fontName);
        if (fontName == null)
        {
            var kvp = fonts.First();
            lastFontContainer = kvp.Value;
            fontName = kvp.Key;
        }
        else
        {
            if (!fonts.TryGetValue(fontName, out lastFontContainer))
            {
                lastFontContainer = fonts.First().Value;
                Log.Warn($"Font: {fontName} not found. Using: {lastFontContainer.Name}:{lastFontContainer.Size}");
            }
        }

        if (fontSwitchNeeded)
        {
            ImGui.PushFont(lastFontContainer.Atlas);
        }

        // -1 means use the font's own size.
        if (height == -1)
        {
            height = lastFontContainer.Size;
        }

        // Alignment flags are applied cumulatively. For a measured size of (40,10) at (100,50),
        // Center with VerticalCenter gives (80,45), and Right with Top gives (60,40).
        var size = MeasureText(text, height);
        
        if ((align & FontAlign.Center) != 0)
        {
            position.X -= size.X / 2f;
        }

        if ((align & FontAlign.VerticalCenter) != 0)
        {
            position.Y -= size.Y / 2f;
        }

        if ((align & FontAlign.Top) != 0)
        {
            position.Y -= size.Y;
        }

        if ((align & FontAlign.Right) != 0)
        {
            position.X -= size.X;
        }

        BackgroundDrawList.AddText(lastFontContainer.Atlas, lastFontContainer.Size, position, color.ToImGuiColor(), text);

        if (fontSwitchNeeded && fontName != null)
        {
            ImGui.PopFont();
        }

        // Returns the measured size, not the aligned position.
        return size;
    }
}
