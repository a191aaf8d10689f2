/*
 * Turns the per-frame down state of one ImGui key into an IsActive flag. In Hold mode the flag
 * mirrors the key while it is held; in Click mode it toggles on each press. Each tracker adds
 * itself to a static registry when constructed and leaves it when disposed.
 * ImGuiKeyTrackerFactory.ProcessFrame then updates every registered tracker, reading ImGui's
 * current input state.
 */
using System;
using System.Collections.Concurrent;
using ImGuiNET;
using PoeShared.Hotkeys;
using PoeShared.Scaffolding;

namespace LorraLia.ImGuiSdk;

public sealed class ImGuiKeyTracker : DisposableReactiveObject
{
    private ImGuiKey hotkey;
    /// <summary>
    /// Holds the key state from the last ProcessFrame and is used to detect the up-to-down edge. It
    /// still tracks the old key for one frame after Hotkey changes.
    /// </summary>
    private bool previousDown;
    private bool isActive;

    public ImGuiKeyTracker(ImGuiKey hotkey, HotkeyMode mode = HotkeyMode.Hold)
    {
        this.Hotkey = hotkey;
        this.Mode = mode;
        ImGuiKeyTrackerFactory.Register(this).AddTo(Anchors);
    }

    public ImGuiKey Hotkey
    {
        get => hotkey;
        set => RaiseAndSetIfChanged(ref hotkey, value);
    }

    public HotkeyMode Mode { get; }

    public bool IsActive
    {
        get => isActive;
        private set => RaiseAndSetIfChanged(ref isActive, value);
    }

    internal void ProcessFrame()
    {
        var keyDown = ImGui.IsKeyDown(this.Hotkey);
        var pressed = keyDown && !previousDown;

        switch (Mode)
        {
            // The flag toggles only on the up-to-down edge. For example, key states down, down,
            // up, down over four frames make IsActive true, true, true, false. Any Mode other than
            // Click or Hold leaves IsActive unchanged.
            case HotkeyMode.Click:
            {
                if (pressed)
                {
                    IsActive = !IsActive;
                }

                break;
            }
            case HotkeyMode.Hold:
            {
                IsActive = keyDown;
                break;
            }
        }

        previousDown = keyDown;
    }
}

internal static class ImGuiKeyTrackerFactory
{
    /// <summary>
    /// Used as a concurrent set, and the byte value is ignored. Enumerating it while trackers are
    /// added or removed does not throw, and adding a tracker twice keeps a single entry.
    /// </summary>
    private static readonly ConcurrentDictionary<ImGuiKeyTracker, byte> Trackers = new();

    public static IDisposable Register(ImGuiKeyTracker tracker)
    {
        if (tracker is null)
        {
            throw new ArgumentNullException(nameof(tracker));
        }

        Trackers.TryAdd(tracker, 0);
        return System.Reactive.Disposables.Disposable
            .Create(() => { Trackers.TryRemove(tracker, out _); });
    }

    public static void ProcessFrame()
    {
        foreach (var tracker in Trackers)
        {
            tracker.Key.ProcessFrame();
        }
    }
}
