/*
 * Defines the values behind font registration: typed numeric ids for font data and for font specs,
 * the font data with an unmanaged copy of its TTF bytes, the key used to find a spec, and a
 * provider that picks an ImGui glyph range table. ImFontData and ImGuiFontSpec each take ids from
 * their own static counter, starting at 1, which leaves 0 for default values. ImGuiFontSpec is the
 * public handle given to scripts, and its identity is its SpecId alone.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.Contracts;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Threading;
using DynamicData;
using DynamicData.Kernel;
using ImGuiNET;
using PoeShared.Logging;
using PoeShared.Scaffolding;

namespace LorraLia.ImGuiSdk;

/// <summary>
/// Pairs a native ImFont pointer with a name and size; nothing here reads or frees the pointer.
/// </summary>
internal struct FontContainer
{
    public unsafe FontContainer(ImFont* atlas, string name, int size)
    {
        Atlas = atlas;
        Name = name;
        Size = size;
    }

    public unsafe ImFont* Atlas { get; }
    public string Name { get; }
    public int Size { get; }
}

/// <summary>
/// Wraps a uint as a font-data id, with implicit conversions to and from int and uint. In an
/// unchecked context a negative int keeps its bits, e.g. -1 becomes 4294967295. Equality and
/// ordering both use that unsigned value, so such an id sorts after every non-negative one.
/// </summary>
internal readonly struct ImFontId : 
    IComparable<ImFontId>, 
    IEquatable<uint>,
    IEquatable<int>,
    IEquatable<ImFontId>
{
    private readonly uint id;

    public ImFontId(uint id)
    {
        this.id = id;
    }

    public ImFontId(int id)
    {
        this.id = (uint) id;
    }
    
    public static implicit operator uint(ImFontId value)
    {
        return value.id;
    }

    public static implicit operator ImFontId(uint value)
    {
        return new ImFontId(value);
    }
    
    public static implicit operator int(ImFontId value)
    {
        return (int) value.id;
    }

    public static implicit operator ImFontId(int value)
    {
        return new ImFontId(value);
    }

    public static bool operator ==(ImFontId left, ImFontId right) => left.Equals(right);

    public static bool operator !=(ImFontId left, ImFontId right) => !left.Equals(right);

    public bool Equals(ImFontId other) => id == other.id;

    public bool Equals(uint other) => id.Equals(other);

    public bool Equals(int other) => id.Equals((uint)other);

    public override bool Equals(object? obj) => obj is ImFontId other && Equals(other);

    /// <summary>
    /// Uses the same bits as the stored id, so equal ids always hash alike.
    /// </summary>
    public override int GetHashCode() => unchecked((int)id);
    public override string ToString() => id.ToString();

    public int CompareTo(ImFontId other)
    {
        return id.CompareTo(other.id);
    }

    /// <summary>
    /// Matches the struct's own equality, for collections that take an explicit comparer.
    /// </summary>
    public static IEqualityComparer<ImFontId> Comparer { get; }= new IdEqualityComparer();

    private sealed class IdEqualityComparer : IEqualityComparer<ImFontId>
    {
        public bool Equals(ImFontId x, ImFontId y) => x.id == y.id;

        public int GetHashCode(ImFontId obj) => obj.id.GetHashCode();
    }
}

/// <summary>
/// Same shape as ImFontId but a distinct type for spec ids. ImGuiFontSpec treats its default value
/// 0 as uninitialized.
/// </summary>
internal readonly struct ImFontSpecId : 
    IComparable<ImFontSpecId>, 
    IEquatable<uint>,
    IEquatable<int>,
    IEquatable<ImFontSpecId>
{
    private readonly uint id;
    
    public ImFontSpecId(uint id)
    {
        this.id = id;
    }

    public ImFontSpecId(int id)
    {
        this.id = (uint) id;
    }
    
    public static implicit operator uint(ImFontSpecId value)
    {
        return value.id;
    }

    public static implicit operator ImFontSpecId(uint value)
    {
        return new ImFontSpecId(value);
    }
    
    public static implicit operator int(ImFontSpecId value)
    {
        return (int) value.id;
    }

    public static implicit operator ImFontSpecId(int value)
    {
        return new ImFontSpecId(value);
    }

    public static bool operator ==(ImFontSpecId left, ImFontSpecId right) => left.Equals(right);

    public static bool operator !=(ImFontSpecId left, ImFontSpecId right) => !left.Equals(right);

    public bool Equals(ImFontSpecId other) => id == other.id;

    public bool Equals(uint other) => id.Equals(other);

    public bool Equals(int other) => id.Equals((uint)other);

    public override bool Equals(object? obj) => obj is ImFontSpecId other && Equals(other);

    public override int GetHashCode() => unchecked((int)id);
    public override string ToString() => id.ToString();

    public int CompareTo(ImFontSpecId other)
    {
        return id.CompareTo(other.id);
    }

    public static IEqualityComparer<ImFontSpecId> Comparer { get; } = new IdEqualityComparer();

    private sealed class IdEqualityComparer : IEqualityComparer<ImFontSpecId>
    {
        public bool Equals(ImFontSpecId x, ImFontSpecId y) => x.id == y.id;

        public int GetHashCode(ImFontSpecId obj) => obj.id.GetHashCode();
    }
}

/// <summary>
/// Holds one TTF blob twice: the managed array and an unmanaged copy whose address is handed to the
/// ImGui atlas. Ids come from Interlocked.Increment, so concurrent constructors get distinct ids
/// starting at 1. Because Id differs per instance, record equality does not treat two instances as
/// equal even when their bytes are identical.
/// </summary>
internal sealed record ImFontData
{
    private static int GlobalIdx = 0;
    
    public ImFontData(byte[] fontData, string? name)
    {
        Id = Interlocked.Increment(ref GlobalIdx);
        FontData = fontData;
        Name = name;
        // The unmanaged buffer has the array's length; atlases built from this font read from this
        // pointer.
        FontDataPtr = Marshal.AllocHGlobal(fontData.Length);
        Marshal.Copy(fontData, 0, FontDataPtr, fontData.Length);
    }
    
    public byte[] FontData { get; }
    public string? Name { get; }
    public nint FontDataPtr { get; }
    public ImFontId Id { get; }
}

/// <summary>
/// Size holds the truncated float size, so one key stands for one whole-number size of one font.
/// </summary>
internal readonly record struct ImGuiFontSpecKey(ImFontId FontId, int Size);

internal class ImGuiFontGlyphRangeProvider : IImGuiFontGlyphRangeProvider
{
    public ImGuiFontRangeType RangeType { get; }

    public ImGuiFontGlyphRangeProvider(ImGuiFontRangeType rangeType)
    {
        RangeType = rangeType;
    }

    /// <summary>
    /// Calls ImGui.GetIO, so it needs a current ImGui context; the pointers returned are ImGui's
    /// built-in range tables. A value outside the listed ones throws ArgumentOutOfRangeException.
    /// </summary>
    public nint GetGlyphRangePtr()
    {
        var ioPtr = ImGui.GetIO();
        
        return RangeType switch
        {
            ImGuiFontRangeType.Default => ioPtr.Fonts.GetGlyphRangesDefault(),
            ImGuiFontRangeType.Cyrillic => ioPtr.Fonts.GetGlyphRangesCyrillic(),
            ImGuiFontRangeType.Greek => ioPtr.Fonts.GetGlyphRangesGreek(),
            ImGuiFontRangeType.Thai => ioPtr.Fonts.GetGlyphRangesThai(),
            ImGuiFontRangeType.ChineseFull => ioPtr.Fonts.GetGlyphRangesChineseFull(),
            ImGuiFontRangeType.ChineseSimplifiedCommon => ioPtr.Fonts.GetGlyphRangesChineseSimplifiedCommon(),
            ImGuiFontRangeType.Japanese => ioPtr.Fonts.GetGlyphRangesJapanese(),
            ImGuiFontRangeType.Korean => ioPtr.Fonts.GetGlyphRangesKorean(),
            ImGuiFontRangeType.Vietnamese => ioPtr.Fonts.GetGlyphRangesVietnamese(),
            _ => throw new ArgumentOutOfRangeException(nameof(RangeType), RangeType, $"Unknown range type: {RangeType}")
        };
    }
}

public readonly record struct ImGuiFontSpec : IEquatable<ImGuiFontSpec>
{
    /// <summary>
    /// Spec ids count up from 1, leaving 0 for default(ImGuiFontSpec).
    /// </summary>
    private static int GlobalIdx = 0;

    internal ImFontData FontData { get; init; }
    internal IImGuiFontGlyphRangeProvider GlyphRangeProvider { get; init; }
    public float Size { get; init; }
    /// <summary>
    /// Null on a default spec, whose FontData is null.
    /// </summary>
    public string? Name => FontData?.Name;
    /// <summary>
    /// Create assigns ids counting up from 1, so a default spec, with SpecId 0, reads as
    /// uninitialized.
    /// </summary>
    public bool IsInitialized => SpecId != default;
    internal ImFontSpecId SpecId { get; init; }
    internal ImGuiFontSpecKey Key { get; init; }

    internal static ImGuiFontSpec Create(ImFontData fontData, float size, IImGuiFontGlyphRangeProvider glyphRangeProvider)
    {
        return new ImGuiFontSpec
        {
            SpecId = Interlocked.Increment(ref GlobalIdx),
            FontData = fontData, 
            GlyphRangeProvider = glyphRangeProvider,
            Size = size,
            Key = new ImGuiFontSpecKey(fontData.Id, (int) size)
        };
    }

    /// <summary>
    /// Identity is SpecId alone: two specs made from the same data and size are unequal, and a copy
    /// keeps its id and stays equal to the original.
    /// </summary>
    public bool Equals(ImGuiFontSpec other)
    {
        return SpecId.Equals(other.SpecId);
    }

    public override int GetHashCode()
    {
        return SpecId.GetHashCode();
    }
}
