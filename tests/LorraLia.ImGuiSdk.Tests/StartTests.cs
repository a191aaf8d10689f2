using ImGuiNET;
using Xunit;

namespace LorraLia.ImGuiSdk.Tests;

public class StartTests
{
    [Fact]
    public void ResolvedApiRendersFramesUntilItIsDisposed()
    {
        var api = TestHost.ResolveApi();
        var ticks = 0;
        var completed = new TaskCompletionSource();
        using var frames = api.WhenRender.Subscribe(_ => Interlocked.Increment(ref ticks), () => completed.SetResult());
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
        Assert.True(ticks >= rendererFrames.Count);
        Assert.Equal(Enumerable.Range(rendererFrames[0], rendererFrames.Count), rendererFrames);
    }
}
