using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using PELRELOR.Avalonia.Views;

namespace PELRELOR.Tests.Views;

/// <summary>
/// Find and replace in the C# script editor, through the editor's own search panel.
/// </summary>
public sealed class ScriptSearchTests
{
    [AvaloniaFact]
    public void EachReplaceTakesTheNextMatchEvenWhenItFollowsTheLastDirectly()
    {
        var editor = new CSharpScriptEditor { Text = "aaXa" };
        var window = new Window { Content = editor, Width = 600, Height = 300 };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var search = editor.ScriptSearch;
        search.SearchPattern = "a";
        search.ReplacementText = "";

        // Deleting a match leaves the caret right before the next one, which is deleted next.
        Assert.True(search.ReplaceCurrent());
        Assert.True(search.ReplaceCurrent());

        Assert.Equal("Xa", editor.Text);
        window.Close();
    }
}
