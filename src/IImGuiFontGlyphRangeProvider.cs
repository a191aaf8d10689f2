/*
 * Declares an internal hook that supplies a font glyph range as a native pointer.
 */
using ImGuiNET;

namespace LorraLia.ImGuiSdk;

internal interface IImGuiFontGlyphRangeProvider
{
    IntPtr GetGlyphRangePtr();
}
