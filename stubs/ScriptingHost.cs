// Stand-in for the scripting host, the program that loads this module (not rebuilt): the host's
// types the module uses, and the host's own IDefaultReferencesProvider.
using Unity.Extension;

namespace LorraLia.Scripting.Api
{
    public interface IScriptingApi
    {
        string Name { get; }
    }
}

namespace LorraLia.Scripting.Services
{
    /// <summary>
    /// A Unity extension that the host adds to the container it resolves script APIs from.
    /// </summary>
    public abstract class ScriptContainerExtension : UnityContainerExtension
    {
    }

    public interface IDefaultReferencesProvider
    {
        void AddImport(Type type);
    }

    /// <summary>
    /// The host's provider: keeps the imports it is given so the host can list them.
    /// </summary>
    public sealed class DefaultReferencesProvider : IDefaultReferencesProvider
    {
        private readonly List<Type> imports = new();

        public IReadOnlyList<Type> Imports => imports;

        public void AddImport(Type type) => imports.Add(type);
    }
}
