/*
 * Keeps one lazily created registry of open window hosts and gives out instance numbers per type.
 * OpenNew checks its arguments, takes the next number for the type, builds the content through the
 * factory and wraps it in a host titled with that number. Closing only marks a host; RenderWindows
 * later draws every host, then drops and disposes those no longer open. Both collections are
 * immutable and are replaced whole on each change, so a loop over one is not disturbed when a
 * window opens during drawing.
 */
#nullable enable
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using ImGuiNET;
using PoeShared;
using PoeShared.Scaffolding;

namespace LorraLia.ImGuiSdk;

internal sealed class ImGuiWindowManagerImpl : ICanBeDisplayedInImGui
{
    public static ImGuiWindowManagerImpl Instance => InstanceSupplier.Value;

    private static readonly Lazy<ImGuiWindowManagerImpl> InstanceSupplier = new(() => new ImGuiWindowManagerImpl());

    public IReadOnlyList<ImGuiWindowHost> Windows => windows;

    /// <summary>
    /// Holds the last number issued per type id. It only grows, so the numbers of closed windows
    /// are not reused.
    /// </summary>
    private ImmutableDictionary<string, int> nextIdByType = ImmutableDictionary<string, int>.Empty;
    private ImmutableList<ImGuiWindowHost> windows = ImmutableList<ImGuiWindowHost>.Empty;

    public ImGuiWindowHost OpenNew<TContent>(
        Func<TContent> factory,
        string titleBase,
        string? typeId = null,
        ImGuiWindowFlags flags = ImGuiWindowFlags.None,
        Vector2? defaultSize = null,
        Vector2? minSize = null,
        Vector2? maxSize = null,
        bool placeNearMouse = true,
        Vector2? defaultPos = null) where TContent : ICanBeDisplayedInImGui
    {
        if (factory == null)
        {
            throw new ArgumentNullException(nameof(factory));
        }

        if (string.IsNullOrWhiteSpace(titleBase))
        {
            throw new ArgumentException("titleBase must be non-empty", nameof(titleBase));
        }

        // Without an explicit id, windows are grouped by the content type's full name, or by its
        // short name when that is null.
        if (typeId is null)
            typeId = typeof(TContent).FullName ?? typeof(TContent).Name;

        // The number is taken before the factory runs, so if the factory throws, that number stays
        // used and the next window of the type skips it.
        var instanceId = AllocateInstanceId(typeId);
        var instance = factory();

        var win = new ImGuiWindowHost(
            typeId,
            instanceId,
            $"{titleBase} #{instanceId}",
            instance,
            flags,
            defaultSize,
            minSize,
            maxSize,
            placeNearMouse,
            defaultPos);

        // The callback goes through Close, so content that closes itself is only marked here and
        // is removed on the next RenderWindows pass.
        if (instance is ICloseable closeable)
        {
            closeable.CloseController = new CloseController(() => { Close(win); });
        }

        windows = windows.Add(win);
        return win;
    }

    /// <summary>
    /// Unlike the generic overload, this one requires a type id, and a missing PlaceNearMouse falls
    /// back to true.
    /// </summary>
    public ImGuiWindowHost OpenNew(ImGuiNewWindowArgs args)
    {
        if (args.Factory == null)
            throw new ArgumentNullException(nameof(args.Factory));
        if (string.IsNullOrWhiteSpace(args.TypeId))
            throw new ArgumentException("TypeId must be non-empty", nameof(args.TypeId));
        if (string.IsNullOrWhiteSpace(args.TitleBase))
            throw new ArgumentException("TitleBase must be non-empty", nameof(args.TitleBase));

        var instanceId = AllocateInstanceId(args.TypeId);
        var instance = args.Factory();

        var win = new ImGuiWindowHost(
            args.TypeId,
            instanceId,
            $"{args.TitleBase} #{instanceId}",
            instance,
            args.Flags,
            args.DefaultSize,
            args.MinSize,
            args.MaxSize,
            args.PlaceNearMouse ?? true,
            args.DefaultPos);

        if (instance is ICloseable closeable)
        {
            closeable.CloseController = new CloseController(() => { Close(win); });
        }

        windows = windows.Add(win);
        return win;
    }

    public void Close(ImGuiWindowHost window)
    {
        if (window is null) throw new ArgumentNullException(nameof(window));
        window.RequestClose();
    }

    public void CloseAll(string? typeId = null)
    {
        foreach (var window in windows)
        {
            // A null type id matches every window; otherwise the comparison is exact and
            // case-sensitive.
            if (typeId is null || window.TypeId == typeId)
            {
                window.RequestClose();
            }
        }
    }

    internal void RenderWindows()
    {
        if (windows.Count == 0) return;

        // Windows opened while drawing replace the field but not this snapshot, so they are first
        // drawn on the next pass.
        var snapshot = windows;
        var removed = ImmutableList.CreateBuilder<ImGuiWindowHost>();

        foreach (var window in snapshot)
        {
            window.Draw();
            if (!window.IsOpen)
            {
                removed.Add(window);
            }
        }

        if (removed.Count == 0) return;

        var removedSnapshot = removed.ToImmutable();
        // Removing from the current field rather than the snapshot keeps windows added during
        // drawing, and disposal happens only after the hosts are out of the list.
        windows = windows.RemoveRange(removedSnapshot);

        foreach (var win in removedSnapshot)
        {
            win.Dispose();
        }
    }

    public void ToImGui()
    {
        foreach (var window in windows)
        {
            if (ImGui.TreeNodeEx($"Window {window.Id}##window-{window.InstanceId}"))
            {
                ImGuiHelper.DisplayPropertyGrid(window);
                ImGui.TreePop();
            }
        }
    }

    internal void RenderViewMenu(string menuLabel = "View")
    {
        if (!ImGui.BeginMenu(menuLabel))
            return;

        foreach (var win in windows.OrderBy(w => w.TypeId).ThenBy(w => w.InstanceId))
        {
            var open = win.IsOpen;
            var label = $"{win.TypeId} {win.InstanceId}";
            // MenuItem returns true on a click and flips open; only unchecking has an effect, and
            // checking an item does nothing.
            if (ImGui.MenuItem(label, "", ref open))
            {
                if (!open)
                    win.RequestClose();
            }
        }

        ImGui.EndMenu();
    }

    private int AllocateInstanceId(string typeId)
    {
        // The first call for a type yields 1, then 2, 3 and so on; two opens of one type give
        // titles ending in #1 and #2.
        var next = nextIdByType.TryGetValue(typeId, out var current) ? current + 1 : 1;
        nextIdByType = nextIdByType.SetItem(typeId, next);
        return next;
    }

    private sealed class CloseController : ICloseController
    {
        private readonly Action closeAction;

        public CloseController(Action action)
        {
            closeAction = action;
        }

        public void Close()
        {
            closeAction();
        }
    }
}
