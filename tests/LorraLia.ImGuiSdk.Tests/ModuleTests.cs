using LorraLia.Scripting.Services;
using Unity;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorraLia.ImGuiSdk.Tests;

public class ModuleTests
{
    [Fact]
    public void LoadingTheModuleRegistersTheApiAndItsImport()
    {
        var references = new DefaultReferencesProvider();
        var container = new UnityContainer();
        container.RegisterInstance<IDefaultReferencesProvider>(references);
        var module = new ImGuiModule();

        module.RegisterTypes(container);
        module.RegisterTypes(container);
        module.OnInitialized(container);

        var registration = Assert.Single(container.Registrations, x => x.RegisteredType == typeof(IImGuiExperimentalApi));
        Assert.Equal(typeof(ImGuiExperimentalApi), registration.MappedToType);
        Assert.Equal([typeof(IImGuiExperimentalApi)], references.Imports);
    }
}
