/*
 * Declares the binary file view's styled properties and helpers for its font options UI. The
 * editor font defaults to a list of monospace families, and the font size is limited to finite
 * values from 8 to 54. A font options flyout opens only while the view still holds the document
 * and font family combo box it was built for. Once open, it moves focus to the combo's editable
 * text. A presentation class sets up the combo's dropdown with per-theme brushes and a preview of
 * each family name in its own font.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using ActiproSoftware.Avalonia.Bars;
using PELRELOR.Common.IO;
using PELRELOR.ViewModel.DocumentViewModel;
using Microsoft.Extensions.Logging;

namespace PELRELOR.Avalonia.Views;

public sealed partial class BinaryFileView : UserControl
{
    public static readonly StyledProperty<long?> SelectedByteOffsetProperty = AvaloniaProperty.Register<BinaryFileView, long?>(
        nameof(SelectedByteOffset));

    public static readonly StyledProperty<long?> ByteSelectionOffsetProperty = AvaloniaProperty.Register<BinaryFileView, long?>(
        nameof(ByteSelectionOffset));

    /// <summary>
    /// The comma-separated list gives fallbacks, so the first family found on the platform is used.
    /// </summary>
    private static readonly FontFamily DefaultEditorFont = new("Consolas,Menlo,DejaVu Sans Mono,monospace");

    /// <summary>
    /// The validator rejects null, so readers of EditorFontFamily can rely on a non-null value.
    /// </summary>
    public static readonly StyledProperty<FontFamily> EditorFontFamilyProperty = AvaloniaProperty.Register<
        BinaryFileView,
        FontFamily>(
        nameof(EditorFontFamily),
        DefaultEditorFont,
        validate: static family => family is not null);

    /// <summary>
    /// Values outside 8–54, and NaN or infinity, fail validation and are not stored; for example,
    /// 60 or 4 is refused and 14 is kept.
    /// </summary>
    public static readonly StyledProperty<double> EditorFontSizeProperty = AvaloniaProperty.Register<
        BinaryFileView,
        double>(
        nameof(EditorFontSize),
        14d,
        validate: static value => double.IsFinite(value) && value is >= 8d and <= 54d);

    public static readonly StyledProperty<long?> SelectionStartProperty = AvaloniaProperty.Register<BinaryFileView, long?>(
        nameof(SelectionStart));

    public static readonly StyledProperty<long?> SelectionEndProperty = AvaloniaProperty.Register<BinaryFileView, long?>(
        nameof(SelectionEnd));

    /// <summary>
    /// Defaults to a shared empty array, so readers see an empty list rather than null until
    /// matches are assigned.
    /// </summary>
    internal static readonly StyledProperty<IReadOnlyList<BinarySearchMatch>> SearchHighlightMatchesProperty =
        AvaloniaProperty.Register<BinaryFileView, IReadOnlyList<BinarySearchMatch>>(
            nameof(SearchHighlightMatches),
            Array.Empty<BinarySearchMatch>());

    private static readonly StyledProperty<bool> BulkSearchBusyProperty = AvaloniaProperty.Register<
        BinaryFileView,
        bool>(nameof(BulkSearchBusy));

    private static readonly StyledProperty<long> BulkSearchScopeLengthProperty = AvaloniaProperty.Register<
        BinaryFileView,
        long>(nameof(BulkSearchScopeLength));

    /// <summary>
    /// Headings are bold, carry a fixed name for styling and have no margin; other rows are
    /// indented 20 on the left and 5 on the right so they sit under their heading.
    /// </summary>
    internal static TextBlock FontText(string text, bool heading = false)
    {
        var textBlock = new WpfTextBlock
        {
            Text = text,
            FontSize = 12,
            MatchWpfLineMetrics = true,
            Name = heading ? "BinaryFontPopupHeading" : null,
            UseLayoutRounding = false,
            FontWeight = heading ? FontWeight.Bold : FontWeight.Normal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = heading ? default : new(20, 0, 5, 0)
        };
        WorkspaceDesign.UseResource(textBlock, TextBlock.FontFamilyProperty, "PelrelorUiFont");
        WorkspaceDesign.UseResource(textBlock, TextBlock.ForegroundProperty, "PelrelorSecondaryTextBrush");
        return textBlock;
    }

    private sealed record DetachedSelectionOrigin(
        PagedBinaryFileVM Document,
        IReadOnlyList<BinaryPageRow> Rows,
        BinaryPageRow SelectedRow,
        bool HasSelection);

    /// <summary>
    /// Keeps the view, document and combo box it was created for, so a stale flyout can detect that
    /// the view has since moved on.
    /// </summary>
    private sealed class FontOptionsFlyout(
        BinaryFileView owner,
        PagedBinaryFileVM document,
        ComboBox family) : Flyout
    {
        protected override bool ShowAtCore(Control placementTarget, bool showAtPointer = false)
        {
            // Refuses to open and reports false if the view was detached, retargeted or switched
            // to another document or combo box.
            if (!CanShow())
            {
                return false;
            }

            var shown = showAtPointer
                ? base.ShowAtCore(placementTarget, true)
                : base.ShowAtCore(placementTarget);
            // Returns the open result without moving focus when opening failed or the combo cannot
            // take focus.
            if (!shown || !CanFocus())
            {
                return shown;
            }

            // Forces a layout pass so the combo's template, including its text box, exists before
            // the search below; the state is then checked again.
            TopLevel.GetTopLevel(family)?.UpdateLayout();
            if (CanFocus())
            {
                // Selecting the whole editable text lets typing replace the current family name in
                // one go.
                var input = family.GetVisualDescendants().OfType<TextBox>()
                    .FirstOrDefault(input => input.Name == "PART_EditableTextBox");
                if (input?.IsAttachedToVisualTree() is true
                    && input.Focus(NavigationMethod.Unspecified))
                {
                    input.SelectAll();
                }
            }

            return shown;

            // The placement target must lie inside this same view, not merely be attached
            // somewhere in the visual tree.
            bool CanShow()
            {
                return owner.IsAttachedToVisualTree()
                    && placementTarget.IsAttachedToVisualTree()
                    && placementTarget.FindAncestorOfType<BinaryFileView>() == owner
                    && owner._document == document
                    && owner._fontFamilyInput == family;
            }

            // Focus is moved only while the flyout is open, the combo is editable and its own
            // dropdown is closed, so it does not fight an open list.
            bool CanFocus()
            {
                return IsOpen
                    && CanShow()
                    && family is { IsEditable: true, IsDropDownOpen: false }
                    && family.IsAttachedToVisualTree();
            }
        }
    }
    private sealed partial class FontFamilyDropdownPresentation
    {
        private readonly ComboBox _family;
        private Popup? _popup;
        private ScrollViewer? _scroll;
        private Border? _chrome;
        private double _greatestRowWidth;
        private bool _updatingWidth;

        public FontFamilyDropdownPresentation(ComboBox family)
        {
            _family = family;
            // Caps the dropdown at 320 units, so a long font list scrolls instead of growing.
            family.MaxDropDownHeight = 320;
            // Each theme variant gets its own foreground and selection brushes under the same two
            // keys, so the item theme can use one key for both themes.
            family.Resources.ThemeDictionaries[ThemeVariant.Dark] = Palette("#E5E5E5", "#007FD1");
            family.Resources.ThemeDictionaries[ThemeVariant.Light] = Palette("#1C1C1C", "#C2E7FA");
            // Each item previews its name in that font; null or empty names fall back to
            // FontFamily.Default.
            family.ItemTemplate = new FuncDataTemplate<string>((name, _) => new TextBlock
            {
                Name = "BinaryFontFamilyPreview",
                Text = name,
                FontFamily = string.IsNullOrEmpty(name) ? FontFamily.Default : new(name),
                FontSize = 15,
                FontWeight = FontWeight.Normal,
                TextWrapping = TextWrapping.NoWrap,
                UseLayoutRounding = false
            });
            family.ItemContainerTheme = ItemTheme();
            family.DropDownOpened += (_, _) => Opened();
        }

        /// <summary>
        /// Color.Parse throws on a malformed string; the fixed hex values here are parsed as opaque
        /// colours.
        /// </summary>
        private static ResourceDictionary Palette(string foreground, string selection)
        {
            return new ResourceDictionary
            {
                ["BinaryFontFamilyForeground"] = new SolidColorBrush(Color.Parse(foreground)),
                ["BinaryFontFamilySelection"] = new SolidColorBrush(Color.Parse(selection))
            };
        }
    }
}
