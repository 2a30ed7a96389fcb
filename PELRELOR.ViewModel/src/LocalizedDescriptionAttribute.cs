using System.ComponentModel;
using System.Reflection;

namespace PELRELOR.ViewModel;

/// <summary>
/// A description read from a resource class, e.g. <c>Resource.BaudRateDescription</c>, in the
/// current UI culture; falls back to the key when the resource has no such string.
/// </summary>
[AttributeUsage(AttributeTargets.All)]
public sealed class LocalizedDescriptionAttribute(string resourceKey, Type resourceType) : DescriptionAttribute(resourceKey)
{
    public override string Description =>
        resourceType.GetProperty(resourceKey, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
            ?.GetValue(null) as string ?? resourceKey;
}
