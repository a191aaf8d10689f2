/*
 * Adds the ImGui container extension to the container during type registration, unless it is
 * already there. After initialization, it adds the IImGuiExperimentalApi type to the default
 * imports supplied by the resolved references provider.
 */
using LorraLia.ImGuiSdk;
using LorraLia.Scripting.Services;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using Unity;

namespace LorraLia.ImGuiSdk;

public class ImGuiModule : DynamicModule
{
    protected override void RegisterTypesInternal(IUnityContainer container)
    {
        container.AddNewExtensionIfNotExists<ImGuiContainerExtensions>();
    }

    protected override void OnInitializedInternal(IUnityContainer container)
    {
        container.Resolve<IDefaultReferencesProvider>()
            .AddImport(typeof(IImGuiExperimentalApi));
    }
}
