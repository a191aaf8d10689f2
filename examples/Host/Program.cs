using System.Numerics;
using ImGuiNET;
using LorraLia.ImGuiSdk;
using LorraLia.Scripting.Services;
using Unity;

// The host's part: its container, the module's registration, and the API it hands a script.
var references = new DefaultReferencesProvider();
var container = new UnityContainer();
container.RegisterInstance<IDefaultReferencesProvider>(references);
var module = new ImGuiModule();
module.RegisterTypes(container);
module.OnInitialized(container);
var api = container.Resolve<IImGuiExperimentalApi>();

// What a script does with it: one renderer that draws a window, and one floating window.
var frames = 0;
var displaySize = Vector2.Zero;
var lastFrameVertices = 0;
api.WhenRender.Subscribe(_ => Interlocked.Increment(ref frames));
api.AddRenderer(() =>
{
    displaySize = ImGui.GetIO().DisplaySize;
    // What the last ImGui.Render() put into that frame's draw data.
    lastFrameVertices = ImGui.GetIO().MetricsRenderVertices;
    ImGui.Begin("Host example");
    ImGui.TextUnformatted("Drawn by a script's renderer");
    ImGui.End();
});
ImGuiWindowManager.OpenNew(() => new HelloContent(), "Hello");

Thread.Sleep(TimeSpan.FromSeconds(2));

Console.WriteLine($"Imports: {string.Join(", ", references.Imports.Select(x => x.FullName))}");
Console.WriteLine($"Frames rendered: {frames}");
Console.WriteLine($"Display size: {displaySize.X}x{displaySize.Y}");
Console.WriteLine($"Windows: {string.Join(", ", ImGuiWindowManager.Windows.Select(x => ((HelloContent)x.Content).Title))}");
Console.WriteLine($"Vertices in the last frame's draw data: {lastFrameVertices}");
api.Dispose();

internal sealed class HelloContent : IImGuiWindowContent
{
    public string Title { get; private set; }

    public void ToImGui() => ImGui.TextUnformatted("Hello from a window");

    public void ToImGui(ImGuiWindowCtx window)
    {
        Title = window.Title;
        ToImGui();
    }
}
