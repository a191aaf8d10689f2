/*
 * A resolved API renders frames and hands itself to its renderers until disposed, and disposal
 * completes WhenRender.
 */
using ImGuiNET;
using Xunit;

namespace LorraLia.ImGuiSdk.Tests;

public class StartTests
{
    [Fact]
    public void ResolvedApiRendersFramesUntilItIsDisposed()
    {
        var api = TestHost.ResolveApi();
        var tickFrames = new List<int>();
        var completed = new TaskCompletionSource();
        using var ticks = api.WhenRender.Subscribe(_ => tickFrames.Add(ImGui.GetFrameCount()), () => completed.SetResult());
        var rendererFrames = new List<int>();
        IImGuiExperimentalApi handedIn = null;
        using var renderer = api.AddRenderer(x =>
        {
            handedIn = x;
            rendererFrames.Add(ImGui.GetFrameCount());
        });

        TestHost.WaitUntil(() => rendererFrames.Count >= 3);
        api.Dispose();

        TestHost.Wait(completed.Task);
        Assert.Same(api, handedIn);
        // Subset takes the superset first, so every frame a renderer saw must also have produced a
        // WhenRender tick.
        Assert.Subset(tickFrames.ToHashSet(), rendererFrames.ToHashSet());
    }
}
