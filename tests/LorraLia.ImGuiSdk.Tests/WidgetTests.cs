/*
 * Checks ImGuiHelper's drawing helpers by what they draw: property grids and trees, error lists,
 * the window list, enum combos, key trackers, colour conversions and draw-list shapes. Most tests
 * run code through api.DrawnText and assert on the returned text, where tables appear as rows such
 * as "| Text | some text |". Other tests run in a frame through InFrame and compare counts, such
 * as vertices added to the foreground draw list.
 */
using System.ComponentModel;
using System.Numerics;
using System.Reflection;
using DynamicData;
using ImGuiNET;
using PoeShared.Hotkeys;
using PoeShared.IO;
using PoeShared.Modularity;
using Xunit;

namespace LorraLia.ImGuiSdk.Tests;

public class WidgetTests
{
    /// <summary>
    /// Holds one property of each kind. GetPropertiesForDisplay keeps the first four and leaves out
    /// the Browsable(false) and EditorBrowsable(Never) ones, the interface-typed and list-typed
    /// ones, and the indexer.
    /// </summary>
    private sealed class Displayed
    {
        /// <summary>
        /// A translation puts 2, 3, 4 in the fourth row, which the grid draws as "2.0000 | 3.0000 |
        /// 4.0000 | 1.0000".
        /// </summary>
        public Matrix4x4 Matrix { get; } = Matrix4x4.CreateTranslation(2, 3, 4);
        public int? Maybe { get; }
        public string Text { get; } = "some text";
        public OSPath Path { get; }
        [Browsable(false)] public int Hidden { get; }
        [EditorBrowsable(EditorBrowsableState.Never)] public int Never { get; }
        public IDisposable Interface { get; }
        public List<int> Unsupported { get; } = new();
        public int this[int index] => index;
    }

    /// <summary>
    /// Counts its draws and throws when told to fail, so the tree test can check that each node was
    /// drawn once and that the error was shown.
    /// </summary>
    private sealed class Nested(string name, bool fails) : ICanBeDisplayedInImGui
    {
        public int Calls { get; private set; }

        public void ToImGui()
        {
            Calls++;
            if (fails)
            {
                throw new InvalidOperationException($"{name} failed");
            }
            ImGui.TextUnformatted($"{name} drawn");
        }
    }

    private sealed class Tree
    {
        public Nested Healthy { get; } = new("healthy", false);
        public Nested Failing { get; } = new("failing", true);
    }

    private sealed class WithErrors : IHasErrorProvider
    {
        public PoeShared.Modularity.ErrorProvider ErrorProvider { get; } = new();
    }

    [Fact]
    public void WindowListAndPropertyGridsDrawTheirValues()
    {
        using var api = TestHost.ResolveApi();
        using var cleanup = api.ClosingAllWindows();
        var host = ImGuiWindowManager.OpenNew(new ImGuiNewWindowArgs { Factory = () => new Nested("listed", false), TypeId = "listed", TitleBase = "Listed" });

        var windowList = api.DrawnText(() =>
        {
            // Opens the window list's node so the window details are drawn.
            ImGui.SetNextItemOpen(true);
            ImGuiWindowManager.ToImGui();
        });
        var grids = api.DrawnText(() =>
        {
            ImGuiHelper.DisplayPropertyGrid(new Displayed());
            // A dictionary grid draws a null value as <null>.
            ImGuiHelper.DisplayPropertyGrid(new Dictionary<string, object> { ["empty"] = null, ["number"] = 42 });
        });

        Assert.Contains($"Window {host.Id}", windowList);
        Assert.Contains("| TypeId | listed |", windowList);
        Assert.Contains("| Matrix | | 1.0000 | 0.0000 | 0.0000 | 0.0000 |", grids);
        Assert.Contains("| 2.0000 | 3.0000 | 4.0000 | 1.0000 | |", grids);
        Assert.Contains("| Text | some text |", grids);
        Assert.Contains("| empty | <null> |", grids);
        Assert.Contains("| number | 42 |", grids);
    }

    [Fact]
    public void PropertiesForDisplayLeaveOutHiddenAndUnsupportedOnes()
    {
        var names = ImGuiHelper.GetPropertiesForDisplay(typeof(Displayed)).Select(x => x.Name);

        Assert.Equal(["Matrix", "Maybe", "Text", "Path"], names);
    }

    [Fact]
    public void PropertyTreeDrawsOpenNodesAndShowsTheirErrors()
    {
        using var api = TestHost.ResolveApi();
        var tree = new Tree();

        // Nodes start closed, so no content is drawn. Setting each node's ID to 1 in the state
        // storage opens it for the next draw.
        var closed = api.DrawnText(() => ImGuiHelper.DisplayPropertyTree(tree));
        var open = api.DrawnText(() =>
        {
            ImGui.GetStateStorage().SetInt(ImGui.GetID("Healthy"), 1);
            ImGui.GetStateStorage().SetInt(ImGui.GetID("Failing"), 1);
            ImGuiHelper.DisplayPropertyTree(tree);
        });

        Assert.DoesNotContain("drawn", closed);
        Assert.Contains("healthy drawn", open);
        // The failing node's exception is drawn in its place while the healthy sibling still
        // draws. Each node ran once, only in the open pass.
        Assert.Contains("[Error] InvalidOperationException: failing failed", open);
        Assert.Equal((1, 1), (tree.Healthy.Calls, tree.Failing.Calls));
    }

