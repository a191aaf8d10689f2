/*
 * Loading the module into a container maps IImGuiExperimentalApi to ImGuiExperimentalApi and adds
 * the interface to the references provider's imports.
 */
using LorraLia.Scripting.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorraLia.ImGuiSdk.Tests;

public class ModuleTests
{
    [Fact]
    public void LoadingTheModuleRegistersTheApiAndItsImport()
    {
        // Handed to LoadModule so the test can read which imports the module added.
        var references = new DefaultReferencesProvider();

        var container = TestHost.LoadModule(references);
        new ImGuiModule().RegisterTypes(container);

        var registration = Assert.Single(container.Registrations, x => x.RegisteredType == typeof(IImGuiExperimentalApi));
        Assert.Equal(typeof(ImGuiExperimentalApi), registration.MappedToType);
        Assert.Equal([typeof(IImGuiExperimentalApi)], references.Imports);
    }
}
