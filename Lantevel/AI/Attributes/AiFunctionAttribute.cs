namespace Lantevel.AI.Attributes;

/// <summary>
/// Marks a public instance method that a model may call as a tool. The method's name is the tool
/// name; it returns a string (or Task&lt;string&gt;) that is sent back to the model.
/// </summary>
[AttributeUsage(AttributeTargets.Method, Inherited = false)]
public sealed class AiFunctionAttribute(string description) : Attribute
{
    /// <summary>What the tool does, told to the model.</summary>
    public string Description { get; } = description;
}

/// <summary>
/// Describes one parameter of an <see cref="AiFunctionAttribute"/> method to the model.
/// </summary>
[AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
public sealed class AiParameterAttribute(string description, bool required = true) : Attribute
{
    /// <summary>What the parameter means, told to the model.</summary>
    public string Description { get; } = description;

    /// <summary>Whether the model must always pass the parameter.</summary>
    public bool Required { get; } = required;
}
