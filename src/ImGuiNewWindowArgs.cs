/*
 * Bundles the options accepted by ImGuiWindowManager.OpenNew into one init-only value. Nullable
 * members leave an option unset.
 */
using System;
using System.Numerics;
using ImGuiNET;

namespace LorraLia.ImGuiSdk;

public readonly struct ImGuiNewWindowArgs
{
    public Func<ICanBeDisplayedInImGui> Factory { get; init; }
    public string TypeId { get; init; }
    public string TitleBase { get; init; }
    public ImGuiWindowFlags Flags { get; init; }

    public Vector2? DefaultSize { get; init; }
    public Vector2? MinSize { get; init; }
    public Vector2? MaxSize { get; init; }
    public bool? PlaceNearMouse { get; init; }
    public Vector2? DefaultPos { get; init; }
}
