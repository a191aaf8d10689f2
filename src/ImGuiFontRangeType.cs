/*
 * Lists the glyph range sets that a font can be loaded with.
 */
namespace LorraLia.ImGuiSdk;

public enum ImGuiFontRangeType
{
    Default,
    Cyrillic,
    Greek,
    Thai,
    ChineseFull,
    ChineseSimplifiedCommon,
    Japanese,
    Korean,
    Vietnamese
}
