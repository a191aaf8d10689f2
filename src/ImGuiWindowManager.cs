/*
 * Exposes the window manager as static calls, each forwarding unchanged to the single
 * ImGuiWindowManagerImpl.Instance. Windows are opened either from individual parameters or from an
 * ImGuiNewWindowArgs bundle, closed one at a time or by type id, and drawn through RenderWindows,
 * ToImGui and RenderViewMenu.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using ImGuiNET;

namespace LorraLia.ImGuiSdk;

public static class ImGuiWindowManager
{
    /// <summary>
    /// Each use of this member produces a compiler warning.
    /// </summary>
    [Obsolete("Use static methods of ImGuiWindowManager instead")]
    internal static ICanBeDisplayedInImGui Instance => ImGuiWindowManagerImpl.Instance;

    // --------------- Static API ---------------

    public static IReadOnlyList<ImGuiWindowHost> Windows => ImGuiWindowManagerImpl.Instance.Windows;

    /// <summary>
    /// Every argument, including a null typeId, is passed on unchanged to
    /// ImGuiWindowManagerImpl.Instance.OpenNew.
    /// </summary>
    public static ImGuiWindowHost OpenNew<TContent>(
        Func<TContent> factory,
        string titleBase,
        string typeId = null,
        ImGuiWindowFlags flags = ImGuiWindowFlags.None,
        Vector2? defaultSize = null,
        Vector2? minSize = null,
        Vector2? maxSize = null,
        bool placeNearMouse = true,
        Vector2? defaultPos = null)
        where TContent: ICanBeDisplayedInImGui
    {
        return ImGuiWindowManagerImpl.Instance.OpenNew<TContent>(factory, titleBase, typeId, flags, defaultSize, minSize, maxSize, placeNearMouse, defaultPos);
    }
    
    public static ImGuiWindowHost OpenNew(ImGuiNewWindowArgs args) => ImGuiWindowManagerImpl.Instance.OpenNew(args);

    public static void Close(ImGuiWindowHost window)
    {
        ImGuiWindowManagerImpl.Instance.Close(window);
    }

    /// <summary>
    /// A null typeId is forwarded as is.
    /// </summary>
    public static void CloseAll(string typeId = null)
    {
        ImGuiWindowManagerImpl.Instance.CloseAll(typeId);
    }

    internal static void RenderWindows()
    {
        ImGuiWindowManagerImpl.Instance.RenderWindows();
    }
    
    public static void ToImGui()
    {
        ImGuiWindowManagerImpl.Instance.ToImGui();
    }

    internal static void RenderViewMenu(string menuLabel = "View")
    {
        ImGuiWindowManagerImpl.Instance.RenderViewMenu(menuLabel);
    }
}
