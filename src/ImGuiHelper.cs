/*
 * Renders arbitrary objects in ImGui by reflection and provides small widgets built on the same
 * calls. DisplayPropertyTree asks GetToImGuiMethods for public properties whose runtime values
 * implement ICanBeDisplayedInImGui, then opens a tree node per property and calls that value's
 * ToImGui; a thread-static depth counter stops nesting at 32 levels. DisplayPropertyGrid draws a
 * two-column name/value table, with GetPropertiesForDisplay choosing a plain object's properties
 * and RenderToImGui drawing each cell. End, Pop and TreePop calls run only when the matching
 * opening call succeeded, as ImGui requires.
 */
#nullable enable
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Numerics;
using System.Reflection;
using ImGuiNET;
using PoeShared.IO;
using PoeShared.Modularity;
using PoeShared.Scaffolding;

namespace LorraLia.ImGuiSdk;

public static partial class ImGuiHelper
{
    /// <summary>
    /// One counter per thread, because ToImGui implementations may call back into
    /// DisplayPropertyTree and the nesting is tracked on the calling thread.
    /// </summary>
    [ThreadStatic]
    private static int currentDepth;
    private static readonly int MaxDepth = 32;
    /// <summary>
    /// Lazily yields each property's current value with the ToImGui method found on the value's
    /// runtime type, not the declared property type. Properties hidden by Browsable(false) or
    /// EditorBrowsable(Never) are skipped, as are those whose getter throws, null values and values
    /// not implementing ICanBeDisplayedInImGui. With obj left null, instance getters throw and
    /// every instance property is skipped.
    /// </summary>
    internal static IEnumerable<RemoteObjectPropertyDetail> GetToImGuiMethods(Type classType, object? obj = null, BindingFlags propertyFlags = BindingFlags.Instance | BindingFlags.Public)
    {
        var methodFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        var properties = classType.GetProperties(propertyFlags).ToList();
        foreach (var prop in properties)
        {
            if (HasBrowsableFalse(prop) || HasEditorBrowsableNever(prop))
            {
                continue;
            }
            
            object? value;
            try
            {
                value = prop.GetValue(obj);
            }
            catch (Exception)
            {
                continue;
            }

            if (value == null) continue;

            Type propType = value.GetType();

            if (!typeof(ICanBeDisplayedInImGui).IsAssignableFrom(propType))
            {
                continue;
            }
            
            // Public and non-public instance methods are searched, so a private or internal
            // ToImGui is found too.
            var method = propType.GetMethod("ToImGui", methodFlags);
            if (method == null) continue;

            yield return new RemoteObjectPropertyDetail
            {
                Name = prop.Name,
                Value = value,
                ToImGui = method
            };
        }
    }
    
    /// <summary>
    /// Shows "No errors", or a collapsible list with one red line per error giving its timestamp,
    /// exception type name and message.
    /// </summary>
    public static void DisplayErrors(IHasErrorProvider errorProvider)
    {
        if (!errorProvider.ErrorProvider.HasErrors)
        {
            ImGui.TextUnformatted("No errors");
            return;
        }

        if (ImGui.CollapsingHeader("Errors"))
        {
            ImGui.PushTextWrapPos();

            foreach (var err in errorProvider.ErrorProvider.Errors.Items)
            {
                // Errors raised through reflection arrive wrapped in TargetInvocationException;
                // the inner exception is shown so the line names the real failure.
                var ex = err.Error is TargetInvocationException tie
                    ? (tie.InnerException ?? err.Error)
                    : err.Error;

                ImGui.PushStyleColor(ImGuiCol.Text, new Vector4(1f, 0.3f, 0.3f, 1f));
                ImGui.TextUnformatted($"[Error @ {err.Timestamp}] {ex.GetType().Name}: {ex.Message}");
                ImGui.PopStyleColor();
            }

            ImGui.PopTextWrapPos();
        }
    }
    
