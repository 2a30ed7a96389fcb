/*
 * Holds the state of a paged binary-file editor control, including selection, bookmarks, which
 * panes are shown, font inputs, hex/ASCII editing and search/replace, and ties its work to the
 * control's lifetime. A data context change rebuilds the view. Attaching to the visual tree
 * subscribes to the document and refreshes the bulk search display, and detaching unsubscribes.
 * Document handlers are therefore paired with the control being shown.
 */
using System.Collections.Generic;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using PELRELOR.ViewModel.DocumentViewModel;

namespace PELRELOR.Avalonia.Views;

public sealed partial class BinaryFileView : UserControl
{
    public long? SelectedByteOffset
    {
        get => GetValue(SelectedByteOffsetProperty);
        // The setter is private, so callers can read the selected offset but only this control
        // changes it.
        private set => SetValue(SelectedByteOffsetProperty, value);
    }

    public long? ByteSelectionOffset
    {
        get => GetValue(ByteSelectionOffsetProperty);
        // Like the selected offset, this is read-only from outside the control.
        private set => SetValue(ByteSelectionOffsetProperty, value);
    }

    public FontFamily EditorFontFamily
    {
        get => GetValue(EditorFontFamilyProperty);
        set => SetValue(EditorFontFamilyProperty, value);
    }

    public double EditorFontSize
    {
        get => GetValue(EditorFontSizeProperty);
        set => SetValue(EditorFontSizeProperty, value);
    }

    private PagedBinaryFileVM? _document;
    private ListBox? _rows;
    private BinaryDataPane? _dataPane;
    private BinaryRowMetrics _rowMetrics;
    /// <summary>
    /// A sorted set keeps bookmark offsets in ascending order, and adding an offset that is already
    /// present has no effect.
    /// </summary>
    private readonly SortedSet<long> _bookmarks = [];
    private bool _showHex = true;
    private bool _showAscii = true;
    private bool _showOffsets = true;
    private ComboBox? _fontFamilyInput;
    private NumericUpDown? _fontSizeInput;
    private bool _updatingFontInputs;
    private bool _subscribed;
    private bool _positioning;
    private BinaryStatusBar? _statusBar;
    private bool _hasStatusSelection;
    private IReadOnlyList<BinaryPageRow>? _presentedRows;
    private IReadOnlyList<BinaryPageRow>? _initialCursorRows;
    private DetachedSelectionOrigin _detachedSelection;
    private long? _selectionAnchor;
    private bool _asciiEditing;
    private bool _insertMode;
    /// <summary>
    /// Being nullable, these fields can tell "nothing pending" apart from a pending value of zero.
    /// </summary>
    private int? _highNibble;
    private long? _nibbleOffset;
    private long? _insertionOffset;
    private Flyout? _searchFlyout;
    private Button? _searchButton;
    private TextBox? _searchText;
    private TextBox? _replaceText;
    private CheckBox? _searchAscii;
    private CheckBox? _insertModeToggle;
    private CancellationTokenSource? _searchCancellation;
    private long _editingGeneration;
    private bool _dragSelecting;
    private long _bulkSearchGeneration;
    private bool _suppressSearchResults;
    private bool _bulkApplyingReplacement;
    private CheckBox? _bulkSelectionOnly;
    private TextBlock? _bulkStatus;
    private TextBlock? _bulkPageSummary;
    private StackPanel? _bulkResultPanel;
    private Button? _bulkPreviousPage;
    private Button? _bulkNextPage;
    private BinarySearchOverview? _bulkOverview;

    public BinaryFileView()
    {
        // Each new data context rebuilds the view from scratch.
        DataContextChanged += (_, _) => Rebuild();
        AttachedToVisualTree += (_, _) =>
        {
            // Subscribing here and unsubscribing on detach keep handlers paired, so re-attaching
            // subscribes again without leaving handlers behind while the control is detached.
            SubscribeDocument();
            RefreshBulkSearchPresentation();
        };
        DetachedFromVisualTree += (_, _) => UnsubscribeDocument();
    }
}
