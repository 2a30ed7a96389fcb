/*
 * Lets the user choose a left and a right local file, either through a native picker or by
 * dropping a file on either card, and exposes the pair as Selection once Open is pressed. Only one
 * picker operation runs at a time. ChooseAsync stores its pending task in _selectionTask, and
 * every entry point (card clicks, drag handlers, Submit) checks that task together with _stopping
 * and _requestedClose. UpdateAdmission derives the enabled state of all three buttons from this
 * shared state. RequestClose cancels the shared token and raises CloseRequested once, while
 * DisposeAsync waits for any pending pick and close request, then reports every collected error
 * together.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using PELRELOR.Avalonia.Services;
using PELRELOR.Avalonia.Properties;
using PELRELOR.ViewModel.Properties;
using System.Globalization;
using System.IO;

namespace PELRELOR.Avalonia.Views;

public sealed class NativeFileDiffSelectorView : UserControl, IWorkspaceDialog, IAsyncDisposable
{
    private readonly INativeBinaryDiffFilePicker _picker;
    private readonly Button _leftCard,_rightCard,_open;
    private readonly FileCard _left,_right;
    /// <summary>
    /// Cancelled by both RequestClose and DisposeAsync, and its token is passed to the picker so an
    /// open native dialog is abandoned. It is disposed only after pending work has drained in
    /// CompleteDisposalAsync.
    /// </summary>
    private readonly CancellationTokenSource _closing=new();
    /// <summary>
    /// _selectionTask is the current pick or an already completed task, and _closeRequestTask is
    /// the last RequestClose. _disposal stays null until the first DisposeAsync, which makes it the
    /// guard against repeated disposal.
    /// </summary>
    private Task _selectionTask=Task.CompletedTask,_closeRequestTask=Task.CompletedTask,_disposal;
    /// <summary>
    /// Collects exceptions swallowed on the close and disposal paths, plus later selection errors.
    /// They surface together as an AggregateException from DisposeAsync.
    /// </summary>
    private readonly List<Exception> _cleanupErrors=[];
    /// <summary>
    /// _stopping is set by disposal and _requestedClose by RequestClose. Once either is true, no
    /// new pick, drop or submit is accepted.
    /// </summary>
    private bool _stopping,_requestedClose;
    public string LeftPath { get; private set; }=string.Empty;
    public string RightPath { get; private set; }=string.Empty;
    public BinaryDiffFileSelection Selection { get; private set; }
    /// <summary>
    /// Holds the first selection error. Later, different errors go to _cleanupErrors instead.
    /// </summary>
    internal Exception Failure { get; private set; }
    public event EventHandler CloseRequested;
    /// <summary>
    /// Lets Submit set Selection at most once.
    /// </summary>
    private bool _submitted;

    public NativeFileDiffSelectorView(INativeBinaryDiffFilePicker picker=null)
    {
        // Falls back to a NativeBinaryDiffFilePicker when no picker is passed in.
        _picker=picker??new NativeBinaryDiffFilePicker();
        Name="NativeFileDiffSelector";
        UseLayoutRounding=false;
        WorkspaceDesign.UseResource(this,FontFamilyProperty,"PelrelorUiFont");
        WorkspaceDesign.UseResource(this,ForegroundProperty,"PelrelorTextBrush");

        // The cards fill the remaining height, and the Open button sits in an auto-sized row below
        // them.
        var root=new Grid{
            Name="FileDiffSelectorLayout",
            Margin=new(24),
            RowDefinitions=RowDefinitions.Parse("*,Auto"),
            UseLayoutRounding=false
        };
        // The two cards split the leftover width equally, and the versus badge in the middle
        // column sizes to its content.
        var cards=new Grid{
            Name="FileDiffCards",
            ColumnDefinitions=ColumnDefinitions.Parse("*,Auto,*"),
            UseLayoutRounding=false
        };
        var cardTheme=CardTheme();
        _left=CreateCard("Left");
        _right=CreateCard("Right");
        // The cards' inner margins of 8 plus the badge's own margin of 8 leave a 16-unit gap on
        // each side of the badge.
        _leftCard=CardButton("LeftFileDropArea",_left.Body,cardTheme,new(0,0,8,0),
            BinaryDiffFileSide.Left);
        _rightCard=CardButton("RightFileDropArea",_right.Body,cardTheme,new(8,0,0,0),
            BinaryDiffFileSide.Right);
        // A 44 by 44 border with a corner radius of 22 draws a circle.
        var versus=new Border{
            Name="FileDiffVersus",
            Width=44,Height=44,CornerRadius=new(22),
            Margin=new(8,0),VerticalAlignment=VerticalAlignment.Center,
            BorderThickness=new(1),
            BorderBrush=new SolidColorBrush(Colors.White,.15),
            Background=new SolidColorBrush(Colors.White,.08),
            UseLayoutRounding=false,
            Child=Label(Strings.Sender_DiffVersus,13,FontWeight.Bold,.5)
        };
        Grid.SetColumn(versus,1);
        Grid.SetColumn(_rightCard,2);
        cards.Children.Add(_leftCard);cards.Children.Add(versus);cards.Children.Add(_rightCard);

        // Starts disabled. UpdateAdmission enables it only when both paths are set and no pick is
        // in flight.
        _open=new(){
            Name="FileDiffOpen",
            Content=Resource.Open,
            Theme=OpenTheme(),
            HorizontalAlignment=HorizontalAlignment.Center,
            Margin=new(0,20,0,0),IsEnabled=false,UseLayoutRounding=false
        };
        _open.Click+=(_,_)=>Submit();
        Grid.SetRow(_open,1);
        root.Children.Add(cards);root.Children.Add(_open);
        Content=root;
    }

    /// <summary>
    /// Does no loading. It throws if the caller's token is cancelled, a close has cancelled
    /// _closing, or disposal has begun, and otherwise completes synchronously.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken=default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _closing.Token.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_stopping,this);
        return Task.CompletedTask;
    }

    internal Task ChooseAsync(BinaryDiffFileSide side)
    {
        // Does nothing while closing, while disposing, or while another pick is running. The
        // picker also needs a visible owning Window, so a view that is not hosted in one is
        // ignored.
        if(_stopping||_requestedClose||!_selectionTask.IsCompleted)return Task.CompletedTask;
        if(TopLevel.GetTopLevel(this) is not Window owner||!owner.IsVisible)return Task.CompletedTask;
        var completion=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The pending task is published before UpdateAdmission runs, so that call sees a pick in
        // flight and disables both cards and Open.
        _selectionTask=completion.Task;
        // If disabling the controls throws, the error goes to FailSelection, which may close the
        // view. The task is still completed so _selectionTask never stays pending.
        try{UpdateAdmission();}catch(Exception error){try{FailSelection(error);}
            finally{completion.TrySetResult();}return completion.Task;}
        // Rechecked after UpdateAdmission. If a close began meanwhile, the picker is not opened
        // and the pending task completes at once.
        if(_stopping||_requestedClose){completion.TrySetResult();return completion.Task;}
        // The returned task is ignored because CompleteSelectionAsync catches its own errors and
        // completes the completion source in its finally block.
        _=CompleteSelectionAsync(owner,side,completion);
        return completion.Task;
    }

    private async Task CompleteSelectionAsync(
        Window owner,BinaryDiffFileSide side,TaskCompletionSource completion)
    {
        // Cancellation caused by _closing is swallowed as a normal outcome. Any other exception,
        // including cancellation from another source, goes to FailSelection.
        try
        {
            var picked=await _picker.PickAsync(owner,side,_closing.Token);
            // The result is applied only if the view is still open, still hosted in the same
            // visible window it was opened from, and a non-empty path came back. A null or empty
            // result keeps the earlier path.
            if(!_stopping&&!_requestedClose&&!_closing.IsCancellationRequested
               &&ReferenceEquals(owner,TopLevel.GetTopLevel(this))&&owner.IsVisible
               &&!string.IsNullOrEmpty(picked))SetPath(side,picked);
        }
        catch(OperationCanceledException) when(_closing.IsCancellationRequested){}
        catch(Exception error){FailSelection(error);}
        finally
        {
            // _selectionTask is still incomplete at this point, so passing true tells
            // UpdateAdmission to treat the pick as finished and re-enable the cards. The step is
            // skipped after disposal, and the completion is set in the innermost finally so it
            // happens even if this step throws.
            try{if(!_stopping)UpdateAdmission(true);}
            catch(Exception error){FailSelection(error);}
            finally{completion.TrySetResult();}
        }
    }

    private void FailSelection(Exception error)
    {
        // If the same exception instance is reported twice, it is recorded only once.
        if(Failure==null)Failure=error;
        else if(!ReferenceEquals(Failure,error))_cleanupErrors.Add(error);
        // Unless a close or disposal has already started, the view asks to close so its host can
        // read Failure. An error raised by that close is collected rather than thrown.
        if(_stopping||_requestedClose)return;
        try{RequestClose();}
        catch(Exception closeError){_cleanupErrors.Add(closeError);}
    }

    /// <summary>
    /// Ignored once closing has begun. Choosing the same side again replaces the earlier path and
    /// card contents, and Open is then re-evaluated.
    /// </summary>
    private void SetPath(BinaryDiffFileSide side,string path)
    {
        if(_stopping||_requestedClose)return;
        if(side==BinaryDiffFileSide.Left){LeftPath=path;_left.Show(path);}
        else{RightPath=path;_right.Show(path);}
        UpdateAdmission();
    }

    private void Submit()
    {
        // Requires both paths, no pick in flight and no close yet.
        if(_submitted||_stopping||_requestedClose||!_selectionTask.IsCompleted
           ||string.IsNullOrEmpty(LeftPath)||string.IsNullOrEmpty(RightPath))return;
        _submitted=true;
        // Selection is set before RequestClose, so CloseRequested handlers already see the chosen
        // pair.
        Selection=new(LeftPath,RightPath);
        RequestClose();
    }

    /// <summary>
    /// Ignored once a close or disposal has started, so a Selection that was already submitted is
    /// kept. Otherwise Selection is cleared before the host hears CloseRequested.
    /// </summary>
    internal void CancelSelection(){
        if(_stopping||_requestedClose)return;
        Selection=null;
        RequestClose();
    }

    private void RequestClose()
    {
        // Runs at most once per view. The flag is set before any step that can raise, so a
        // re-entrant call from a CloseRequested handler returns immediately.
        if(_requestedClose)return;
        var completion=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _closeRequestTask=completion.Task;
        _requestedClose=true;
        // Each step is isolated, so a failing cancel or handler does not skip the others. Errors
        // go to _cleanupErrors, and _closeRequestTask completes in the finally block so
        // DisposeAsync can await it.
        try
        {
            try{_closing.Cancel();}catch(Exception error){_cleanupErrors.Add(error);}
            try{UpdateAdmission();}catch(Exception error){_cleanupErrors.Add(error);}
            try{CloseRequested?.Invoke(this,EventArgs.Empty);}
            catch(Exception error){_cleanupErrors.Add(error);}
        }
        finally{completion.TrySetResult();}
    }

    /// <summary>
    /// Available is a local function, so every use rereads the current state. For example, with
    /// only LeftPath set and no pick running, both cards are enabled and Open stays disabled.
    /// </summary>
    private void UpdateAdmission(bool selectionFinished=false){
        bool Available()=>!_stopping&&!_requestedClose
               &&(_selectionTask.IsCompleted||selectionFinished);
        _leftCard.IsEnabled=Available();_rightCard.IsEnabled=Available();
        _open.IsEnabled=Available()&&!string.IsNullOrEmpty(LeftPath)
               &&!string.IsNullOrEmpty(RightPath);
    }

    public ValueTask DisposeAsync()
    {
        // A repeated call returns the same task as the first call.
        if(_disposal!=null)return new(_disposal);
        var completion=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _disposal=completion.Task;
        // Stopping and cancellation happen synchronously, so the picker is abandoned and later
        // clicks are refused before the asynchronous part runs.
        _stopping=true;
        try{_closing.Cancel();}catch(Exception error){_cleanupErrors.Add(error);}
        try{UpdateAdmission();}catch(Exception error){_cleanupErrors.Add(error);}
        _=CompleteDisposalAsync(completion);
        return new(completion.Task);
    }

    /// <summary>
    /// Waits for the pending pick and close request before disposing the token source that they
    /// read. Failure is not part of the resulting AggregateException, because it is exposed
    /// separately.
    /// </summary>
    private async Task CompleteDisposalAsync(TaskCompletionSource completion)
    {
        try{await _selectionTask;}catch(Exception error){_cleanupErrors.Add(error);}
        try{await _closeRequestTask;}catch(Exception error){_cleanupErrors.Add(error);}
        try{_closing.Dispose();}catch(Exception error){_cleanupErrors.Add(error);}
        if(_cleanupErrors.Count==0)completion.TrySetResult();
        else completion.TrySetException(new AggregateException(
            Strings.Sender_FileSelectorCleanupFailed,_cleanupErrors));
    }

    private Button CardButton(string name,Control content,ControlTheme theme,
        Thickness margin,BinaryDiffFileSide side)
    {
        var card=new Button{
            Name=name,Content=content,Theme=theme,Margin=margin,
            UseLayoutRounding=false
        };
        AutomationProperties.SetName(card,side==BinaryDiffFileSide.Left
            ?Strings.Sender_DiffLeftFile:Strings.Sender_DiffRightFile);
        // The card opens the picker on click; the returned task is ignored.
        card.Click+=(_,_)=>ChooseAsync(side);
        DragDrop.SetAllowDrop(card,true);
        // Drag handlers use Direct and Bubble routing and skip already handled events.
        card.AddHandler(DragDrop.DragEnterEvent,(_,args)=>
        {
            SetDropEffect(args);
            // The drop effect is always set, but the highlight depends only on the view's state,
            // not on whether the dragged data is a local file.
            if(_stopping||_requestedClose||!_selectionTask.IsCompleted)return;
            card.SetCurrentValue(BorderBrushProperty,Brush("#0078D4"));
            card.SetCurrentValue(BorderThicknessProperty,new Thickness(2));
        },RoutingStrategies.Direct|RoutingStrategies.Bubble,false);
        card.AddHandler(DragDrop.DragOverEvent,
            (_,args)=>SetDropEffect(args),RoutingStrategies.Direct|RoutingStrategies.Bubble,false);
        card.AddHandler(DragDrop.DragLeaveEvent,(_,_)=>ResetDrag(card),
            RoutingStrategies.Direct|RoutingStrategies.Bubble,false);
        card.AddHandler(DragDrop.DropEvent,(_,args)=>
        {
            ResetDrag(card);
            // Only the first dropped item is used, and only when it is a file with a non-empty
            // local path. Any other data, or a drop during a pick or close, reports None.
            if(!_stopping&&!_requestedClose&&_selectionTask.IsCompleted
               &&args.DataTransfer.TryGetFiles()?.FirstOrDefault()
                   is IStorageFile file
               &&file.TryGetLocalPath() is{Length:>0} path)
            {
                try{SetPath(side,path);args.DragEffects=DragDropEffects.Copy;}
                catch(Exception error)
                {
                    // A failing SetPath routes its error to FailSelection and reports the drop as
                    // refused.
                    FailSelection(error);args.DragEffects=DragDropEffects.None;
                    args.Handled=true;return;
                }
            }
            else args.DragEffects=DragDropEffects.None;
            args.Handled=true;
        },RoutingStrategies.Direct|RoutingStrategies.Bubble,false);
        return card;
    }

    /// <summary>
    /// Shows Copy under exactly the conditions that Drop accepts, so the cursor matches the
    /// outcome.
    /// </summary>
    private void SetDropEffect(DragEventArgs args)
    {
        args.DragEffects=!_stopping&&!_requestedClose&&_selectionTask.IsCompleted
            &&args.DataTransfer.TryGetFiles()?.FirstOrDefault()
                is IStorageFile file
            &&file.TryGetLocalPath() is{Length:>0}
            ?DragDropEffects.Copy:DragDropEffects.None;
        args.Handled=true;
    }

    private static void ResetDrag(Button card)
    {card.ClearValue(BorderBrushProperty);card.ClearValue(BorderThicknessProperty);}

    /// <summary>
    /// Stacks an empty prompt and a hidden selected-file panel in one Grid cell, and FileCard.Show
    /// swaps them. Element names carry the side prefix; for example "Left" gives LeftFileEmpty and
    /// LeftFileName.
    /// </summary>
    private static FileCard CreateCard(string side)
    {
        var texts=FileLabels();
        var empty=new StackPanel{
            Name=side+"FileEmpty",VerticalAlignment=VerticalAlignment.Center,
            HorizontalAlignment=HorizontalAlignment.Center,UseLayoutRounding=false
        };
        var glyph=FileSymbol("\uE8B7","📂",36,.4);glyph.Name=side+"FileEmptyIcon";
        glyph.Margin=new(0,0,0,12);
        empty.Children.Add(glyph);
        empty.Children.Add(Label(texts.Drag,15,FontWeight.SemiBold,.7));
        var hint=Label(texts.Instruction,12,FontWeight.Normal,.45);
        hint.Margin=new(0,6,0,0);empty.Children.Add(hint);

        var selected=new StackPanel{
            Name=side+"FileSelected",IsVisible=false,
            VerticalAlignment=VerticalAlignment.Center,
            HorizontalAlignment=HorizontalAlignment.Center,
            UseLayoutRounding=false
        };
        var icon=FileSymbol("\uE7C3","📄",40,1);icon.Name=side+"FileSelectedIcon";
        icon.Foreground=Brush("#0078D4");icon.Margin=new(0,0,0,8);
        var name=Label(string.Empty,14,FontWeight.SemiBold,1);
        // Long file names are cut with an ellipsis at a width of 280.
        name.Name=side+"FileName";name.MaxWidth=280;
        name.TextTrimming=TextTrimming.CharacterEllipsis;
        var size=Label(string.Empty,12,FontWeight.Normal,.6);
        size.Name=side+"FileSize";size.Margin=new(0,4,0,0);
        selected.Children.Add(icon);selected.Children.Add(name);selected.Children.Add(size);
        var body=new Grid{UseLayoutRounding=false};body.Children.Add(empty);
        body.Children.Add(selected);
        return new(body,empty,selected,name,size);
    }

    private static (string Drag,string Instruction) FileLabels()
        =>(Strings.Sender_DragFileHere,Strings.Sender_OrClickToSelectFile);

    private static WpfTextBlock FileSymbol(
        string originalGlyph,string portableGlyph,double size,double opacity)
    {
        // Checks the installed system fonts on every call. When Segoe MDL2 Assets exists its glyph
        // is used; otherwise an emoji with a fallback font list is shown.
        bool hasSegoeMdl2=FontManager.Current.SystemFonts.Any(font
            =>string.Equals(font.Name,"Segoe MDL2 Assets",StringComparison.OrdinalIgnoreCase));
        var symbol=Label(
            hasSegoeMdl2?originalGlyph:portableGlyph,size,FontWeight.Normal,opacity);
        symbol.FontFamily=new(hasSegoeMdl2
            ?"Segoe MDL2 Assets":"Segoe UI Emoji, Apple Color Emoji, Noto Color Emoji, sans-serif");
        return symbol;
    }

    /// <summary>
    /// Returns empty for a missing file or an IO or access error, so the card then shows only the
    /// name.
    /// </summary>
    private static string FileSize(string path)
    {
        try{
            var file=new FileInfo(path);
            if(!file.Exists)return string.Empty;
            var size=file.Length;
            // Sizes below 1024 bytes use the localized byte format. Larger sizes show KB or MB
            // with one decimal in the current culture; for example, 1536 bytes gives 1.5 KB and
            // 3145728 gives 3.0 MB.
            return size<1024L?string.Format(CultureInfo.CurrentCulture,
                Strings.Ui_FileSizeBytes,size)
                :size<1048576L?$"{size/1024.0:F1} KB":$"{size/1048576.0:F1} MB";
        }catch(IOException){return string.Empty;}
        catch(UnauthorizedAccessException){return string.Empty;}
    }
    /// <summary>
    /// Every label is centered in both directions.
    /// </summary>
    private static WpfTextBlock Label(string text,double size,FontWeight weight,double opacity)
        =>new(){
            Text=text,FontSize=size,FontWeight=weight,Opacity=opacity,
            MatchWpfLineMetrics=true,UseLayoutRounding=false,
            HorizontalAlignment=HorizontalAlignment.Center,
            VerticalAlignment=VerticalAlignment.Center
        };
    private static SolidColorBrush Brush(string color)=>new(Color.Parse(color));

    /// <summary>
    /// A translucent white card whose border turns blue on pointer-over.
    /// </summary>
    private static ControlTheme CardTheme()
    {
        var theme=ButtonTheme(new(20),new(1),new(8));
        theme.Setters.Add(new Setter(BackgroundProperty,new SolidColorBrush(Colors.White,.06)));
        theme.Setters.Add(new Setter(BorderBrushProperty,new SolidColorBrush(Colors.White,.12)));
        theme.Children.Add(new Style(s=>s.Nesting().Class(":pointerover")){
            Setters={new Setter(BackgroundProperty,new SolidColorBrush(Colors.White,.09)),
                     new Setter(BorderBrushProperty,Brush("#0078D4"))}});
        return theme;
    }

    private static ControlTheme OpenTheme()
    {
        // The default border thickness is zero, so this button has no outline. It gets a lighter
        // blue on hover, a darker blue when pressed and grey colors when disabled.
        var theme=ButtonTheme(new(32,10),default,new(6));
        theme.Setters.Add(new Setter(BackgroundProperty,Brush("#0078D4")));
        theme.Setters.Add(new Setter(ForegroundProperty,Brushes.White));
        theme.Setters.Add(new Setter(FontSizeProperty,14d));
        theme.Setters.Add(new Setter(FontWeightProperty,FontWeight.SemiBold));
        theme.Children.Add(new Style(s=>s.Nesting().Class(":pointerover")){
            Setters={new Setter(BackgroundProperty,Brush("#1A86D8"))}});
        theme.Children.Add(new Style(s=>s.Nesting().Class(":pressed")){
            Setters={new Setter(BackgroundProperty,Brush("#006ABE"))}});
        theme.Children.Add(new Style(s=>s.Nesting().Class(":disabled")){
            Setters={new Setter(BackgroundProperty,Brush("#555555")),
                     new Setter(ForegroundProperty,Brush("#888888"))}});
        return theme;
    }

    /// <summary>
    /// Replaces the Button template with a Border around a ContentPresenter, with both bound to the
    /// button's own properties. Theme setters and local values, such as the drag highlight,
    /// therefore reach the visible chrome.
    /// </summary>
    private static ControlTheme ButtonTheme(
        Thickness padding,Thickness border,CornerRadius corners)
    {
        var theme=new ControlTheme(typeof(Button));
        theme.Setters.Add(new Setter(MinWidthProperty,0d));
        theme.Setters.Add(new Setter(MinHeightProperty,0d));
        theme.Setters.Add(new Setter(PaddingProperty,padding));
        theme.Setters.Add(new Setter(BorderThicknessProperty,border));
        theme.Setters.Add(new Setter(CornerRadiusProperty,corners));
        theme.Setters.Add(new Setter(CursorProperty,new Cursor(StandardCursorType.Hand)));
        theme.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty,
            HorizontalAlignment.Stretch));
        theme.Setters.Add(new Setter(ContentControl.VerticalContentAlignmentProperty,
            VerticalAlignment.Stretch));
        theme.Setters.Add(new Setter(TemplateProperty,
            new FuncControlTemplate<Button>((_,scope)=>
            {
                var presenter=new ContentPresenter{
                    Name="PART_ContentPresenter",UseLayoutRounding=false
                };
                // Registered in the template's name scope under its part name.
                scope.Register(presenter.Name,presenter);
                presenter.Bind(ContentPresenter.ContentProperty,
                    new TemplateBinding(ContentControl.ContentProperty));
                presenter.Bind(ContentPresenter.ContentTemplateProperty,
                    new TemplateBinding(ContentControl.ContentTemplateProperty));
                presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty,
                    new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
                presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty,
                    new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
                var chrome=new Border{
                    Name="FileDiffButtonChrome",Child=presenter,
                    UseLayoutRounding=false
                };
                chrome.Bind(Border.BackgroundProperty,
                    new TemplateBinding(TemplatedControl.BackgroundProperty));
                chrome.Bind(Border.BorderBrushProperty,
                    new TemplateBinding(TemplatedControl.BorderBrushProperty));
                chrome.Bind(Border.BorderThicknessProperty,
                    new TemplateBinding(TemplatedControl.BorderThicknessProperty));
                chrome.Bind(Border.CornerRadiusProperty,
                    new TemplateBinding(TemplatedControl.CornerRadiusProperty));
                chrome.Bind(Decorator.PaddingProperty,
                    new TemplateBinding(TemplatedControl.PaddingProperty));
                return chrome;
            })));
        return theme;
    }

    /// <summary>
    /// Holds the parts of one card that Show updates.
    /// </summary>
    private sealed record FileCard(
        Grid Body,
        StackPanel Empty,
        StackPanel Selected,
        TextBlock Name,
        TextBlock Size)
    {
        /// <summary>
        /// Shows the name and size and swaps the panels. Nothing switches back to the empty panel,
        /// so a card keeps showing its last chosen file.
        /// </summary>
        public void Show(string path)
        {
            Name.Text=Path.GetFileName(path);Size.Text=FileSize(path);
            Empty.IsVisible=false;Selected.IsVisible=true;
        }
    }
}
