/*
 * Holds a property's name, its value and a reflected ToImGui method.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace LorraLia.ImGuiSdk;

internal struct RemoteObjectPropertyDetail
{
    public string Name;

    public object Value;

    public MethodInfo ToImGui;
}