    /// <summary>
    /// A node left collapsed skips the ToImGui call entirely, and the method returns at once when
    /// this thread is already 32 levels deep.
    /// </summary>
    public static void DisplayPropertyTree(object obj)
    {
        if (currentDepth >= MaxDepth)
        {
            return;
        }
        try
        {
            // Incremented inside the try so the finally decrement always balances it, even when
            // enumeration or ImGui throws.
            currentDepth++;
            var properties = GetToImGuiMethods(obj.GetType(), obj, BindingFlags.Instance | BindingFlags.Public);
            foreach (var prop in properties)
            {
                if (!ImGui.TreeNode(prop.Name))
                {
                    continue;
                }
                try
                {
                    // Invoked with no arguments, so ToImGui must take no parameters; otherwise the
                    // call throws and the error is shown under the node.
                    prop.ToImGui.Invoke(prop.Value, null);
                }
                catch (Exception ex)
                {
                    var realError = ex is TargetInvocationException tie 
                        ? (tie.InnerException ?? ex) 
                        : ex;

                    ImGui.PushStyleColor(ImGuiCol.Text, new Vector4(1f, 0.3f, 0.3f, 1f));
                    ImGui.TextUnformatted($"[Error] {realError.GetType().Name}: {realError.Message}");
                    ImGui.PopStyleColor();
                    if (ImGui.TreeNode("Stack Trace"))
                    {
                        ImGui.PushTextWrapPos();
                        ImGui.TextUnformatted(realError.StackTrace ?? "<no stack trace>");
                        ImGui.PopTextWrapPos();
                        ImGui.TreePop();
                    }
                }

                // Runs only for nodes whose TreeNode returned true; the catch above keeps a
                // failing ToImGui from skipping this pop.
                ImGui.TreePop();
            }
        }
        finally
        {
            currentDepth--;
        }
    }
    
    /// <summary>
    /// Packs components with red in the lowest byte and alpha in the highest, so Color(255, 0, 0,
    /// 255) is 0xFF0000FF. Components are not masked, so each must stay within 0–255 or it spills
    /// into the next byte.
    /// </summary>
    public static UInt32 Color(UInt32 r, UInt32 g, UInt32 b, UInt32 a)
    {
        return (a << 24) | (b << 16) | (g << 8) | r;
    }

    public static void IntPtrToImGui(string name, nint address)
    {
        // Uppercase hexadecimal with no prefix or padding, e.g. 0x1A2B becomes "1A2B"; it is both
        // the button label and the copied text.
        var displayAddress = address.ToInt64().ToString("X");
        ImGui.Text(name);
        ImGui.SameLine();
        // Color(0, 0, 0, 0) is 0, a fully transparent button background that makes the clickable
        // address look like plain text.
        ImGui.PushStyleColor(ImGuiCol.Button, ImGuiHelper.Color(0, 0, 0, 0));
        if (ImGui.SmallButton(displayAddress))
        {
            ImGui.SetClipboardText(displayAddress);
        }
        ImGui.PopStyleColor();
    }
    
    /// <summary>
    /// A null table draws nothing; otherwise each entry becomes one row with key and value drawn by
    /// RenderToImGui.
    /// </summary>
    public static void DisplayPropertyGrid<TKey, TValue>(IReadOnlyDictionary<TKey, TValue> propertyTable)
    {
        if (propertyTable == null)
        {
            return;
        }

        // BeginTable returns false when the table is not drawn, and EndTable must then not be
        // called.
        if (!ImGui.BeginTable("propertyTable", 2, ImGuiTableFlags.Borders | ImGuiTableFlags.RowBg))
        {
            return;
        }

        foreach (var entry in propertyTable)
        {
            ImGui.TableNextRow();
            ImGui.TableNextColumn();
            RenderToImGui(entry.Key);
            ImGui.TableNextColumn();
            RenderToImGui(entry.Value);
        }

        ImGui.EndTable();
    }
    
