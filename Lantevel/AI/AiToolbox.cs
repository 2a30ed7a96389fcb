using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lantevel.AI.Attributes;

namespace Lantevel.AI;

/// <summary>
/// The tools a service offers to the model: the methods marked with
/// <see cref="AiFunctionAttribute"/> on the objects added, called by reflection.
/// </summary>
public sealed class AiToolbox
{
    private readonly List<AiTool> _tools = [];

    /// <summary>Number of tools.</summary>
    public int Count => _tools.Count;

    internal IReadOnlyList<AiTool> Tools => _tools;

    /// <summary>
    /// Adds every public instance method of <paramref name="target"/> marked with
    /// <see cref="AiFunctionAttribute"/>; a tool of the same name is replaced.
    /// </summary>
    public void Add(object target)
    {
        ArgumentNullException.ThrowIfNull(target);
        foreach (var method in target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
        {
            if (method.GetCustomAttribute<AiFunctionAttribute>() is { } attribute)
            {
                _tools.RemoveAll(tool => tool.Name == method.Name);
                _tools.Add(new AiTool(target, method, attribute.Description));
            }
        }
    }

    internal void CopyFrom(AiToolbox other)
    {
        _tools.Clear();
        _tools.AddRange(other._tools);
    }

    internal AiTool? Find(string name) => _tools.Find(tool => tool.Name == name);
}

/// <summary>
/// One tool: a marked method on its object.
/// </summary>
internal sealed class AiTool(object target, MethodInfo method, string description)
{
    public string Name => method.Name;

    public string Description => description;

    /// <summary>
    /// JSON schema of the arguments object, built from the method's parameters.
    /// </summary>
    public JsonObject ParametersSchema()
    {
        var properties = new JsonObject();
        var required = new JsonArray();
        foreach (var parameter in method.GetParameters())
        {
            var info = parameter.GetCustomAttribute<AiParameterAttribute>();
            var property = Schema(parameter.ParameterType);
            if (info is not null)
            {
                property["description"] = info.Description;
            }
            properties[parameter.Name!] = property;
            if (info?.Required ?? !parameter.HasDefaultValue)
            {
                required.Add(parameter.Name);
            }
        }
        return new JsonObject { ["type"] = "object", ["properties"] = properties, ["required"] = required };
    }

    /// <summary>
    /// Calls the method with the arguments of <paramref name="argumentsJson"/> and returns its
    /// result as text (strings as they are, other values as JSON). Missing arguments take their
    /// default values.
    /// </summary>
    public async Task<string> InvokeAsync(string argumentsJson)
    {
        using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson);
        var arguments = document.RootElement;
        var parameters = method.GetParameters();
        var values = new object?[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
        {
            var parameter = parameters[i];
            values[i] = arguments.ValueKind == JsonValueKind.Object && arguments.TryGetProperty(parameter.Name!, out var value) && value.ValueKind != JsonValueKind.Null
                ? Convert(value, parameter.ParameterType)
                : parameter.HasDefaultValue ? parameter.DefaultValue
                : parameter.ParameterType.IsValueType ? Activator.CreateInstance(parameter.ParameterType) : null;
        }

        object? result;
        try
        {
            result = method.Invoke(target, values);
            if (result is Task task)
            {
                await task.ConfigureAwait(false);
                result = method.ReturnType.IsGenericType ? method.ReturnType.GetProperty(nameof(Task<object>.Result))!.GetValue(task) : null;
            }
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(ex.InnerException);
            throw;
        }

        return result switch
        {
            null => string.Empty,
            string text => text,
            _ => JsonSerializer.Serialize(result),
        };
    }

    private static object? Convert(JsonElement value, Type type)
    {
        // Models sometimes send a number or object where text is expected; the raw JSON is passed then.
        if (type == typeof(string))
        {
            return value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
        }
        return value.Deserialize(type);
    }

    private static JsonObject Schema(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type != typeof(string) && type.IsArray)
        {
            return new JsonObject { ["type"] = "array", ["items"] = Schema(type.GetElementType()!) };
        }

        string name = Type.GetTypeCode(type) switch
        {
            TypeCode.Boolean => "boolean",
            TypeCode.Byte or TypeCode.SByte or TypeCode.Int16 or TypeCode.UInt16 or TypeCode.Int32
                or TypeCode.UInt32 or TypeCode.Int64 or TypeCode.UInt64 => type.IsEnum ? "string" : "integer",
            TypeCode.Single or TypeCode.Double or TypeCode.Decimal => "number",
            TypeCode.Object => "object",
            _ => "string",
        };
        return new JsonObject { ["type"] = name };
    }
}
