// Headless stand-in for ClickableTransparentOverlay.Overlay, a Windows window with a Direct3D
// renderer that no registry serves (not rebuilt): it runs the real ImGui.NET frames on its own
// thread and context, and draws no pixels.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;
using ImGuiNET;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace ClickableTransparentOverlay;

/// <summary>
/// Adds fonts to the cleared atlas when a font replacement is applied.
/// </summary>
public unsafe delegate void FontReplacement(ImFontConfig* fontConfig);

public abstract class Overlay : IDisposable
{
    private readonly string title;
    private readonly Vector2 size;
    private readonly CancellationTokenSource closing = new();
    private readonly ConcurrentDictionary<string, (Image<Rgba32> Image, nint Handle)> images = new();
    private long lastTextureId;
    private FontReplacement pendingFontReplacement;
    /// <summary>
    /// ImGui's current context is one per process: overlays take turns, a frame at a time.
    /// </summary>
    private static readonly object ImGuiTurn = new();

    protected Overlay(string windowTitle, int width, int height)
    {
        title = windowTitle;
        size = new Vector2(width, height);
    }

    public int FPSLimit { get; set; }

    public bool VSync { get; set; }

    public bool ShowInTaskbar { get; set; }

    public bool NoActivate { get; set; }

    /// <summary>
    /// Starts the frame loop; the task ends when the loop ends after Close or Dispose.
    /// </summary>
    public Task Run()
    {
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        new Thread(() =>
        {
            try
            {
                RunLoop();
                finished.SetResult();
            }
            catch (Exception e)
            {
                finished.SetException(e);
            }
        }) { IsBackground = true, Name = title }.Start();
        return finished.Task;
    }

    /// <summary>
    /// Ends the loop after the frame in progress.
    /// </summary>
    public void Close() => closing.Cancel();

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        Close();
    }

    protected virtual Task PostInitialized() => Task.CompletedTask;

    protected abstract void Render();

    /// <summary>
    /// Between the next two frames: clears the atlas fonts, lets the delegate add fonts, builds the
    /// atlas again.
    /// </summary>
    public void ReplaceFont(FontReplacement fontReplacement)
    {
        pendingFontReplacement = fontReplacement;
    }

    /// <summary>
    /// Keeps the image under its name and hands out its texture id, the same one for the same name.
    /// </summary>
    public void AddOrGetImagePointer(string name, Image<Rgba32> image, bool srgb, out nint handle)
    {
        handle = images.GetOrAdd(name, _ => (image, (nint)Interlocked.Increment(ref lastTextureId))).Handle;
    }

    public bool RemoveImage(string name) => images.TryRemove(name, out _);

    private void RunLoop()
    {
        nint context;
        lock (ImGuiTurn)
        {
            context = ImGui.CreateContext();
            ImGui.SetCurrentContext(context);
            Initialize();
        }
        try
        {
            PostInitialized().GetAwaiter().GetResult();
            var frameStart = Stopwatch.GetTimestamp();
            while (!closing.IsCancellationRequested)
            {
                lock (ImGuiTurn)
                {
                    ImGui.SetCurrentContext(context);
                    RunFrame(ref frameStart);
                }
                Pace(frameStart);
            }
        }
        finally
        {
            lock (ImGuiTurn)
            {
                ImGui.DestroyContext(context);
            }
        }
    }

    private unsafe void Initialize()
    {
        var io = ImGui.GetIO();
        io.NativePtr->IniFilename = null;
        io.DisplaySize = size;
        io.Fonts.Build();
    }

    private unsafe void RunFrame(ref long frameStart)
    {
        var io = ImGui.GetIO();
        var fontReplacement = Interlocked.Exchange(ref pendingFontReplacement, null);
        if (fontReplacement != null)
        {
            io.Fonts.Clear();
            var fontConfig = ImGuiNative.ImFontConfig_ImFontConfig();
            fontReplacement(fontConfig);
            ImGuiNative.ImFontConfig_destroy(fontConfig);
            io.Fonts.Build();
        }

        var now = Stopwatch.GetTimestamp();
        io.DeltaTime = Math.Max((float)Stopwatch.GetElapsedTime(frameStart, now).TotalSeconds, 1e-4f);
        frameStart = now;
        ImGui.NewFrame();
        Render();
        ImGui.Render();
    }

    /// <summary>
    /// FPSLimit paces the frames when set, else VSync at 60 a second, else the loop only yields.
    /// </summary>
    private void Pace(long frameStart)
    {
        var framesPerSecond = FPSLimit > 0 ? FPSLimit : VSync ? 60 : 0;
        if (framesPerSecond == 0)
        {
            Thread.Yield();
            return;
        }
        var wait = Stopwatch.GetElapsedTime(Stopwatch.GetTimestamp(), frameStart + Stopwatch.Frequency / framesPerSecond);
        if (wait > TimeSpan.Zero)
        {
            closing.Token.WaitHandle.WaitOne(wait);
        }
    }
}
