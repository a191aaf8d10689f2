/*
 * Keeps weak references to ImGuiExperimentalApi instances and sweeps them once per second on an Rx
 * timer. Collected or already-disposed entries are dropped, entries that ShouldForceDispose
 * selects are disposed, and the rest are re-queued. Weak references let the manager track
 * instances without keeping them alive.
 */
using System.Collections.Concurrent;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using PoeShared.Logging;
using PoeShared.Scaffolding;

namespace LorraLia.ImGuiSdk;

internal sealed class OsdManager : IDisposable
{
    private static readonly IFluentLog Log = typeof(OsdManager).PrepareLogger();
    
    /// <summary>
    /// Lazy gives a single shared instance, created on first access using its thread-safe default
    /// mode.
    /// </summary>
    private static readonly Lazy<OsdManager> InstanceSupplier = new(() => new OsdManager());
    
    public static OsdManager Instance => InstanceSupplier.Value;
    
    private CompositeDisposable Anchors { get; } = new();
    
    private readonly ConcurrentQueue<WeakReference<ImGuiExperimentalApi>> osdRefs = 
        new();

    public OsdManager()
    {
        Observable.Interval(TimeSpan.FromSeconds(1))
            .Subscribe(_ => PollAndCleanup())
            .AddTo(Anchors);
    }

    public void Register(ImGuiExperimentalApi osd)
    {
        var weakRef = new WeakReference<ImGuiExperimentalApi>(osd);
        osdRefs.Enqueue(weakRef);
    }

    private void PollAndCleanup()
    {
        // Survivors are held here and re-queued only after the loop, so the loop does not dequeue
        // them again in the same pass. Entries registered in the meantime are picked up either by
        // this loop or by the next tick.
        var stillAlive = new List<WeakReference<ImGuiExperimentalApi>>(128);
        
        while (osdRefs.TryDequeue(out var weakRef))
        {
            if (!weakRef.TryGetTarget(out var osd))
            {
                continue;
            }
            
            if (osd.Anchors.IsDisposed)
            {
                continue;
            }
            
            if (ShouldForceDispose(osd))
            {
                Log.Info("Auto-disposing unreferenced OSD");
                osd.Dispose();
                continue;
            }
            
            stillAlive.Add(weakRef);
        }

        foreach (var weakRef in stillAlive)
        {
            osdRefs.Enqueue(weakRef);
        }
    }
    
    private bool ShouldForceDispose(ImGuiExperimentalApi osd)
    {
        return true;
    }

    public void Dispose()
    {
        Anchors.Dispose();
    }
}
