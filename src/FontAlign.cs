/*
 * Flag set for text alignment; Left is zero, meaning no horizontal flag is set.
 */
using System;

namespace LorraLia.ImGuiSdk;

[Flags]
public enum FontAlign
{
    Left = 0,
    Center = 1 << 0,
    Right = 1 << 1,
    VerticalCenter = 1 << 2,
    Top = 1 << 3
}
