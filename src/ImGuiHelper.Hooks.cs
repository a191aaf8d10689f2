using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace LorraLia.ImGuiSdk;

/// <summary>
/// Process-wide hooks: ImGuiExperimentalApi installs the resource loader once, and the shared
/// overlay's resource points the texture hooks at itself while it lives.
/// </summary>
public static partial class ImGuiHelper
{
    public static Func<string, CancellationToken, byte[]> LoadResource { get; set; }

    public static Func<string, Image<Rgba32>, nint> CreateTextureFromRgba32 { get; set; }

    public static Func<string, bool> ReleaseTexture { get; set; }

    internal static OsdOverlay Overlay { get; set; }
}