    /// <summary>
    /// Rows come from GetPropertiesForDisplay; a getter that throws drops only that row instead of
    /// ending the table early.
    /// </summary>
    public static void DisplayPropertyGrid(object obj)
    {
        if (obj == null)
        {
            return;
        }
        
        var properties = GetPropertiesForDisplay(obj.GetType());
        if (!ImGui.BeginTable("propertyTable", 2, ImGuiTableFlags.Borders | ImGuiTableFlags.RowBg))
        {
            return;
        }

        foreach (var prop in properties)
        {
            if (HasBrowsableFalse(prop) || HasEditorBrowsableNever(prop)) 
            {
                continue;
            }

            object? value;
            try
            {
                value = prop.GetValue(obj);
            }
            catch
            {
                continue; // skip props that throw
            }

            ImGui.TableNextRow();
            ImGui.TableSetColumnIndex(0);
            ImGui.TextUnformatted(prop.Name);

            ImGui.TableSetColumnIndex(1);
            RenderToImGui(value);
        }

        ImGui.EndTable();
    }
    
    public static bool EnumCombo<TEnum>(string label, ref TEnum selected)
        where TEnum : Enum
    {
        // Get all enum values and names once.
        var enumValues = Enum.GetValues(typeof(TEnum)).Cast<TEnum>().ToArray();
        var enumNames =  Enum.GetNames(typeof(TEnum));

        // Array.IndexOf finds the first member equal to selected, so an alias sharing an earlier
        // name's value highlights the earlier name; a value matching no member, such as combined
        // flags, gets -1 and its ToString as preview.
        var currentIndex = Array.IndexOf(enumValues, selected);
        var preview = currentIndex >= 0 ? enumNames[currentIndex] : selected?.ToString() ?? string.Empty;

        if (ImGui.BeginCombo(label, preview))
        {
            for (var i = 0; i < enumValues.Length; i++)
            {
                var isSelected = (i == currentIndex);
                if (ImGui.Selectable(enumNames[i], isSelected))
                {
                    selected = enumValues[i];
                }

                if (isSelected)
                {
                    // Gives keyboard focus to the current item when the popup opens.
                    ImGui.SetItemDefaultFocus();
                }
            }

            ImGui.EndCombo();
            // True whenever the popup was open this frame, whether or not the selection changed;
            // callers must compare values to detect a change.
            return true;
        }

        return false;
    }
    
    /// <summary>
    /// Draws one value cell: a Matrix4x4 as a 4x4 table with its text as tooltip, null as
    /// "&lt;null&gt;", anything else as its text.
    /// </summary>
    private static void RenderToImGui(object? value)
    {
        switch (value)
        {
            case Matrix4x4 matrix:
                if (ImGui.BeginTable("matrix", 4))
                {
                    for (var row = 0; row < 4; row++)
                    {
                        ImGui.TableNextRow();
                        for (var col = 0; col < 4; col++)
                        {
                            ImGui.TableNextColumn();
                            // Rows and columns are zero-based, so row 1, column 2 reads M23.
                            ImGui.TextUnformatted($"{GetMatrixElement(matrix, row, col):F4}");
                        }
                    }
                    ImGui.EndTable();
                }
                if (ImGui.IsItemHovered())
                {
                    ImGui.SetTooltip(MatrixToString(matrix));
                }
                break;
            case null:
                ImGui.TextUnformatted("<null>");
                break;
            default:
                ImGui.TextUnformatted(value.ToString());
                break;
        }
    }

    /// <summary>
    /// Indices outside 0–3 return 0 instead of throwing.
    /// </summary>
    private static float GetMatrixElement(Matrix4x4 m, int row, int col) => (row, col) switch
    {
        (0, 0) => m.M11,
        (0, 1) => m.M12,
        (0, 2) => m.M13,
        (0, 3) => m.M14,
        (1, 0) => m.M21,
        (1, 1) => m.M22,
        (1, 2) => m.M23,
        (1, 3) => m.M24,
        (2, 0) => m.M31,
        (2, 1) => m.M32,
        (2, 2) => m.M33,
        (2, 3) => m.M34,
        (3, 0) => m.M41,
        (3, 1) => m.M42,
        (3, 2) => m.M43,
        (3, 3) => m.M44,
        _ => 0f
    };

