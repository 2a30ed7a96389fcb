using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Avalonia.Views;
using PELRELOR.Contracts.Remote;
using PELRELOR.Contracts.UI;

namespace PELRELOR.Avalonia.Services;

/// <summary>
/// Asks the user, in a prompt owned by the SSH workspace's window, whether a host key seen for
/// the first time may be trusted: it shows the endpoint, the key algorithm and the SHA-256
/// fingerprint. Only "Yes" trusts the key; "No", Escape, closing the prompt or cancellation refuse it.
/// </summary>
public sealed class AvaloniaSshHostKeyApproval : ISshHostKeyApproval
{
    private readonly IUiDispatcher _dispatcher;
    private readonly Func<Window?> _owner;
    private readonly AvaloniaDialogService _dialogs;
    private readonly HashSet<Window> _pending = [];

    /// <param name="owner">The window that owns the prompt when it opens.</param>
    public AvaloniaSshHostKeyApproval(IUiDispatcher dispatcher, Func<Window?> owner, AvaloniaDialogService dialogs)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
    }

    /// <inheritdoc />
    public async Task<bool> ApproveFirstUseAsync(SshHostKeyPin candidate, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        if (!_dispatcher.CheckAccess())
            throw new InvalidOperationException("Host key prompts belong to the UI dispatcher.");
        cancellationToken.ThrowIfCancellationRequested();
        var owner = _owner() ?? throw new InvalidOperationException(Strings.Main_DialogOwnerNotConnected);
        var prompt = Prompt(candidate);
        _pending.Add(prompt);
        try
        {
            return await _dialogs.ShowOwnedPromptAsync<bool>(prompt, owner, cancellationToken);
        }
        finally
        {
            _pending.Remove(prompt);
        }
    }

    /// <summary>Closes a prompt still open, which refuses its key; the workspace calls this before it closes.</summary>
    public Task ClosePendingPromptAsync() =>
        Task.WhenAll(_pending.ToArray().Select(_dialogs.CloseOwnedPromptAsync));

    private OwnedPromptWindow Prompt(SshHostKeyPin candidate)
    {
        var endpoint = candidate.Endpoint;
        var window = new OwnedPromptWindow
        {
            Name = "SshHostKeyPrompt",
            Title = PELRELOR.ViewModel.Properties.Resource.Conn_SshWorkspaceTitle,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        WorkspaceDesign.UseResource(window, TemplatedControl.BackgroundProperty, "PelrelorCanvasBrush");
        WorkspaceDesign.UseResource(window, TemplatedControl.ForegroundProperty, "PelrelorTextBrush");
        var panel = new StackPanel { Margin = new Thickness(16), Spacing = 10, MaxWidth = 520 };
        panel.Children.Add(new TextBlock
        {
            Name = "SshHostKeyQuestion",
            TextWrapping = TextWrapping.Wrap,
            Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Desk_SshHostKeyTrustQuestion,
                endpoint.UserName, endpoint.Host, endpoint.Port, candidate.Algorithm)
        });
        // Selectable, so the fingerprint can be copied and compared with the server's.
        panel.Children.Add(new SelectableTextBlock
        {
            Name = "SshHostKeyFingerprint",
            Text = candidate.Sha256Fingerprint,
            FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace"),
            TextWrapping = TextWrapping.Wrap
        });
        // "No" is the default, so Enter alone never trusts a key.
        var yes = new Button { Name = "SshHostKeyTrust", Content = AvaloniaDialogService.AccessKeyLabel(AvaloniaDialogService.AppText("Yes"), 'Y'), MinWidth = 75 };
        var no = new Button { Name = "SshHostKeyRefuse", Content = AvaloniaDialogService.AccessKeyLabel(AvaloniaDialogService.AppText("No"), 'N'), MinWidth = 75, IsCancel = true };
        AvaloniaDialogService.MarkDefaultButton(no);
        yes.Click += (_, _) => _dialogs.CloseOwnedPrompt(window, true);
        no.Click += (_, _) => _dialogs.CloseOwnedPrompt(window, false);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var button in AvaloniaDialogService.ButtonOrder([yes, no], static button => button.IsDefault, DesktopPlatform.IsMacOS))
            buttons.Children.Add(button);
        panel.Children.Add(buttons);
        window.Content = panel;
        return window;
    }
}
