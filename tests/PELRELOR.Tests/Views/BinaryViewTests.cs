using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PELRELOR.Avalonia.Views;
using PELRELOR.Tests.App;
using PELRELOR.Tests.AppJobs;
using PELRELOR.ViewModel.DocumentViewModel;

namespace PELRELOR.Tests.Views;

/// <summary>
/// The hex editor and the binary diff as the workspace shows them: files opened
/// through the shell, the document view built for them, and the user's clicks and keys on the
/// headless UI thread. In the app-start collection, since the host sets process-wide state.
/// </summary>
[Collection(nameof(AppStartTests))]
public sealed class BinaryViewTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("pelrelor-views-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>Shows the workspace's view of a document in a window of its own.</summary>
    private static Window Show(object document)
    {
        var window = new Window { Content = new WorkspaceDocumentView { DataContext = document }, Width = 1400, Height = 800 };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>A left click at the control's centre, in the top level (window or popup) it sits in.</summary>
    private static void Click(Control control)
    {
        var top = TopLevel.GetTopLevel(control)!;
        var center = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), top)!.Value;
        top.MouseDown(center, MouseButton.Left);
        top.MouseUp(center, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    private static T Named<T>(Visual root, string name) where T : Control =>
        root.GetVisualDescendants().OfType<T>().First(control => control.Name == name);

    [AvaloniaFact]
    public async Task HexEditorTypedByteUndoRedoAndSaveAsLandInTheSavedFile()
    {
        var original = Enumerable.Range(0, 40).Select(i => (byte)i).ToArray();
        var path = Path.Combine(_root, "data.bin");
        await File.WriteAllBytesAsync(path, original, TestContext.Current.CancellationToken);
        await using var app = await ShellApp.StartAsync(_root);
        var document = await app.Shell.OpenBinaryFileAsync(path, TestContext.Current.CancellationToken);
        var window = Show(document);
        var file = (PagedBinaryFileVM)document.Source!;

        // The third hex cell of the first row is byte 2; two hex digits overwrite it.
        var row = Named<Grid>(window, "BinaryPageRow");
        Click(((StackPanel)row.Children[1]).Children.OfType<TextBlock>().ElementAt(2));
        window.KeyTextInput("AB");
        Dispatcher.UIThread.RunJobs();
        window.KeyPressQwerty(PhysicalKey.Z, RawInputModifiers.Control);
        Assert.Equal(2, file.ReadRange(2, 1)[0]);
        window.KeyPressQwerty(PhysicalKey.Y, RawInputModifiers.Control);
        Dispatcher.UIThread.RunJobs();
        // Save As hands the picked path to the document; the headless platform has no file picker.
        var target = Path.Combine(_root, "data-edited.bin");
        await file.SaveAsAsync(target);

        var expected = original.ToArray();
        expected[2] = 0xAB;
        Assert.Equal(expected, await File.ReadAllBytesAsync(target, TestContext.Current.CancellationToken));
        Assert.Equal(original, await File.ReadAllBytesAsync(path, TestContext.Current.CancellationToken));

        // "Show status bar" in the view options hides the status bar alone, not the document.
        var options = Named<Button>(window, "BinaryNavigationOptions");
        Click(options);
        Named<CheckBox>((Control)((Flyout)options.Flyout!).Content!, "BinaryShowFooter").IsChecked = false;
        Dispatcher.UIThread.RunJobs();
        Assert.True(window.GetVisualDescendants().OfType<BinaryFileView>().Single().IsVisible);
        Assert.False(Named<Border>(window, "BinaryStatusBar").IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task DiffViewFindsTheFirstDifference()
    {
        var left = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
        var right = left.ToArray();
        right[1500] ^= 0xFF;
        var leftPath = Path.Combine(_root, "old.bin");
        var rightPath = Path.Combine(_root, "new.bin");
        await File.WriteAllBytesAsync(leftPath, left, TestContext.Current.CancellationToken);
        await File.WriteAllBytesAsync(rightPath, right, TestContext.Current.CancellationToken);
        await using var app = await ShellApp.StartAsync(_root);
        var document = await app.Shell.OpenBinaryDiffAsync(leftPath, rightPath, TestContext.Current.CancellationToken);
        var window = Show(document);
        var view = window.GetVisualDescendants().OfType<BinaryDiffView>().Single();

        // "Find next difference" sits in the toolbar's options flyout.
        var options = Named<Button>(window, "BinaryDiffNavigationOptions");
        Click(options);
        var findNext = Named<Button>((Control)((Flyout)options.Flyout!).Content!, "BinaryDiffNextDifference");
        Click(findNext);
        var diff = (PagedBinaryDiffVM)document.Source!;
        await Session.Session.Until(() => diff.FoundDifferenceOffset == 1500, "first difference");
        Dispatcher.UIThread.RunJobs();

        Assert.Equal((1024L, 1500L), (diff.PageOffset, view.SelectedByteOffset));
        Assert.Equal("Difference found at 1500.", Named<TextBlock>((Control)((Flyout)options.Flyout!).Content!, "BinaryDiffSearchStatus").Text);

        // A clicked byte, not its row's first, is still the cursor after the view leaves the tree
        // and comes back, as on a tab switch.
        ((Flyout)options.Flyout!).Hide();
        Click(window.GetVisualDescendants().OfType<TextBlock>().Where(text => text.Name == "BinaryByteText").ElementAt(2));
        var clicked = view.SelectedByteOffset;
        Assert.NotEqual(diff.SelectedRow.Offset, clicked);
        var content = window.Content;
        window.Content = null;
        Dispatcher.UIThread.RunJobs();
        window.Content = content;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(clicked, window.GetVisualDescendants().OfType<BinaryDiffView>().Single().SelectedByteOffset);
        window.Close();
    }
}
