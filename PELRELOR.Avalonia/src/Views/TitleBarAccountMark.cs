using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Avalonia.ViewModels;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// The signed-in account's name on the right of the title bar. A click opens a card with the
/// e-mail, the credit balance (refreshed while the card is open), the usage history and sign-out.
/// It shows while the account is signed in (<see cref="IsWanted"/>) and the title bar has room
/// for it (<see cref="HasRoom"/>).
/// </summary>
public sealed class TitleBarAccountMark : Button, IDisposable
{
    private readonly TitleBarAccountVM _model;
    private readonly Flyout _card;
    private bool _hasRoom = true;
    private bool _disposed;

    protected override Type StyleKeyOverride => typeof(Button);

    /// <summary>Raised when <see cref="IsWanted"/> changes, so the title bar lays itself out again.</summary>
    public event EventHandler? WantedChanged;

    /// <summary>True while an account is signed in and the mark has not been disposed.</summary>
    public bool IsWanted => !_disposed && _model.IsVisible;

    /// <summary>Set by the title bar: false hides a wanted mark that does not fit.</summary>
    public bool HasRoom
    {
        get => _hasRoom;
        set
        {
            _hasRoom = value;
            UpdateVisibility();
        }
    }

    /// <param name="model">The account readout.</param>
    /// <param name="openHistory">Opens the credit usage history; null leaves that entry out.</param>
    /// <param name="workspaceMenu">The main menu, closed when the card opens so only one is open.</param>
    public TitleBarAccountMark(TitleBarAccountVM model, Action? openHistory, Menu workspaceMenu)
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));
        DataContext = model;
        Name = "TitleBarAccountMark";
        Padding = new Thickness(8, 2);
        Margin = new Thickness(4, 0);
        VerticalAlignment = VerticalAlignment.Center;
        Background = Brushes.Transparent;
        BorderThickness = default;
        Content = new TextBlock
        {
            Name = "TitleBarAccountName",
            MaxWidth = 180,
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!TextBlock.TextProperty] = new Binding(nameof(TitleBarAccountVM.DisplayName))
        };
        AutomationProperties.SetName(this, Strings.Main_MenuPelrelorAccount);

        var card = new StackPanel { Name = "TitleBarAccountCard", Spacing = 6, MinWidth = 220 };
        card.Children.Add(new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            [!TextBlock.TextProperty] = new Binding(nameof(TitleBarAccountVM.DisplayName))
        });
        card.Children.Add(new TextBlock
        {
            Opacity = 0.7,
            [!TextBlock.TextProperty] = new Binding(nameof(TitleBarAccountVM.EmailAddress)),
            [!IsVisibleProperty] = new Binding(nameof(TitleBarAccountVM.EmailAddress)) { Converter = StringConverters.IsNotNullOrEmpty }
        });
        var credits = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        credits.Children.Add(new TextBlock { Text = Strings.Acct_CashCredits, Opacity = 0.7 });
        credits.Children.Add(new TextBlock
        {
            Name = "TitleBarAccountCredits",
            FontWeight = FontWeight.SemiBold,
            [!TextBlock.TextProperty] = new Binding(nameof(TitleBarAccountVM.CashText))
        });
        card.Children.Add(credits);
        if (openHistory is not null)
            card.Children.Add(CardButton(Strings.Main_MenuCreditUsageHistory, "TitleBarAccountHistory", openHistory));
        card.Children.Add(CardButton(Strings.Main_MenuSignOut, "TitleBarAccountSignOut", () =>
        {
            if (_model.Account.LogoutCommand.CanExecute(null)) _model.Account.LogoutCommand.Execute(null);
        }));

        _card = new Flyout { Content = card, Placement = PlacementMode.BottomEdgeAlignedRight };
        _card.Opened += (_, _) => _model.PopupOpened();
        _card.Closed += (_, _) => _model.PopupClosed();
        Flyout = _card;
        Click += (_, _) => workspaceMenu.Close();

        _model.PropertyChanged += ModelChanged;
        UpdateVisibility();
    }

    private Button CardButton(string caption, string name, Action action)
    {
        var button = new Button { Name = name, Content = caption, HorizontalAlignment = HorizontalAlignment.Stretch };
        button.Click += (_, _) =>
        {
            _card.Hide();
            action();
        };
        return button;
    }

    private void ModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(TitleBarAccountVM.IsVisible)) return;
        // A signed-out account closes the card it no longer backs.
        if (!IsWanted) _card.Hide();
        UpdateVisibility();
        WantedChanged?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateVisibility() => IsVisible = IsWanted && _hasRoom;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _model.PropertyChanged -= ModelChanged;
        _card.Hide();
        UpdateVisibility();
    }
}
