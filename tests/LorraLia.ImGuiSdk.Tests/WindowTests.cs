/*
 * Drives ImGuiWindowManager through opening, numbering, size limits, argument checks and every way
 * a window closes. Each test opens windows against a live API while holding
 * api.ClosingAllWindows() for its duration. Contents record the frames and calls they receive, so
 * the tests can check order and timing. The manager is used statically, so assertions compare the
 * whole Windows sequence.
 */
using System.Numerics;
using ImGuiNET;
using PoeShared;
using Xunit;

namespace LorraLia.ImGuiSdk.Tests;

public class WindowTests
{
    /// <summary>
    /// Records each frame it draws and whether the manager has disposed it.
    /// </summary>
    private class PlainContent : ICanBeDisplayedInImGui, IDisposable
    {
        public List<int> Frames { get; } = new();
        public bool Disposed { get; private set; }
        public void ToImGui() => Frames.Add(ImGui.GetFrameCount());
        public void Dispose() => Disposed = true;
    }

    /// <summary>
    /// Adds the window-aware calls: PreBegin and ToImGui record the window title, and CloseItself
    /// makes the content close its own window. The manager fills in CloseController, which the
    /// closing test relies on.
    /// </summary>
    private sealed class WindowContent : PlainContent, IImGuiWindowContentPreBegin, ICloseable
    {
        public List<string> Calls { get; } = new();
        public ICloseController CloseController { get; set; }
        public bool CloseItself { get; set; }

        public void PreBegin(ImGuiWindowCtx window) => Calls.Add($"PreBegin {window.Title}");

        public void ToImGui(ImGuiWindowCtx window)
        {
            Calls.Add($"ToImGui {window.Title}");
            ToImGui();
            if (CloseItself)
            {
                window.Close();
            }
        }
    }

    [Fact]
    public void OpenedWindowsAreNumberedAndDrawnEveryFrame()
    {
        using var api = TestHost.ResolveApi();
        using var cleanup = api.ClosingAllWindows();
        var first = new WindowContent();
        var second = new WindowContent();
        var plain = new PlainContent();

        var firstHost = ImGuiWindowManager.OpenNew(() => first, "Base");
        var secondHost = ImGuiWindowManager.OpenNew(() => second, "Base");
        var plainHost = ImGuiWindowManager.OpenNew(new ImGuiNewWindowArgs { Factory = () => plain, TypeId = "plain", TitleBase = "Plain" });
        TestHost.WaitUntil(() => first.Frames.Count >= 3 && plain.Frames.Count >= 3);

        // Without a TypeId, the content type's full name is used. Instance numbers count per type
        // id, so the plain window is again 1. The title is TitleBase plus " #" and the number.
        Assert.Equal(typeof(WindowContent).FullName, firstHost.TypeId);
        Assert.Equal([1, 2], new[] { firstHost.InstanceId, secondHost.InstanceId });
        // PreBegin runs before ToImGui for the same window.
        Assert.Equal(["PreBegin Base #1", "ToImGui Base #1"], first.Calls.Take(2));
        Assert.Equal("ToImGui Base #2", second.Calls[1]);
        Assert.Equal(("plain", 1), (plainHost.TypeId, plainHost.InstanceId));
        // The first three draws fall on consecutive frames.
        Assert.Equal(Enumerable.Range(first.Frames[0], 3), first.Frames.Take(3));
        // Windows lists hosts in the order they were opened.
        Assert.Equal([firstHost, secondHost, plainHost], ImGuiWindowManager.Windows);
    }

    private sealed class ResizedContent : ICanBeDisplayedInImGui
    {
        public List<Vector2> Sizes { get; } = new();

        public void ToImGui()
        {
            Sizes.Add(ImGui.GetWindowSize());
            // As a user's drag would, after the first visible frame.
            ImGui.SetWindowSize(Sizes.Count % 2 == 0 ? new Vector2(50, 50) : new Vector2(500, 500));
        }
    }

