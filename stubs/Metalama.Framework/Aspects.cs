// Stand-in for Metalama.Framework (aspects): the types and members PELRELOR's aspect classes use,
// written from PELRELOR's calls, not the vendor's code. It does NO weaving: an aspect is just an
// attribute, its template methods are never called, and the template API below throws if reached.
using Metalama.Framework.Advising;
using Metalama.Framework.Code;

namespace Metalama.Framework.Aspects;

/// <summary>
/// Base of an aspect that would replace the body of the method it decorates by a template.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public abstract class OverrideMethodAspect : Attribute
{
    /// <summary>
    /// Whether the async template is also meant for methods returning any awaitable, not only Task.
    /// </summary>
    public bool UseAsyncTemplateForAnyAwaitable { get; init; }

    /// <summary>
    /// Template for the decorated method's body.
    /// </summary>
    [Template]
    public abstract dynamic? OverrideMethod();

    /// <summary>
    /// Template for the body of an async decorated method.
    /// </summary>
    [Template]
    public virtual Task<dynamic?> OverrideAsyncMethod() => throw NotWoven.Exception();
}

/// <summary>
/// Marks a member as template code.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class TemplateAttribute : Attribute
{
    /// <summary>Whether the template is async.</summary>
    public bool IsAsync { get; set; }

    /// <summary>Accessibility the template gives the member it produces.</summary>
    public Accessibility Accessibility { get; set; }
}

/// <summary>
/// Template API: the decorated method and the call of its original body.
/// </summary>
#pragma warning disable CS8981 // the name the aspect templates call
public static class meta
#pragma warning restore CS8981
{
    /// <summary>The declaration the template is applied to.</summary>
    public static IMetaTarget Target => throw NotWoven.Exception();

    /// <summary>Runs the original method body.</summary>
    public static dynamic? Proceed() => throw NotWoven.Exception();

    /// <summary>Runs the original async method body.</summary>
    public static Task<dynamic?> ProceedAsync() => throw NotWoven.Exception();
}

/// <summary>
/// The declaration a template is applied to.
/// </summary>
public interface IMetaTarget
{
    /// <summary>The type declaring the target.</summary>
    INamedType Type { get; }

    /// <summary>The target method.</summary>
    IMethod Method { get; }
}
