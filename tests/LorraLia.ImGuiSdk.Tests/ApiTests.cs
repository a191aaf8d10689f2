/*
 * Exercises the overlay API against a live render loop: renderers, one-shot actions, settings,
 * fonts, images and resource loading. Each test resolves an API through TestHost and queues work
 * that runs inside frames. It then waits on frame counts or conditions before asserting, so
 * results are read only after the render thread has moved on. InFrame runs a function inside a
 * frame and returns its result, which lets a test read ImGui state on the render thread.
 */
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Disposables;
using System.Text;
using ImGuiNET;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace LorraLia.ImGuiSdk.Tests;

public class ApiTests
{
    /// <summary>
    /// Both font tests read this TrueType file, so it must exist on the machine running them.
    /// </summary>
    private const string FontPath = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

    [Fact]
    public void ApisShareOneOverlayWhileAnyLives()
    {
        // One API comes from the host and one is built directly. Both renderers must see some of
        // the same frame numbers, which shows the two share one overlay.
        var first = TestHost.ResolveApi();
        IImGuiExperimentalApi second = new ImGuiExperimentalApi();
        var firstFrames = new List<int>();
        var secondFrames = new List<int>();
        using (first.AddRenderer(() => firstFrames.Add(ImGui.GetFrameCount())))
        using (second.AddRenderer(() => secondFrames.Add(ImGui.GetFrameCount())))
        {
            TestHost.WaitUntil(() => firstFrames.Count >= 3 && secondFrames.Count >= 3);
        }
        Assert.NotEmpty(firstFrames.Intersect(secondFrames));
        using (var image = new Image<Rgba32>(2, 2))
        {
            // Given the same name, ImGuiHelper's texture delegate returns the handle the API
            // already holds.
            Assert.Equal(second.GetOrAddImage("shared", image, true), ImGuiHelper.CreateTextureFromRgba32("shared", image));
            Assert.True(ImGuiHelper.ReleaseTexture("shared"));
        }

        // Completes when WhenRender ends. The second.WaitFrames(3) call after first is disposed
        // shows the overlay still draws while one API lives.
        var completed = new TaskCompletionSource();
        using var subscription = second.WhenRender.Subscribe(_ => { }, () => completed.SetResult());
        first.Dispose();
        second.WaitFrames(3);
        second.Dispose();

        TestHost.Wait(completed.Task);
        // With no API left, the helper delegates are null. A new API sets them again once it has
        // drawn frames.
        Assert.Null(ImGuiHelper.CreateTextureFromRgba32);
        Assert.Null(ImGuiHelper.ReleaseTexture);
        using IImGuiExperimentalApi third = new ImGuiExperimentalApi();
        third.WaitFrames(3);
        Assert.NotNull(ImGuiHelper.CreateTextureFromRgba32);
    }

    [Fact]
    public void SettingsReadBackAndRaiseOncePerChange()
    {
        using var api = TestHost.ResolveApi();
        var changes = new List<string>();
        ((INotifyPropertyChanged)api).PropertyChanged += (_, e) => changes.Add(e.PropertyName);

        // The second pass writes the same values again. The expected list holds each name once, so
        // a write that changes nothing raises no event.
        for (var i = 0; i < 2; i++)
        {
            api.ShowInTaskbar = true;
            api.NoActivate = true;
            api.VSync = false;
            api.MaxFramesPerSecond = 30;
        }

        Assert.Equal(["ShowInTaskbar", "NoActivate", "VSync", "MaxFramesPerSecond"], changes);
        Assert.True(api.ShowInTaskbar);
        Assert.True(api.NoActivate);
        Assert.False(api.VSync);
        Assert.Equal(30, api.MaxFramesPerSecond);
    }

    [Fact]
    public void RendererRunsEveryFrameUntilItsHandleIsDisposed()
    {
        using var api = TestHost.ResolveApi();
        var frames = new List<int>();
        IImGuiExperimentalApi handedIn = null;
        // The renderer receives the API it was added to, which the test checks with Assert.Same.
        var renderer = api.AddRenderer(x =>
        {
            handedIn = x;
            frames.Add(ImGui.GetFrameCount());
        });
        TestHost.WaitUntil(() => frames.Count >= 3);

        renderer.Dispose();
        // The count is read inside a frame after disposal, and the next three frames must not
        // raise it.
        var callsAfterDispose = api.InFrame(() => frames.Count);
        api.WaitFrames(3);

        Assert.Same(api, handedIn);
        // Frame numbers must run without a gap, for example 5, 6, 7. That means the renderer ran
        // on every frame from its first call.
        Assert.Equal(Enumerable.Range(frames[0], frames.Count), frames);
        Assert.Equal(callsAfterDispose, frames.Count);
    }

    [Fact]
    public void ThrowingRendererPausesWhileTheOthersRenderEveryFrame()
    {
        using var api = TestHost.ResolveApi();
        var frames = 0;
        var failing = 0;
        var healthy = 0;
        // Subscribed inside one frame, so no frame can reach one subscription and miss another.
        using var subscriptions = api.InFrame(() => new CompositeDisposable(
            api.WhenRender.Subscribe(_ => frames++),
            api.AddRenderer(() =>
            {
                failing++;
                throw new InvalidOperationException("renderer failed");
            }),
            api.AddRenderer(() => healthy++)));

        TestHost.WaitUntil(() => failing >= 3);
        api.WaitFrames(3);

        // Read at the start of a frame, so both counts stand at the end of the one before.
        var (framesSeen, healthyCalls, failingCalls) = api.InFrame(() => (frames, healthy, failing));
        Assert.Equal(framesSeen, healthyCalls);
        // The failing renderer gets at most one call per three frames on average, while the
        // healthy one matches every WhenRender tick.
        Assert.True(framesSeen >= 3 * failingCalls, $"{failingCalls} calls of the failing renderer in {framesSeen} frames");
    }

