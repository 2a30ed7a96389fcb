// Stand-in for ActiproSoftware's Avalonia controls: the theme resource key markup extension,
// written from PELRELOR's XAML, not the vendor's code.
using ActiproSoftware.UI.Avalonia.Themes;
using Avalonia.Markup.Xaml;

namespace ActiproSoftware.UI.Avalonia.Markup.Xaml;

/// <summary>
/// Gives the resource key of a theme resource, for use inside a resource reference such as
/// <c>{DynamicResource {actipro:ThemeResourceKey DefaultForegroundBrush}}</c>.
/// </summary>
public sealed class ThemeResourceKey(ThemeResourceKind kind) : MarkupExtension
{
    /// <summary>The theme resource named.</summary>
    public ThemeResourceKind Kind { get; } = kind;

    /// <inheritdoc/>
    public override object ProvideValue(IServiceProvider serviceProvider) => Kind.ToResourceKey();
}
