/*
 * Keeps the set of font specs an ImGui overlay should load and turns them into atlas fonts.
 * AddFont, RemoveFont and MakeDefault only change the bookkeeping and set a dirty flag. Rebuild
 * clears that flag and adds every registered spec to the ImGui font atlas, default first. Specs
 * are keyed by font id plus size truncated to an int, and built handles live in a fixed 1024-slot
 * array indexed by spec id modulo its length, so lookups only see fonts added by the most recent
 * Rebuild.
 */
using ImGuiNET;
using PoeShared.Logging;
using PoeShared.Scaffolding;

namespace LorraLia.ImGuiSdk;

internal sealed class ImGuiFontRepository
{
    private static readonly IFluentLog Log = typeof(ImGuiFontRepository).PrepareLogger();

    /// <summary>
    /// Adding a spec with an equal key replaces the earlier one; sizes 16.2 and 16.8 of the same
    /// data both map to size 16.
    /// </summary>
    private readonly Dictionary<ImGuiFontSpecKey, ImGuiFontSpec> FontsByKey = new();
    private readonly Dictionary<ImFontId, ImFontData> FontDataById = new();
    /// <summary>
    /// Handles built by the last Rebuild, at slot SpecId % 1024; SpecId 1030 lands in slot 6.
    /// </summary>
    private readonly ImGuiFontHandle[] FontsById = new ImGuiFontHandle[1024];

    /// <summary>
    /// Set by every change to specs or the default and cleared only by Rebuild.
    /// </summary>
    private bool isDirty;
    /// <summary>
    /// A default(ImGuiFontSpec) value means no custom default; IsInitialized is then false and
    /// Rebuild falls back to ImGui's built-in font.
    /// </summary>
    private ImGuiFontSpec defaultFont;
    
    public bool IsDirty() => isDirty;

    public void MakeDefault(ImGuiFontSpec fontSpec)
    {
        Log.Debug($"Default font is being changed: {defaultFont} => {fontSpec}");

        defaultFont = fontSpec;
        isDirty = true;
    }
    
    public unsafe void Rebuild(ImFontConfig* fontConfig)
    {
        Log.Debug($"Rebuilding fonts, all fonts: {FontsByKey.Select(x => x.Value).DumpToString()}, default: {defaultFont}");
        isDirty = false;
        // Clearing first drops the handles of removed specs, so lookups stop returning them.
        Array.Clear(FontsById);
        var io = ImGui.GetIO();
        // Works on a copy, so the default spec can be taken out without touching FontsByKey.
        var fontSpecsToUse = FontsByKey.ToDictionary(x => x.Key, x => x.Value);

        // ImGui uses the first font in the atlas as the default unless told otherwise, so
        // whichever font is added here decides the default.
        if (!defaultFont.IsInitialized)
        {
            io.Fonts.AddFontDefault();
        }
        else
        {
            Log.Debug($"Setting up default font: {defaultFont}");
            // The default spec is added first and left out of the loop, so it is not added twice.
            fontSpecsToUse.Remove(defaultFont.Key);
            FontsById[(int)defaultFont.SpecId % FontsById.Length] = ImGuiFontHandle.Create(defaultFont.FontData, defaultFont.Size, defaultFont.GlyphRangeProvider);
        }

        foreach (var fontSpec in fontSpecsToUse.Values)
        {
            // The remaining specs follow in dictionary enumeration order.
            var fontHandle = ImGuiFontHandle.Create(fontSpec.FontData, fontSpec.Size, fontSpec.GlyphRangeProvider);
            FontsById[(int)fontSpec.SpecId % FontsById.Length] = fontHandle;
        }
    }

    public ImGuiFontSpec AddFont(ImFontData fontData, float size, ImGuiFontRangeType fontRangeType)
    {
        return AddFont(fontData, size, new ImGuiFontGlyphRangeProvider(fontRangeType));
    }
    
    public ImGuiFontSpec AddFont(ImFontData fontData, float size, IImGuiFontGlyphRangeProvider glyphRangeProvider)
    {
        // Any earlier entry with the same id is replaced.
        FontDataById[fontData.Id] = fontData;
        var newFontSpec = CreateFontSpec(fontData, size, glyphRangeProvider);

        Log.Debug($"Added new font: {newFontSpec}");
        
        return newFontSpec;
    }

