using Lantevel.AI.Services.Base;

namespace Lantevel.AI.Extensions;

/// <summary>
/// Set-up helpers of <see cref="AIService"/>.
/// </summary>
public static class AIServiceExtensions
{
    /// <summary>
    /// Registers the methods of <paramref name="target"/> marked with
    /// <see cref="Attributes.AiFunctionAttribute"/> as tools of the service.
    /// </summary>
    public static TService WithFunctions<TService>(this TService service, object target) where TService : AIService
    {
        service.Functions.Add(target);
        return service;
    }
}
