using System.Diagnostics;
using System.Reactive.Disposables;
using ImGuiNET;
using LorraLia.Scripting.Services;
using Unity;

namespace LorraLia.ImGuiSdk.Tests;

/// <summary>
/// Joins the module as the host does, and waits on the overlay's frames.
/// </summary>
internal static class TestHost
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    public static IUnityContainer LoadModule(DefaultReferencesProvider references = null)
    {
        var container = new UnityContainer();
        container.RegisterInstance<IDefaultReferencesProvider>(references ?? new DefaultReferencesProvider());
        var module = new ImGuiModule();
        module.RegisterTypes(container);
        module.OnInitialized(container);
        return container;
    }

    public static IImGuiExperimentalApi ResolveApi() => LoadModule().Resolve<IImGuiExperimentalApi>();

    public static void WaitUntil(Func<bool> condition)
    {
        var waited = Stopwatch.StartNew();
        while (!condition())
        {
            if (waited.Elapsed > Timeout)
            {
                throw new TimeoutException("The overlay did not get there in time");
            }
            Thread.Sleep(5);
        }
    }

    public static void Wait(Task task)
    {
        if (!task.Wait(Timeout))
        {
            throw new TimeoutException("The overlay did not get there in time");
        }
    }

    /// <summary>
    /// Runs the function inside one of the overlay's frames and returns what it returned.
    /// </summary>
    public static T InFrame<T>(this IImGuiExperimentalApi api, Func<T> function)
    {
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var anchor = api.RunOnce(() =>
        {
            try
            {
                result.SetResult(function());
            }
            catch (Exception e)
            {
                result.SetException(e);
            }
        });
        Wait(result.Task);
        return result.Task.Result;
    }

    /// <summary>
    /// Waits until the overlay has run the given number of further frames.
    /// </summary>
    public static void WaitFrames(this IImGuiExperimentalApi api, int count)
    {
        var frames = 0;
        using var subscription = api.WhenRender.Subscribe(_ => Interlocked.Increment(ref frames));
        WaitUntil(() => Volatile.Read(ref frames) >= count);
    }

    /// <summary>
    /// Draws inside a frame, in a window of its own, and returns the text that ImGui logged.
    /// </summary>
    public static string DrawnText(this IImGuiExperimentalApi api, Action draw)
    {
        return api.InFrame(() =>
        {
            ImGui.Begin("test");
            // Depth 0: logging opens no tree node by itself.
            ImGui.LogToClipboard(0);
            draw();
            ImGui.LogFinish();
            ImGui.End();
            return ImGui.GetClipboardText();
        });
    }

    /// <summary>
    /// The window list is process-wide: closes every window and lets the overlay remove them.
    /// </summary>
    public static IDisposable ClosingAllWindows(this IImGuiExperimentalApi api)
    {
        return Disposable.Create(() =>
        {
            ImGuiWindowManager.CloseAll();
            api.WaitFrames(2);
        });
    }
}