    public bool RemoveFont(ImGuiFontSpec fontSpec)
    {
        // Removal is by key, so a spec with the same font id and truncated size removes the stored
        // one even if its SpecId differs. The default check then uses the stored spec's SpecId.
        if(!FontsByKey.TryRemove(fontSpec.Key, out var old))
        {
            return false;
        }

        if (defaultFont.SpecId == old.SpecId)
        {
            Log.Debug($"Resetting default font as {old} was removed and it was used by default");
            defaultFont = default;
        }
        
        Log.Debug($"Removed font spec {old}");
        // The removed font's handle stays in FontsById until the next Rebuild clears the array.
        isDirty = true;
        return true;
    }

    public bool TryGetFont(ImFontData fontData, float size, out ImGuiFontSpec fontSpec)
    {
        // Size is truncated the same way as in the key, so 16.9 finds the size-16 spec.
        return FontsByKey.TryGetValue(new(fontData.Id, (int)size), out fontSpec);
    }

    public bool TryGetImFont(ImFontData fontData, float size, out ImFontPtr fontPtr)
    {
        if (!TryGetFontHandle(fontData, size, out var fontHandle))
        {
            fontPtr = default;
            return false;
        }

        fontPtr = fontHandle.FontPtr;
        return true;
    }

    public bool TryGetImFont(ImGuiFontSpec fontSpec, out ImFontPtr fontPtr)
    {
        if (!TryGetFontHandle(fontSpec, out var fontHandle))
        {
            fontPtr = default;
            return false;
        }
        fontPtr = fontHandle.FontPtr;
        return true;
    }

    private bool TryGetFontHandle(ImGuiFontSpec fontSpec, out ImGuiFontHandle fontHandle)
    {
        var found = FontsById[(int)fontSpec.SpecId % FontsById.Length];
        // An empty slot holds a default handle with IsInitialized false, meaning nothing was built
        // there by the last Rebuild.
        if (!found.IsInitialized)
        {
            fontHandle = default;
            return false;
        }

        fontHandle = found;
        return true;
    }
    
    private bool TryGetFontHandle(ImFontData fontData, float size, out ImGuiFontHandle fontHandle)
    {
        if (!FontsByKey.TryGetValue(new(fontData.Id, (int)size), out var found))
        {
            fontHandle = default;
            return false;
        }

        return TryGetFontHandle(found, out fontHandle);
    }

    private ImGuiFontSpec CreateFontSpec(ImFontData fontData, float size, IImGuiFontGlyphRangeProvider glyphRangeProvider)
    {
        var fontSpec = ImGuiFontSpec.Create(fontData, size, glyphRangeProvider);
        FontsByKey[fontSpec.Key] = fontSpec;
        isDirty = true;
        return fontSpec;
    }

    private readonly record struct ImGuiFontHandle
    {
        public ImFontPtr FontPtr { get; init; }
        
        public float Size { get; init; }
        
        public bool IsInitialized { get; init; }
        
        public static unsafe ImGuiFontHandle Create(ImFontData fontData, float size, IImGuiFontGlyphRangeProvider glyphRangeProvider)
        {
            var io = ImGui.GetIO();
            var glyphRangeIntPtr = glyphRangeProvider.GetGlyphRangePtr();

            // A native config is created for each font and destroyed in finally. ImGui copies the
            // config into the atlas when the font is added, so the atlas does not depend on it
            // afterwards.
            var fontConfigPtr = ImGuiNative.ImFontConfig_ImFontConfig();
            try
            {
                // Zero tells the atlas not to free the TTF buffer. That buffer belongs to
                // ImFontData and has to stay allocated while the atlas reads from it.
                fontConfigPtr->FontDataOwnedByAtlas = 0;
                var fontPtr = io.Fonts.AddFontFromMemoryTTF(fontData.FontDataPtr, fontData.FontData.Length, size, fontConfigPtr, glyphRangeIntPtr);

                return new()
                {
                    Size = size,
                    FontPtr = fontPtr,
                    IsInitialized = true
                };
            }
            finally
            {
                ImGuiNative.ImFontConfig_destroy(fontConfigPtr);
            }
        }
    }
}
