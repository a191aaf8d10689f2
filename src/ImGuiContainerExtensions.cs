/*
 * Registers ImGuiExperimentalApi as the Unity implementation of IImGuiExperimentalApi when this
 * extension is added to a script container.
 */
using LorraLia.ImGuiSdk;
using LorraLia.Scripting.Api;
using LorraLia.Scripting.Services;
using Unity;

namespace LorraLia.ImGuiSdk;

public sealed class ImGuiContainerExtensions : ScriptContainerExtension
{
    protected override void Initialize()
    {
        Container.RegisterType<IImGuiExperimentalApi, ImGuiExperimentalApi>();
    }
}
