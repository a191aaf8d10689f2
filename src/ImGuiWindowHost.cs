/*
 * Hosts one piece of ImGui content as a closable window. The constructors fix an Id built from the
 * type id and instance number, and create an ImGuiWindowCtx that is shared with the content. Draw
 * runs once per frame: it resets the context's per-frame requests, applies size limits and
 * first-appearance placement, calls Begin, renders the content and ends the window. A close from
 * the title bar, or from the content through the context, turns IsOpen off, after which Draw does
 * nothing.
 */
using System;
using System.Numerics;
using System.Reactive.Disposables;
using ImGuiNET;
using PoeShared.Scaffolding;

namespace LorraLia.ImGuiSdk;

public sealed class ImGuiWindowHost : DisposableReactiveObject
{
    private readonly ICanBeDisplayedInImGui content;
    private readonly ImGuiWindowFlags flags;
    private readonly ImGuiWindowCtx ctx;
    private readonly Vector2? defaultSize;
    private readonly Vector2? minSize;
    private readonly Vector2? maxSize;
    private readonly bool placeNearMouse;
    private readonly Vector2? defaultPos;
    
    private bool isOpen;
    /// <summary>
    /// Stays true until a frame in which Begin reports the window visible, so size and position
    /// hints keep being applied until the window has really appeared.
    /// </summary>
    private bool firstFrame = true;

    public ImGuiWindowHost(
        string typeId,
        int instanceId,
        string initialTitle,
        ICanBeDisplayedInImGui content,
        ImGuiWindowFlags flags = ImGuiWindowFlags.None)
    {
        TypeId = typeId ?? throw new ArgumentNullException(nameof(typeId));
        InstanceId = instanceId;
        // For example, typeId "log" and instanceId 3 give Id "log:3", which also becomes the
        // window's ImGui ID.
        Id = $"{TypeId}:{InstanceId}";
        this.content = content ?? throw new ArgumentNullException(nameof(content));
        this.flags = flags;

        this.ctx = new ImGuiWindowCtx(
            id: this.Id,
            title: initialTitle ?? throw new ArgumentNullException(nameof(initialTitle)));

        IsOpen = true;
        // A host built with this constructor alone is placed near the mouse; the longer overload
        // overwrites this setting.
        this.placeNearMouse = true;
    }
    
    public ImGuiWindowHost(
        string typeId,
        int instanceId,
        string initialTitle,
        ICanBeDisplayedInImGui content,
        ImGuiWindowFlags flags,
        Vector2? defaultSize,
        Vector2? minSize,
        Vector2? maxSize,
        bool placeNearMouse,
        Vector2? defaultPos)
        : this(typeId, instanceId, initialTitle, content, flags)
    {
        this.defaultSize = defaultSize;
        this.minSize = minSize;
        this.maxSize = maxSize;
        this.placeNearMouse = placeNearMouse;
        this.defaultPos = defaultPos;
        
        // Only this overload ties the content's lifetime to the host: disposing the host disposes
        // the content if it implements IDisposable.
        Disposable.Create(() =>
        {
            (content as IDisposable)?.Dispose();
        }).AddTo(Anchors);
    }

    public string Id { get; }
    public string TypeId { get; }
    public int InstanceId { get; }

    public bool IsOpen
    {
        get => isOpen;
        private set => RaiseAndSetIfChanged(ref isOpen, value);
    }

    public object Content => content;

    public void Draw()
    {
        if (!IsOpen)
            return;

        // Per-frame ephemerals
        ctx.FocusRequested = false;
        ctx.CloseRequested = false;

        // Size limits last for one Begin only, so they are applied on every frame.
        // A missing bound becomes 0 or float.MaxValue, so only the given side is constrained.
        if (this.minSize.HasValue || this.maxSize.HasValue)
        {
            var min = this.minSize ?? Vector2.Zero;
            var max = this.maxSize ?? new Vector2(float.MaxValue, float.MaxValue);
            ImGui.SetNextWindowSizeConstraints(min, max);
        }

        // ---------- apply layout hints until the first visible frame ----------
        if (this.firstFrame)
        {
            if (this.defaultSize.HasValue)
            {
                // ImGuiCond.Appearing applies the hint only when the window appears, so a later
                // resize or move by the user is kept.
                ImGui.SetNextWindowSize(this.defaultSize.Value, ImGuiCond.Appearing);
            }

            if (this.defaultPos.HasValue)
            {
                ImGui.SetNextWindowPos(this.defaultPos.Value, ImGuiCond.Appearing);
            }
            else if (this.placeNearMouse)
            {
                var mouse = ImGui.GetMousePos();
                var pad = new Vector2(16, 16);
                // The 16-pixel offset puts the window's top-left corner below and to the right of
                // the cursor; for example, a mouse at (500, 300) gives (516, 316).
                ImGui.SetNextWindowPos(mouse + pad, ImGuiCond.Appearing);
            }
        }

        //  -------- pre-frame: tell content about id/title if it wants --------
        if (content is IImGuiWindowContentPreBegin pre)
            pre.PreBegin(ctx);
        
        // Passed by ref so that Begin can set it to false when the title-bar close button is
        // pressed.
        bool open = IsOpen;
        // ImGui uses only the text after ### as the window ID, so changing ctx.Title relabels the
        // window without losing its position or size. For example, Title "Log" with Id "log:3"
        // gives "Log###log:3".
        string begin = $"{ctx.Title}###{ctx.Id}";
        var visible = ImGui.Begin(begin, ref open, flags);
        // ImGui requires End after every Begin, whether or not the window is visible. The finally
        // block also keeps that pairing if the content throws.
        try
        {
            if (visible)
            {
                if (content is IImGuiWindowContent sized)
                    sized.ToImGui(ctx);
                else
                    content.ToImGui();

                if (ctx.FocusRequested)
                    ImGui.SetWindowFocus(begin);

                if (firstFrame) firstFrame = false;
            }
        }
        finally
        {
            ImGui.End();
        }

        // IsOpen is read again here because the content may already have called RequestClose while
        // drawing.
        if (IsOpen && (!open || ctx.CloseRequested))
            RequestClose();
    }

    /// <summary>
    /// Only ever switches the window off. Nothing in this class sets IsOpen back to true, so a
    /// closed host stays closed.
    /// </summary>
    public void RequestClose()
    {
        Console.WriteLine($"Request close: {new { Id, Content, IsOpen }}");
        this.IsOpen = false;
    }
}
