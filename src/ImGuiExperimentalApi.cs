/*
 * Exposes an on-screen ImGui overlay to scripts. Each instance asks a process-wide repository for
 * the overlay resource stored under "Main", and the factory creates that overlay and starts it on
 * a thread-pool task. Settings, fonts and images go straight to that overlay and its font
 * repository. Per-frame drawing hooks in through AddRenderer, which subscribes to the overlay's
 * render stream, and RunOnce, which queues a single callback. Anchors drives disposal: the shared
 * resource handle, the per-frame InitFrame subscription and a log line all hang off it, and a
 * static constructor installs a resource loader on ImGuiHelper.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Disposables;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using LorraLia.Scripting.Api;
using ImGuiNET;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PoeShared.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Unity;

namespace LorraLia.ImGuiSdk;

/// <summary>
/// Script-facing contract. The two parameterless overloads are default interface methods that wrap
/// the handler in a lambda that ignores the API argument, so implementers only supply the
/// Action&lt;IImGuiExperimentalApi&gt; versions.
/// </summary>
public interface IImGuiExperimentalApi : IDisposable
{
    /// <summary>
    /// Emits once per rendered frame; AddRenderer builds on this stream.
    /// </summary>
    IObservable<TimeSpan> WhenRender { get; }
    bool NoActivate { get; set; }
    bool VSync { get; set; }
    int MaxFramesPerSecond { get; set; }
    bool ShowInTaskbar { get; set; }
    /// <summary>
    /// Adds a TTF font under a given size and glyph range
    /// </summary>
    ImGuiFontSpec AddFont(ReadOnlySpan<byte> ttf, float sizeInPixels = 16, string? name = null, ImGuiFontRangeType rangeType = ImGuiFontRangeType.Default);

    void ReplaceFont(ImGuiFontSpec fontSpec);
    
    bool RemoveFont(ImGuiFontSpec fontSpec);
    
    /// <summary>
    /// Replaces a TTF font under a given size and glyph range
    /// </summary>
    [Obsolete("Use AddFont+ReplaceFont(ImGuiFontSpec) instead")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    void ReplaceFont(ReadOnlySpan<byte> ttf, float sizeInPixels = 16, string? name = null, ImGuiFontRangeType rangeType = ImGuiFontRangeType.Default);

    nint GetOrAddImage(string name, Image<Rgba32> image, bool srgb);

    bool RemoveImage(string name);

    /// <summary>
    /// Disposing the returned handle ends the subscription, so the handler is not called on later
    /// frames.
    /// </summary>
    IDisposable AddRenderer(Action<IImGuiExperimentalApi> handler);

    IDisposable AddRenderer(Action handler)
    {
        return AddRenderer(_ => handler());
    }

    IDisposable RunOnce(Action<IImGuiExperimentalApi> handler);

    IDisposable RunOnce(Action handler)
    {
        return RunOnce(_ => handler());
    }
}

public sealed class ImGuiExperimentalApi : DisposableReactiveObject, IScriptingApi, IImGuiExperimentalApi
{
    private static readonly IFluentLog Log = typeof(ImGuiExperimentalApi).PrepareLogger();
    private static readonly ConcurrentDictionary<ImFontData, ImFontData> LongLivingFontData = new();
    /// <summary>
    /// Its InitFrame is called at the start of each frame once the overlay is initialized.
    /// </summary>
    private readonly ImGuiRenderer renderer = new();
    private readonly OsdOverlay overlay;
    /// <summary>
    /// Every instance uses the "Main" entry, so all instances in the process draw into one overlay.
    /// </summary>
    private static readonly SharedResourceRepository<string, OsdOverlayResource> OverlaysByName = new();
    /// <summary>
    /// One client shared by the LoadResource hook and reused across requests.
    /// </summary>
    private static readonly HttpClient HttpClient = new();

    static ImGuiExperimentalApi()
    {
        SetupLoadResource();
    }

    public string Name { get; } = "ImGui API";

    public ImGuiExperimentalApi()
    {
        Log.Info("Initializing OSD");
              
        // The factory builds and starts the overlay when the repository needs a new "Main"
        // resource. The handle returned is tied to Anchors, so it is released when this instance
        // is disposed.
        var overlayResource = OverlaysByName.GetOrAdd("Main", _ =>
        {
            var newOverlay = new OsdOverlay(CancellationToken.None)
            {
                ShowInTaskbar = false,
                NoActivate = false,
                VSync = true,
                FPSLimit = 0,
            };
            Log.Debug($"Created new OSD: {newOverlay}");
            // Run is awaited on the thread pool, so the constructor returns without waiting. Any
            // exception ends the overlay and is logged rather than rethrown, which leaves the
            // instance holding a stopped overlay.
            Task.Run(async () =>
            {
                try
                {
                    Log.Debug($"Running the overlay: {newOverlay}");
                    await newOverlay.Run();
                    Log.Debug($"Overlay stopped gracefully: {newOverlay}");
                }
                catch (OperationCanceledException)
                {
                    Log.Debug($"Overlay stopped via cancellation: {newOverlay}");
                }
                catch (Exception e)
                {
                    Log.Error($"Critical exception in Overlay.Run - overlay died: {newOverlay}", e);
                }
            });
            return new OsdOverlayResource(newOverlay);
        }).AddTo(Anchors);
        overlay = overlayResource.Overlay;
        
        // Per-frame setup is wired only after the overlay reports that it is initialized.
        overlay.WhenInitialized.Subscribe(HandleFirstRender).AddTo(Anchors);
        Disposable.Create(() =>
        {
            Log.Info("Disposed OSD");
        }).AddTo(Anchors);
    }

    /// <summary>
    /// Calls Dispose only if Anchors has not been disposed yet, so an instance that was disposed
    /// normally does nothing here.
    /// </summary>
    ~ImGuiExperimentalApi()
    {
        if (Anchors.IsDisposed)
        {
            return;
        }
        Log.Info("Finalizer on OSD got called");
        Dispose();
    }

    public IObservable<TimeSpan> WhenRender
    {
        get => overlay.WhenRender;
    }

    public bool ShowInTaskbar
    {
        get => overlay.ShowInTaskbar;
        set
        {
            // Compares with the overlay's live value so PropertyChanged is raised only on a real
            // change; the three properties below follow the same pattern.
            if (ShowInTaskbar == value)
            {
                return;
            }

            overlay.ShowInTaskbar = value;
            RaisePropertyChanged();
        }
    }

    public bool NoActivate
    {
        get => overlay.NoActivate;
        set
        {
            if (NoActivate == value)
            {
                return;
            }

            overlay.NoActivate = value;
            RaisePropertyChanged();
        }
    }

    public bool VSync
    {
        get => overlay.VSync;
        set
        {
            if (VSync == value)
            {
                return;
            }
            
            overlay.VSync = value;
            RaisePropertyChanged();
        }
    }

    public int MaxFramesPerSecond
    {
        // Maps straight to the overlay's FPSLimit.
        get => overlay.FPSLimit;
        set
        {
            if (MaxFramesPerSecond == value)
            {
                return;
            }

            overlay.FPSLimit = value;
            RaisePropertyChanged();
        }
    }

   
    /// <summary>
    /// Each call wraps the bytes in a new ImFontData with a fresh id and its own unmanaged copy, so
    /// repeating it with the same bytes registers a new spec every time.
    /// </summary>
    public void ReplaceFont(ReadOnlySpan<byte> ttf, float sizeInPixels = 16, string? name = null, ImGuiFontRangeType rangeType = ImGuiFontRangeType.Default)
    {
        var fontData = new ImFontData(ttf.ToArray(), name);
        var fontSpec = overlay.FontRepository.AddFont(fontData, sizeInPixels, rangeType);
        overlay.FontRepository.MakeDefault(fontSpec);
    }
    
    /// <summary>
    /// The font is only registered and the repository is marked dirty; it becomes usable after the
    /// repository's Rebuild runs. Identical bytes passed twice give two distinct font ids and
    /// specs.
    /// </summary>
    public ImGuiFontSpec AddFont(ReadOnlySpan<byte> ttf, float sizeInPixels = 16, string? name = null, ImGuiFontRangeType rangeType = ImGuiFontRangeType.Default)
    {
        var fontData = new ImFontData(ttf.ToArray(), name);
        return overlay.FontRepository.AddFont(fontData, sizeInPixels, rangeType);
    }
    
    public void ReplaceFont(ImGuiFontSpec fontSpec)
    {
        overlay.FontRepository.MakeDefault(fontSpec);
    }

    /// <summary>
    /// Returns false when no spec with the same font id and truncated size is registered.
    /// </summary>
    public bool RemoveFont(ImGuiFontSpec fontSpec)
    {
        return overlay.FontRepository.RemoveFont(fontSpec);
    }

    public nint GetOrAddImage(string name, Image<Rgba32> image, bool srgb)
    {
        overlay.AddOrGetImagePointer(name, image, srgb, out var imagePtr);
        return imagePtr;
    }

    public bool RemoveImage(string name)
    {
        return overlay.RemoveImage(name);
    }

    /// <summary>
    /// Disposing the returned handle does not remove the queued callback; the callback still runs
    /// but returns without calling handler.
    /// </summary>
    public IDisposable RunOnce(Action<IImGuiExperimentalApi> handler)
    {
        var anchor = new CompositeDisposable();
            
        overlay.RenderOnce(() =>
        {
            if (anchor.IsDisposed)
            {
                return;
            }
            handler(this);
        });

        return anchor;
    }

    public IDisposable AddRenderer(Action<IImGuiExperimentalApi> handler)
    {
        // Shared across frames of this one subscription. A value of 0 means the handler is active;
        // any other value is the Stopwatch timestamp until which frames are skipped.
        var backoffUntilTimestamp = 0L;
        var backoff = 100;
        // Converts milliseconds to Stopwatch ticks; with a frequency of 10,000,000 this is 10000
        // ticks per ms.
        var ticksPerMs = Stopwatch.Frequency / 1000.0;
        return WhenRender.Subscribe(_ =>
        {
            if (backoffUntilTimestamp == 0L)
            {
                try
                {
                    handler(this);
                    // A successful frame resets the delay, so the next failure starts over at 200
                    // ms.
                    backoff = 100;
                }
                catch (Exception e)
                {
                    Log.Warn($"ImGui handler Render exception, method: {handler.Method}, target: {handler.Target}, backoff: {new { backoff, backoffUntilTimestamp, minBackoff = 100, ticksPerMs }}", e);
                    // The delay doubles before it is applied and is capped. Consecutive failures
                    // wait 200, 400, 800, 1600 and 3200 ms, then 5000 ms each time after that.
                    backoff = Math.Min(backoff * 2, 5000);
                    backoffUntilTimestamp = Stopwatch.GetTimestamp() + (long) (backoff * ticksPerMs);
                }
            }
            else if (Stopwatch.GetTimestamp() >= backoffUntilTimestamp)
            {
                // The frame on which the wait expires only clears the backoff; the handler runs
                // again on the following frame.
                backoffUntilTimestamp = 0L;
            }
        });
    }

    /// <summary>
    /// The hook is installed once per process. A loader already set on ImGuiHelper is left alone.
    /// </summary>
    private static void SetupLoadResource()
    {
        if (ImGuiHelper.LoadResource != null)
        {
            return;
        }
        
        ImGuiHelper.LoadResource = (url, ct) =>
        {
            // Empty input yields an empty byte array instead of a request.
            if (string.IsNullOrEmpty(url))
            {
                return [];
            }

            if (url.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
            {
                // Everything after the last comma is treated as base64, e.g.
                // "data:image/png;base64,<payload>" decodes <payload>. Invalid base64 makes
                // Convert throw out of the loader.
                var base64Data = url
                    .Split(',')
                    .LastOrDefault();

                if (base64Data == null)
                {
                    return [];
                }

                return Convert.FromBase64String(base64Data);
            }
            // Any other URL is fetched over HTTP, and the caller blocks until the download
            // finishes; the token cancels the request.
            return HttpClient.GetByteArrayAsync(url, ct).GetAwaiter().GetResult();
        };
    }
    
    private void HandleFirstRender()
    {
        // Every frame after initialization starts with InitFrame on the private renderer; the
        // subscription lasts until Anchors is disposed.
        overlay.WhenRender.Subscribe(_ =>
        {
            renderer.InitFrame();
        }).AddTo(Anchors);
    }

    /// <summary>
    /// Publishes the shared overlay through the static ImGuiHelper hooks so helper code can create
    /// and release textures on it. Textures created through this hook are always added with srgb
    /// set to true.
    /// </summary>
    private sealed class OsdOverlayResource : SharedResourceBase<OsdOverlay>
    {
        public OsdOverlay Overlay { get; }

        public OsdOverlayResource(OsdOverlay overlay)
        {
            Log.Info($"Creating new overlay resource for {overlay}");
            Overlay = overlay;
            ImGuiHelper.Overlay = overlay;
            ImGuiHelper.CreateTextureFromRgba32 = (name, img) =>
            {
                overlay.AddOrGetImagePointer(name, img, true, out var imagePtr);
                return imagePtr;
            };
            ImGuiHelper.ReleaseTexture = name =>
            {
                return overlay.RemoveImage(name);
            };
            Anchors.Add(() =>
            {
                try
                {
                    Log.Info($"Overlay resource is being disposed for {overlay}");
                    // The hooks are cleared only if they still point at this overlay, so a
                    // resource created later that replaced them keeps its hooks.
                    if (ImGuiHelper.Overlay == Overlay)
                    {
                        ImGuiHelper.Overlay = null;
                        ImGuiHelper.CreateTextureFromRgba32 = null;
                        ImGuiHelper.ReleaseTexture = null;
                    }
                    // Disposing the overlay's own Anchors shuts it down. Failures are logged and
                    // swallowed so the owner's disposal continues.
                    Overlay.Anchors.Dispose();
                }
                catch (Exception e)
                {
                    Log.Error($"Failed to dispose overlay: {Overlay}", e);
                }
            });
        }
    }
}
