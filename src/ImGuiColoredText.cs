/*
 * Pairs a string with an ImGui Vector4 color, taking the color either directly or as a
 * System.Drawing.Color converted by ToImGuiVector.
 */
using System;
using System.Drawing;
using System.Numerics;
using ImGuiNET;

namespace LorraLia.ImGuiSdk;

public readonly record struct ImGuiColoredText
{
    public ImGuiColoredText(string text, Vector4 color)
    {
        // Null text throws at construction, while an empty string is accepted.
        Text = text ?? throw new ArgumentNullException(nameof(text));
        Color = color;
    }

    public ImGuiColoredText(string text, Color color)
    {
        Text = text ?? throw new ArgumentNullException(nameof(text));
        Color = color.ToImGuiVector();
    }

    public string Text { get; init; }
    public Vector4 Color { get; init; }
}