    [Fact]
    public void RunOnceRunsOnceInAFrameUnlessDisposedFirst()
    {
        using var api = TestHost.ResolveApi();
        var runs = new List<(int Frame, IImGuiExperimentalApi HandedIn)>();
        // Queued from inside a frame. The two kept actions run once each, in order and in that
        // same frame number. The one disposed at once never runs.
        var queuedIn = api.InFrame(() =>
        {
            api.RunOnce(() => runs.Add((ImGui.GetFrameCount(), null)));
            // This overload receives the API, while the parameterless one above records null.
            api.RunOnce(x => runs.Add((ImGui.GetFrameCount(), x)));
            api.RunOnce(() => runs.Add((-1, null))).Dispose();
            // Nothing else holds the queued actions: they must outlive a collection.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return ImGui.GetFrameCount();
        });

        api.WaitFrames(3);

        Assert.Equal([(queuedIn, null), (queuedIn, api)], runs);
    }

    [Fact]
    public void FontsReplaceAndFallBackToTheBuiltInOne()
    {
        using var api = TestHost.ResolveApi();
        var ttf = File.ReadAllBytes(FontPath);

        // Size 20 differs from the built-in font's 13, so the size read in a frame shows which
        // font is active.
        var font = api.AddFont(ttf, 20);
        api.ReplaceFont(font);
        TestHost.WaitUntil(() => api.InFrame(() => ImGui.GetFont().FontSize) == 20);

        // Removing the active font falls back to the built-in one. A second removal finds nothing
        // and returns false.
        Assert.True(api.RemoveFont(font));
        TestHost.WaitUntil(() => api.InFrame(() => ImGui.GetFont().FontSize) == 13);
        Assert.False(api.RemoveFont(font));

#pragma warning disable CS0618
        api.ReplaceFont(ttf, 22);
#pragma warning restore CS0618
        TestHost.WaitUntil(() => api.InFrame(() => ImGui.GetFont().FontSize) == 22);
    }

    [Fact]
    public unsafe void CyrillicRangeHoldsGlyphsTheDefaultRangeLacks()
    {
        using var api = TestHost.ResolveApi();
        var ttf = File.ReadAllBytes(FontPath);
        // The same file is loaded twice with sizes 18 and 19, so the wait in HasZhe can tell which
        // font the frame uses.
        var cyrillic = api.AddFont(ttf, 18, rangeType: ImGuiFontRangeType.Cyrillic);
        var latin = api.AddFont(ttf, 19);

        bool HasZhe(ImGuiFontSpec font, float size)
        {
            api.ReplaceFont(font);
            TestHost.WaitUntil(() => api.InFrame(() => ImGui.GetFont().FontSize) == size);
            // FindGlyphNoFallback gives a null native pointer when the font holds no glyph for the
            // character.
            return api.InFrame(() => ImGui.GetFont().FindGlyphNoFallback('Ж').NativePtr != null);
        }

        Assert.True(HasZhe(cyrillic, 18));
        Assert.False(HasZhe(latin, 19));
    }

    [Fact]
    public void ImagesGetOneHandlePerName()
    {
        using var api = TestHost.ResolveApi();
        using var image = new Image<Rgba32>(2, 2);

        // The handle is non-zero and stable for a name, distinct across names, and removing it
        // succeeds only once.
        var handle = api.GetOrAddImage("first", image, true);

        Assert.NotEqual(0, handle);
        Assert.Equal(handle, api.GetOrAddImage("first", image, true));
        Assert.NotEqual(handle, api.GetOrAddImage("second", image, false));
        Assert.True(api.RemoveImage("first"));
        Assert.False(api.RemoveImage("first"));
    }

    [Fact]
    public void LoadResourceDecodesDataLinks()
    {
        using var api = TestHost.ResolveApi();
        var bytes = new byte[] { 0x89, 0x50, 0x4E, 0x47 };

        // A base64 data link decodes to its bytes and an empty string gives an empty array. Text
        // that is not base64 throws FormatException.
        Assert.Equal(bytes, ImGuiHelper.LoadResource($"data:image/png;base64,{Convert.ToBase64String(bytes)}", CancellationToken.None));
        Assert.Empty(ImGuiHelper.LoadResource("", CancellationToken.None));
        Assert.Throws<FormatException>(() => ImGuiHelper.LoadResource("data:image/png;base64,not base64!", CancellationToken.None));
    }

    [Fact]
    public void LoadResourceDownloadsHttpLinks()
    {
        using var api = TestHost.ResolveApi();
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var served = Encoding.UTF8.GetBytes("served image bytes");
        // Serves exactly one request with fixed bytes and then closes. Waiting on it confirms the
        // download reached this listener.
        var serving = Task.Run(() =>
        {
            var context = listener.GetContext();
            context.Response.OutputStream.Write(served);
            context.Response.Close();
        });

        // The call returns the downloaded bytes directly, without waiting for a frame.
        var loaded = ImGuiHelper.LoadResource($"http://127.0.0.1:{port}/image.png", CancellationToken.None);

        TestHost.Wait(serving);
        Assert.Equal(served, loaded);
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port. The probe is released on return so HttpListener
        // can bind that port.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }
}
