/*
 * Creates a ControlTheme for FlyoutPresenter whose template nests the presenter's content inside
 * an optional decorating control, then a border bound to the presenter's padding, border, corner
 * and brush properties, then a WpfPopupShadowChrome as the root. The namePrefix names the border
 * and the chrome and also picks which WpfPopupShadowFrame the chrome gets. Only the prefixes
 * "SenderHelpPopup" and "BinaryFontPopup" are accepted, and the check runs each time the template
 * is built, not when Create runs.
 */
#nullable enable

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Styling;

namespace PELRELOR.Avalonia.Views;

internal static class WpfPopupPresenterTheme
{
    /// <summary>
    /// decorateContent receives the freshly built content presenter and returns the control placed
    /// inside the border. When the delegate is null or returns null, the presenter itself is used.
    /// </summary>
    public static ControlTheme Create(
        string namePrefix,
        Func<Control, Control>? decorateContent = null)
    {
        var selector = new ControlTheme(typeof(FlyoutPresenter));
        // Zero padding and corner radius with a 1-pixel border are the defaults, and the template
        // passes them on to the inner border. The outer margin of 8, 0, 8, 16 is applied to the
        // presenter itself, and clipping is off.
        selector.Setters.Add(new Setter(TemplatedControl.PaddingProperty, default(Thickness)));
        selector.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)));
        selector.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, default(CornerRadius)));
        selector.Setters.Add(new Setter(Layoutable.UseLayoutRoundingProperty, false));
        selector.Setters.Add(new Setter(Visual.ClipToBoundsProperty, false));
        selector.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(8, 0, 8, 16)));
        selector.Setters.Add(new Setter(TemplatedControl.TemplateProperty,
            new FuncControlTemplate<FlyoutPresenter>((owner, scope) =>
            {
                // Runs once per template application and sets the owning presenter's brushes from
                // resource keys; the border below takes them through template bindings.
                WorkspaceDesign.UseResource(owner, TemplatedControl.BackgroundProperty,
                    "PelrelorCanvasBrush");
                WorkspaceDesign.UseResource(owner, TemplatedControl.BorderBrushProperty,
                    "PelrelorGroupBorderBrush");

                var content = new ContentPresenter
                {
                    Name = "PART_ContentPresenter",
                    UseLayoutRounding = false
                };
                // Registered as PART_ContentPresenter so the presenter can find its content host
                // in the template.
                scope.Register(content.Name, content);
                content.Bind(ContentPresenter.ContentProperty,
                    new global::Avalonia.Data.TemplateBinding(ContentControl.ContentProperty));
                content.Bind(ContentPresenter.ContentTemplateProperty,
                    new global::Avalonia.Data.TemplateBinding(ContentControl.ContentTemplateProperty));

                var border = new Border
                {
                    Name = namePrefix + "OuterBorder",
                    Child = decorateContent?.Invoke(content) ?? content,
                    UseLayoutRounding = false
                };
                border.Bind(Border.PaddingProperty,
                    new global::Avalonia.Data.TemplateBinding(TemplatedControl.PaddingProperty));
                border.Bind(Border.BorderThicknessProperty,
                    new global::Avalonia.Data.TemplateBinding(TemplatedControl.BorderThicknessProperty));
                border.Bind(Border.CornerRadiusProperty,
                    new global::Avalonia.Data.TemplateBinding(TemplatedControl.CornerRadiusProperty));
                border.Bind(Border.BackgroundProperty,
                    new global::Avalonia.Data.TemplateBinding(TemplatedControl.BackgroundProperty));
                border.Bind(Border.BorderBrushProperty,
                    new global::Avalonia.Data.TemplateBinding(TemplatedControl.BorderBrushProperty));

                // An unrecognized prefix throws ArgumentOutOfRangeException. Create("Other")
                // returns normally, and the exception comes when a presenter first applies the
                // template.
                var shadowFrame = namePrefix switch
                {
                    "SenderHelpPopup" => WpfPopupShadowFrame.Help,
                    "BinaryFontPopup" => WpfPopupShadowFrame.Font,
                    _ => throw new ArgumentOutOfRangeException(
                        nameof(namePrefix),
                        "A measured popup shadow frame must be selected explicitly.")
                };

                // The chrome is the template root, named prefix + "Shadow", with clipping off; the
                // second constructor argument is passed as null.
                return new WpfPopupShadowChrome(shadowFrame, null)
                {
                    Name = namePrefix + "Shadow",
                    Child = border,
                    UseLayoutRounding = false,
                    ClipToBounds = false
                };
            })));
        // Each call returns a new, independent theme.
        return selector;
    }
}
