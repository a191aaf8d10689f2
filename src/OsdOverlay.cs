/*
 * Hosts a transparent overlay window that, on each frame, runs queued one-off actions, key
 * tracking, render subscribers and ImGui windows, then rebuilds fonts when the font repository
 * reports changes. Cancelling the token passed in, or disposing the overlay, tears it down through
 * Anchors: subjects complete, queued actions are cleared and the window closes. A failing frame is
 * logged, and rendering then pauses for a doubling backoff instead of retrying every frame.
 */
using System.Diagnostics;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using ClickableTransparentOverlay;
using System.Collections.Concurrent;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;


namespace LorraLia.ImGuiSdk;

internal sealed class OsdOverlay : Overlay
{
    private static readonly IFluentLog Log = typeof(OsdOverlay).PrepareLogger();
    
    public CompositeDisposable Anchors { get; } = new();
    public ImGuiFontRepository FontRepository { get; } = new();

    private readonly CancellationToken cancellationToken;
    private readonly Subject<TimeSpan> whenRender = new();
    /// <summary>
    /// Replays its single signal, so subscribers that arrive after PostInitialized still receive
    /// it.
    /// </summary>
    private readonly ReplaySubject<Unit> whenInitialized = new(1);
    /// <summary>
    /// Queued actions are held until the next frame runs them; nothing else holds a RunOnce action.
    /// </summary>
    private readonly ConcurrentQueue<Action> actionsToRun = new();
        
    private long createdAt;
    private long firstRenderAt;
    private long tickIdx;
    private long tickTimestamp;
    private long retryUntil;

    private readonly int initialDelayMs = 100;
    private int backoffMs = 100;
    private const int MaxBackoffMs = 5000;
    /// <summary>
    /// Integer ticks per millisecond; with a 10,000,000 Hz Stopwatch this is 10,000.
    /// </summary>
    private readonly long ticksPerMs = Stopwatch.Frequency / 1000;
        
    public OsdOverlay(CancellationToken cancellationToken) : base(
        $"Osd-{Guid.NewGuid()}",
        UnsafeNative.GetOsdOverlaySize().Width,
        UnsafeNative.GetOsdOverlaySize().Height)
    {
        this.cancellationToken = cancellationToken;
            
        FPSLimit = 0; 
            
        createdAt = Stopwatch.GetTimestamp();
        // Records firstRenderAt when PostInitialized signals.
        whenInitialized.Subscribe(HandleFirstRender);
        cancellationToken.Register(() =>
        {
            Log.Debug("Cancellation requested, disposing OSD");
            Dispose();
            Log.Debug("Cancellation requested, disposed OSD");
        }).AddTo(Anchors);
            
        Disposable.Create(
            () =>
            {
                Log.Debug("OSD is being disposed");
                whenInitialized.OnCompleted();
                    
                Log.Debug("Reporting rendering completion...");
                whenRender.OnCompleted();
                    
                Log.Debug("Disposing rendering sink");
                actionsToRun.Clear();
                    
                Log.Debug("Closing OSD window(flipping token)");
                Close();
                Log.Debug("Closed OSD window");
            }).AddTo(Anchors);
    }

    public IObservable<TimeSpan> WhenRender => whenRender;

    public IObservable<Unit> WhenInitialized => whenInitialized.Take(1);
        
    public override string ToString()
    {
        return $"OsdOverlay@{createdAt}";
    }

    protected override void Dispose(bool disposing)
    {
        // Disposing Anchors first makes Render return early on any later frame.
        Anchors.Dispose();
        base.Dispose(disposing);
    }
        
    public void RenderOnce(Action action)
    {
        actionsToRun.Enqueue(action);
    }

    private void HandleFirstRender()
    {
        firstRenderAt = Stopwatch.GetTimestamp();
    }

    protected override async Task PostInitialized()
    {
        whenInitialized.OnNext(Unit.Default);
    }

    protected override unsafe void Render()
    {
        if (Anchors.IsDisposed)
        {
            return;
        }
            
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }
            
        // Frames inside the backoff window are skipped without drawing anything.
        if (retryUntil != 0 && Stopwatch.GetTimestamp() < retryUntil)
        {
            return;
        }
            
        retryUntil = 0;

        try
        {
            // Actions enqueued while draining also run in this frame. If one throws, it has
            // already been removed, and the actions behind it stay queued for the first frame
            // after the backoff.
            while (!actionsToRun.IsEmpty && actionsToRun.TryDequeue(out var action))
            {
                action();
            }

            var timestamp = Stopwatch.GetTimestamp();
            // The first frame reports a zero interval; each later frame reports the time since the
            // previous one.
            if (tickTimestamp == 0)
            {
                tickTimestamp = timestamp;
            }
            var interval = Stopwatch.GetElapsedTime(tickTimestamp, timestamp);
            tickTimestamp = timestamp;

            tickIdx++;
                
            ImGuiKeyTrackerFactory.ProcessFrame();
            
            whenRender.OnNext(interval);

            ImGuiWindowManager.RenderWindows();
                
            if (FontRepository.IsDirty())
            {
                ReplaceFont(FontRepository.Rebuild);
            }
                
            // A completed frame resets the backoff to its starting delay.
            backoffMs = initialDelayMs;
        }
        catch (Exception e)
        {
            // The backoff doubles before it is used, so consecutive failures wait 200, 400, 800,
            // 1600 and 3200 ms, then stay at 5000 ms. retryUntil converts this to Stopwatch ticks;
            // for example, 200 ms × 10,000 gives 2,000,000 ticks.
            backoffMs = Math.Min(backoffMs * 2, MaxBackoffMs);
            retryUntil = Stopwatch.GetTimestamp() + backoffMs * ticksPerMs;
                
            Log.Error($"Exception during OSD render frame, , backoff: {new {backoffMs, retryUntil, ticksPerMs}}", e);
        }
    }
}