    [Fact]
    public void SizeLimitsHoldAfterTheFirstFrame()
    {
        using var api = TestHost.ResolveApi();
        using var cleanup = api.ClosingAllWindows();
        var content = new ResizedContent();
        ImGuiWindowManager.OpenNew(new ImGuiNewWindowArgs
        {
            Factory = () => content, TypeId = "limited", TitleBase = "Limited",
            DefaultSize = new Vector2(150, 150), MinSize = new Vector2(100, 100), MaxSize = new Vector2(200, 200)
        });
        TestHost.WaitUntil(() => content.Sizes.Count >= 6);

        // The content asks for 500, then 50, and so on, and each request is clamped to the limits.
        // After the default 150, the sizes read back alternate between 200 and 100.
        Assert.Equal(new[] { 150, 200, 100, 200, 100, 200 }.Select(side => new Vector2(side)), content.Sizes.Take(6));
    }

    [Fact]
    public void OpeningChecksItsArguments()
    {
        // A null factory, blank title base, empty TypeId or null TitleBase each throws and leaves
        // no window open.
        Assert.Throws<ArgumentNullException>(() => ImGuiWindowManager.OpenNew<PlainContent>(null, "Base"));
        Assert.Throws<ArgumentException>(() => ImGuiWindowManager.OpenNew(() => new PlainContent(), " "));
        var args = new ImGuiNewWindowArgs { Factory = () => new PlainContent(), TypeId = "checked", TitleBase = "Checked" };
        Assert.Throws<ArgumentNullException>(() => ImGuiWindowManager.OpenNew(args with { Factory = null }));
        Assert.Throws<ArgumentException>(() => ImGuiWindowManager.OpenNew(args with { TypeId = "" }));
        Assert.Throws<ArgumentException>(() => ImGuiWindowManager.OpenNew(args with { TitleBase = null }));
        Assert.Empty(ImGuiWindowManager.Windows);
    }

    [Fact]
    public void ClosedWindowsLeaveTheListAndDisposeTheirContent()
    {
        using var api = TestHost.ResolveApi();
        using var cleanup = api.ClosingAllWindows();
        WindowContent Open(string typeId, out ImGuiWindowHost host)
        {
            var content = new WindowContent();
            host = ImGuiWindowManager.OpenNew(() => content, "Closing", typeId);
            return content;
        }
        var closesItself = Open("closing-a", out var closesItselfHost);
        var closedByManager = Open("closing-a", out var closedByManagerHost);
        var ofType = Open("closing-b", out var ofTypeHost);
        var byController = Open("closing-c", out var byControllerHost);
        var last = Open("closing-d", out var lastHost);
        // Two frames let every window draw once before closing starts.
        api.WaitFrames(2);

        void AssertClosed(WindowContent content, ImGuiWindowHost host, params ImGuiWindowHost[] open)
        {
            // Two frames let the close take effect. The content must then be disposed and the
            // other windows kept in their opening order.
            api.WaitFrames(2);
            Assert.True(content.Disposed);
            Assert.DoesNotContain(host, ImGuiWindowManager.Windows);
            Assert.Equal(open, ImGuiWindowManager.Windows);
        }

        // Five closes, each checked on the windows that remain: the content closing itself, Close
        // on a host, CloseAll for one type id, the close controller, then CloseAll for everything.
        closesItself.CloseItself = true;
        AssertClosed(closesItself, closesItselfHost, closedByManagerHost, ofTypeHost, byControllerHost, lastHost);
        ImGuiWindowManager.Close(closedByManagerHost);
        AssertClosed(closedByManager, closedByManagerHost, ofTypeHost, byControllerHost, lastHost);
        ImGuiWindowManager.CloseAll("closing-b");
        AssertClosed(ofType, ofTypeHost, byControllerHost, lastHost);
        byController.CloseController.Close();
        AssertClosed(byController, byControllerHost, lastHost);
        ImGuiWindowManager.CloseAll();
        AssertClosed(last, lastHost);

        Open("closing-a", out var reopened);
        // Numbers for closing-a are not reused after its windows close, so the third window opened
        // with it gets 3.
        Assert.Equal(3, reopened.InstanceId);
    }
}