    [Fact]
    public void ErrorsAndEnumComboDraw()
    {
        using var api = TestHost.ResolveApi();
        var withErrors = new WithErrors();
        var none = api.DrawnText(() => ImGuiHelper.DisplayErrors(withErrors));
        // The error wraps a TimeoutException in a TargetInvocationException, and the inner type
        // and message appear in the drawn text.
        withErrors.ErrorProvider.Errors.Add(new ErrorInfo(new TargetInvocationException(new TimeoutException("too slow")), DateTime.Now));

        var errors = api.DrawnText(() =>
        {
            ImGui.GetStateStorage().SetInt(ImGui.GetID("Errors"), 1);
            ImGuiHelper.DisplayErrors(withErrors);
        });
        var selected = DayOfWeek.Friday;
        // With no input in the frame, the combo reports no change and leaves the value as it was.
        var changed = api.InFrame(() => ImGuiHelper.EnumCombo("day", ref selected));

        Assert.Contains("No errors", none);
        Assert.Contains("TimeoutException: too slow", errors);
        Assert.False(changed);
        Assert.Equal(DayOfWeek.Friday, selected);
    }

    [Fact]
    public void KeyTrackersFollowKeyEvents()
    {
        using var api = TestHost.ResolveApi();
        // Hold follows the key, while Click toggles on each fresh press. A press gives (true,
        // true) and a repeated down keeps Click on. A release drops only Hold, the next press
        // turns Click off, and the last release leaves both off.
        using var hold = new ImGuiKeyTracker(ImGuiKey.K);
        using var click = new ImGuiKeyTracker(ImGuiKey.K, HotkeyMode.Click);
        var disposed = new ImGuiKeyTracker(ImGuiKey.K);
        disposed.Dispose();
        var states = new List<(bool Hold, bool Click)>();
        // Sends one key event inside a frame, then waits three frames before reading both
        // trackers.
        void Key(bool down)
        {
            api.InFrame(() =>
            {
                ImGui.GetIO().AddKeyEvent(ImGuiKey.K, down);
                return 0;
            });
            api.WaitFrames(3);
            states.Add((hold.IsActive, click.IsActive));
        }

        Key(true);
        Key(true);
        Key(false);
        Key(true);
        Key(false);

        Assert.Equal([(true, true), (true, true), (false, true), (true, false), (false, false)], states);
        // A disposed tracker stays inactive through the same events.
        Assert.False(disposed.IsActive);
    }

    [Fact]
    public void ColoursConvertToImGuiForms()
    {
        // In the packed form, red 255 lands in the low byte and alpha 255 in the top byte.
        Assert.Equal(0xFF0000FFu, Color.Red.ToImGuiColor());
        Assert.Equal(ImGuiHelper.Color(255, 0, 0, 255), Color.Red.ToImGuiColor());
        Assert.Equal(Color.Red.ToImGuiColor(), Color.Red.ToImGuiVector().ToImGuiU32());
        Assert.Equal(Color.FromArgb(128, 255, 0, 0), Color.Red.WithAlpha(128));
        // Here the top byte 0x80 becomes alpha 128/255 and the next byte 0xFF becomes red 1.
        Assert.Equal(new Vector4(1, 0, 0, 128 / 255f), 0x80FF0000u.ToImGuiVector());
        Assert.Equal(Color.Red.ToImGuiVector(), new ImGuiColoredText("red", Color.Red).Color);
    }

    [Fact]
    public void DrawHelpersAddGeometry()
    {
        using var api = TestHost.ResolveApi();
        var white = Color.White.ToImGuiColor();

        var added = api.InFrame(() =>
        {
            var drawList = ImGui.GetForegroundDrawList();
            int Added(Action draw)
            {
                // Counts the vertices a draw call adds to the list's vertex buffer.
                var before = drawList.VtxBuffer.Size;
                draw();
                return drawList.VtxBuffer.Size - before;
            }
            var rect = new Rectangle(10, 10, 20, 20);
            return new
            {
                Line = Added(() => drawList.AddLine(Vector2.Zero, new Vector2(4, 0), white, 1)),
                Dashed = Added(() => drawList.AddDashedLine(Vector2.Zero, new Vector2(10, 0), white, 1, 4, 3)),
                ZeroLength = Added(() => drawList.AddDashedLine(Vector2.One, Vector2.One, white, 1, 4, 3)),
                Circle = Added(() => drawList.AddDashedCircle(new Vector2(50, 50), 10, white, 1, 4, 3)),
                NoRadius = Added(() => drawList.AddDashedCircle(new Vector2(50, 50), 0, white, 1, 4, 3)),
                Rects = new[]
                {
                    Added(() => drawList.AddRect(rect, Color.White)),
                    Added(() => drawList.AddRect(rect, Color.White, 2)),
                    Added(() => drawList.AddRect(rect, Color.White, 2, ImDrawFlags.RoundCornersTop)),
                    Added(() => drawList.AddRect(rect, Color.White, 2, ImDrawFlags.RoundCornersTop, 3)),
                    Added(() => drawList.AddCircleFilled(new Vector2(50, 50), 5, Color.White)),
                },
            };
        });

        // A 10 px line with 4 px dashes and 3 px gaps draws dashes over 0 to 4 and 7 to 10. That
        // is two segments, each adding as many vertices as a plain line.
        Assert.Equal(2 * added.Line, added.Dashed);
        Assert.Equal(0, added.ZeroLength);
        // 2 pi 10 px of arc in steps of 4 + 3 px: 9 chords.
        Assert.Equal(9 * added.Line, added.Circle);
        // A zero-length line and a zero-radius circle add no vertices.
        Assert.Equal(0, added.NoRadius);
        // Each rectangle overload, with or without rounding and flags, and the filled circle add
        // some geometry.
        Assert.All(added.Rects, x => Assert.True(x > 0));
    }
}
