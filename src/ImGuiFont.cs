/*
 * Looks up ImGui fonts by name in a shared concurrent map and pushes a found font onto ImGui's
 * font stack.
 */
using System;
using System.Collections.Concurrent;
using ImGuiNET;

namespace LorraLia.ImGuiSdk;

internal static class ImGuiFont
{
    private static readonly ConcurrentDictionary<string, ImFontPtr> fontsByName = new();

    public static ImFontPtr Get(string fontName)
    {
        // An unknown name throws instead of falling back to a default font.
        if (!fontsByName.TryGetValue(fontName, out var value))
        {
            throw new ArgumentException($"Unknown font name: {fontName}");
        }

        return value;
    }

    public static unsafe void Push(string fontName)
    {
        var font = Get(fontName);
        // A null native pointer returns silently, so the caller cannot tell whether a font was
        // pushed.
        if (font.NativePtr == default)
        {
            return;
        }
        ImGui.PushFont(font);
    }
}
