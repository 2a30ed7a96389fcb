// Stand-in for ActiproSoftware's Avalonia controls: shared helpers for the code-built control
// templates, written from PELRELOR's calls, not the vendor's code.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace ActiproSoftware.UI.Avalonia;

/// <summary>Small helpers that keep the code-built templates short.</summary>
internal static class TemplateParts
{
    /// <summary>Makes <paramref name="property"/> of a template part follow a property of the templated control.</summary>
    public static T Follow<T>(this T part, AvaloniaProperty property, AvaloniaObject owner, AvaloniaProperty ownerProperty)
        where T : AvaloniaObject
    {
        part.Bind(property, owner.GetObservable(ownerProperty), BindingPriority.Template);
        return part;
    }

    /// <summary>Makes <paramref name="property"/> follow a theme resource.</summary>
    public static T UseResource<T>(this T target, AvaloniaProperty property, string key) where T : AvaloniaObject
    {
        target.Bind(property, new DynamicResourceExtension(key));
        return target;
    }

    /// <summary>A named content presenter showing one content/template property pair of the owner.</summary>
    public static ContentPresenter Presenter(string name, AvaloniaObject owner, AvaloniaProperty content,
        AvaloniaProperty? template, INameScope scope)
    {
        var presenter = new ContentPresenter { Name = name }.Follow(ContentPresenter.ContentProperty, owner, content);
        if (template is not null)
            presenter.Follow(ContentPresenter.ContentTemplateProperty, owner, template);
        scope.Register(name, presenter);
        return presenter;
    }
}