    private static string MatrixToString(Matrix4x4 m)
    {
        // Format each row with 4 decimals, separated by spaces, and rows separated by newlines.
        return string.Join(Environment.NewLine, new[]
        {
            $"{m.M11:F4} {m.M12:F4} {m.M13:F4} {m.M14:F4}",
            $"{m.M21:F4} {m.M22:F4} {m.M23:F4} {m.M24:F4}",
            $"{m.M31:F4} {m.M32:F4} {m.M33:F4} {m.M34:F4}",
            $"{m.M41:F4} {m.M42:F4} {m.M43:F4} {m.M44:F4}"
        });
    }

    /// <summary>
    /// Strings are shown as they are, null as "&lt;null&gt;" and anything else through ToString;
    /// the transparent button copies that text on click.
    /// </summary>
    public static void DisplayTextAndCopyOnClick<T>(string propertyName, T propertyValue)
    {
        ImGui.Text(propertyName);
        ImGui.SameLine();
        ImGui.PushStyleColor(ImGuiCol.Button, ImGuiHelper.Color(0, 0, 0, 0));
        var propertyValueStr = propertyValue as string ?? (propertyValue == null ? "<null>" : propertyValue.ToString());
        if (ImGui.SmallButton(propertyValueStr))
        {
            ImGui.SetClipboardText(propertyValueStr);
        }
        ImGui.PopStyleColor();
    }

    /// <summary>
    /// Keeps readable, non-indexer, non-interface-typed, unhidden properties of a supported type;
    /// the query is lazy, so each enumeration reads the properties and attributes again.
    /// </summary>
    public static IEnumerable<PropertyInfo> GetPropertiesForDisplay(Type type)
    {
        return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead
                     && p.GetIndexParameters().Length == 0
                     && p.PropertyType.IsInterface == false
                     && HasBrowsableFalse(p) == false
                     && HasEditorBrowsableNever(p) == false
                     && IsSupportedPropertyType(p));
    }
    
    /// <summary>
    /// Since the final IsValueType test accepts any struct or enum, including Nullable&lt;T&gt; and
    /// Matrix4x4, the accepted set is in effect all value types plus string and OSPath.
    /// </summary>
    private static bool IsSupportedPropertyType(PropertyInfo p)
    {
        // e.g. if the property type is a primitive, string, or nullable-of-primitive, or OSPath, etc.
        return p.PropertyType.IsPrimitive
               || p.PropertyType == typeof(string)
               || p.PropertyType == typeof(OSPath)
               || IsNullablePrimitive(p.PropertyType)
               || p.PropertyType.IsValueType;
    }
    
    /// <summary>
    /// Only an explicit Browsable(false) hides a property; with no attribute the result is false.
    /// </summary>
    private static bool HasBrowsableFalse(PropertyInfo prop)
        => prop.GetCustomAttribute<BrowsableAttribute>() is { Browsable: false };

    /// <summary>
    /// Only EditorBrowsableState.Never hides a property; Advanced is still shown.
    /// </summary>
    private static bool HasEditorBrowsableNever(PropertyInfo prop)
        => prop.GetCustomAttribute<EditorBrowsableAttribute>() is { State: EditorBrowsableState.Never };
    
    /// <summary>
    /// True for int? or a nullable enum, false for decimal? or DateTime?, whose underlying types
    /// are not primitive.
    /// </summary>
    private static bool IsNullablePrimitive(Type type)
    {
        return type.IsGenericType
               && type.GetGenericTypeDefinition() == typeof(Nullable<>)
               && (type.GetGenericArguments()[0].IsPrimitive
                   || type.GetGenericArguments()[0].IsEnum);
    }
}
