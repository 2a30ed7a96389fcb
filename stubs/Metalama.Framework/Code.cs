// Stand-in for Metalama.Framework (code model): the types and members PELRELOR's aspect classes
// use, written from PELRELOR's calls, not the vendor's code. Nothing creates these at run time.
namespace Metalama.Framework.Code;

/// <summary>
/// Accessibility of a declaration.
/// </summary>
public enum Accessibility
{
    Public
}

/// <summary>
/// How a declaration is written out as text.
/// </summary>
public sealed class CodeDisplayFormat
{
    private CodeDisplayFormat()
    {
    }

    /// <summary>Names qualified only as far as needed.</summary>
    public static CodeDisplayFormat MinimallyQualified { get; } = new();
}

/// <summary>
/// A named type.
/// </summary>
public interface INamedType
{
    /// <summary>The type's name.</summary>
    string Name { get; }
}

/// <summary>
/// A method.
/// </summary>
public interface IMethod
{
    /// <summary>The method's name.</summary>
    string Name { get; }

    /// <summary>The method as text in the given format.</summary>
    string ToDisplayString(CodeDisplayFormat? format = null);
}
