/*
 * Builds in code an Avalonia dialog for an online account: a header with the credit balance, a
 * sign-in panel, and three tabs for buying credits, usage history and pending receipts. Every
 * control binds by path string to the AccountCommerceVM set as DataContext, and the view itself
 * only arranges controls. The store cards are built once from the products present at
 * construction, and each card's buttons pass its product as the command parameter. The checkout
 * view is created the first time IsCheckoutOpen is true and takes the store's place. Disposal runs
 * once: it detaches the view, then disposes the checkout view and the workspace, and reports
 * failures from both.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using PELRELOR.Avalonia.Services;
using PELRELOR.Avalonia.ViewModels;
using PELRELOR.ViewModel.Accounts;
using System;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace PELRELOR.Avalonia.Views;

public sealed class NativeAccountView : UserControl, IWorkspaceDialog, IAsyncDisposable
{
    /// <summary>
    /// Set at the start of teardown. The close handler, WorkspaceChanged and EnsureCheckoutView all
    /// check it, so no close event is raised and no checkout view is created once disposal has
    /// begun.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Holds the single teardown task, read and assigned under _disposeGate, so concurrent or
    /// repeated DisposeAsync calls all await the same work.
    /// </summary>
    private Task? _disposeTask;
    private readonly object _disposeGate = new();
    /// <summary>
    /// Injectable so another checkout view can be supplied; when none is given it falls back to
    /// constructing NativeCreditCheckoutView over the same workspace.
    /// </summary>
    private readonly Func<AccountCommerceVM, NativeCreditCheckoutView> _checkoutFactory;
    /// <summary>
    /// Assigned by StorePanel while the constructor runs, and null before that, which is why
    /// EnsureCheckoutView checks it.
    /// </summary>
    private ContentControl? _checkoutHost;
    /// <summary>
    /// Stays null until checkout first opens; once created it is kept and never replaced until
    /// disposal.
    /// </summary>
    private NativeCreditCheckoutView? _checkoutView;

    public AccountCommerceVM Workspace { get; }
    public event EventHandler? CloseRequested;

    public NativeAccountView(
        AccountCommerceVM workspace,
        NativeAccountTab initialTab = NativeAccountTab.Store,
        Func<AccountCommerceVM, NativeCreditCheckoutView>? checkoutViewFactory = null)
    {
        Workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        _checkoutFactory = checkoutViewFactory
            ?? (model => new NativeCreditCheckoutView(model));
        // All string bindings below resolve against this context. Paths built with nameof follow
        // renames, but literal paths such as Account.DisplayName, IsBusy and Status must be kept
        // in step with the view model by hand.
        DataContext = workspace;
        WorkspacePageTheme.SetIsEnabled(this, true);
        WorkspaceDesign.UseResource(this, TemplatedControl.ForegroundProperty, "PelrelorTextBrush");
        WorkspaceDesign.UseResource(this, TemplatedControl.FontFamilyProperty, "PelrelorUiFont");
        MinWidth = 720;
        MinHeight = 520;

        // Six rows from top to bottom: header, sign-in panel, separator, tabs, status and action
        // buttons; only the tabs row is star-sized, so it takes all the height left over.
        var root = new Grid
        {
            Margin = new global::Avalonia.Thickness(16),
            RowDefinitions = global::Avalonia.Controls.RowDefinitions.Parse("Auto,Auto,Auto,*,Auto,Auto"),
            RowSpacing = 10
        };

        var header = new Grid
        {
            ColumnDefinitions = global::Avalonia.Controls.ColumnDefinitions.Parse("*,Auto"),
            ColumnSpacing = 12
        };
        var titles = new StackPanel { Spacing = 4 };
        titles.Children.Add(new TextBlock
        {
            Text = Properties.Strings.Macro_AccountTitle,
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
        });
        titles.Children.Add(new TextBlock
        {
            Name = "CommerceAccountName",
            FontSize = 12,
            [!TextBlock.TextProperty] = new Binding("Account.DisplayName")
        });
        header.Children.Add(titles);

        var balance = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right };
        balance.Children.Add(new TextBlock
        {
            Name = "CommerceCreditBalance",
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
            [!TextBlock.TextProperty] = new Binding("Account.CreditBalanceText")
        });
        // The Button helper binds the command by path, so this button follows whatever
        // RefreshBalanceCommand the view model exposes.
        balance.Children.Add(Button(Properties.Strings.Macro_RefreshBalance,
            nameof(AccountCommerceVM.RefreshBalanceCommand), "CommerceRefreshBalance"));
        Grid.SetColumn(balance, 1);
        header.Children.Add(balance);
        root.Children.Add(header);

        // The sign-in panel hides itself once the account is authenticated, so the same layout
        // serves signed-in and signed-out states.
        var login = LoginPanel(workspace);
        Grid.SetRow(login, 1);
        root.Children.Add(login);

        var separator = new Separator();
        Grid.SetRow(separator, 2);
        root.Children.Add(separator);

        var tabs = new TabControl { Name = "CommerceTabs" };
        tabs.Items.Add(new TabItem
        {
            Header = Properties.Strings.Macro_TabRechargeCredits,
            Content = StorePanel(workspace)
        });
        tabs.Items.Add(new TabItem
        {
            Header = Properties.Strings.Macro_TabUsageHistory,
            Content = HistoryPanel()
        });
        tabs.Items.Add(new TabItem
        {
            Header = Properties.Strings.Macro_TabUnprocessedReceipts,
            Content = ReceiptsPanel()
        });
        // The enum's numeric value is used directly as the tab index, so its values must match the
        // order in which the tabs are added above: recharge, history, receipts.
        tabs.SelectedIndex = (int)initialTab;
        Grid.SetRow(tabs, 3);
        root.Children.Add(tabs);

        var status = new StackPanel { Spacing = 6 };
        var progress = new ProgressBar
        {
            Name = "CommerceProgress",
            IsIndeterminate = true,
            Height = 3
        };
        // The indeterminate bar is visible only while the view model reports IsBusy.
        progress[!IsVisibleProperty] = new Binding("IsBusy");
        status.Children.Add(progress);
        var statusText = new TextBlock
        {
            Name = "CommerceStatus",
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 3
        };
        // Status text wraps but is capped at three lines, so long messages cannot push the action
        // row out of the dialog.
        statusText[!TextBlock.TextProperty] = new Binding("Status");
        status.Children.Add(statusText);
        Grid.SetRow(status, 4);
        root.Children.Add(status);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        actions.Children.Add(Button(Properties.Strings.Macro_Reload,
            nameof(AccountCommerceVM.RefreshCommand), "CommerceRefresh"));
        // IsCancel lets the Escape key click this button, so it and a mouse click both go through
        // the handler below.
        var close = new Button
        {
            Content = PELRELOR.ViewModel.Properties.Resource.Close,
            Name = "CommerceClose",
            MinWidth = 80,
            IsCancel = true
        };
        close.Click += (_, _) =>
        {
            // After disposal CloseRequested is nulled and _disposed is set, so a late click raises
            // nothing.
            if (!_disposed) CloseRequested?.Invoke(this, EventArgs.Empty);
        };
        actions.Children.Add(close);
        Grid.SetRow(actions, 5);
        root.Children.Add(actions);
        Content = root;
        // Removed again in DisposeCoreAsync. Without the removal the workspace would keep this
        // view reachable through the handler.
        Workspace.PropertyChanged += WorkspaceChanged;

        // If checkout is already open when the view is built, no change notification will arrive,
        // so the view is created here. This works only because StorePanel has already assigned
        // _checkoutHost earlier in the constructor.
        if (Workspace.IsCheckoutOpen)
            EnsureCheckoutView();
    }

    private static Control LoginPanel(AccountCommerceVM workspace)
    {
        var panel = new StackPanel { Name = "CommerceLoginPanel", Spacing = 8 };
        // Bound to the negation of Account.IsAuthenticated, so the whole sign-in block disappears
        // once the user is signed in.
        panel[!IsVisibleProperty] = new Binding(
            $"{nameof(AccountCommerceVM.Account)}.{nameof(OnlineAccountVM.IsAuthenticated)}")
        {
            Converter = BoolConverters.Not
        };

        panel.Children.Add(new TextBlock
        {
            Text = Properties.Strings.Macro_AccountSignInPrompt,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        });
        var providers = new WrapPanel { Orientation = Orientation.Horizontal };
        var google = NativeLoginView.ProviderButton("Google",
            $"{nameof(AccountCommerceVM.Account)}.{nameof(OnlineAccountVM.GoogleLoginCommand)}",
            "CommerceLoginGoogle");
        google.Width = 230;
        google.Margin = new global::Avalonia.Thickness(0, 0, 8, 0);
        var facebook = NativeLoginView.ProviderButton("Facebook",
            $"{nameof(AccountCommerceVM.Account)}.{nameof(OnlineAccountVM.FacebookLoginCommand)}",
            "CommerceLoginFacebook");
        facebook.Width = 230;
        // The Google button's right margin provides the gap between the two, so this one needs
        // none.
        facebook.Margin = default;
        providers.Children.Add(google);
        providers.Children.Add(facebook);
        panel.Children.Add(providers);

        var status = new TextBlock
        {
            Name = "CommerceLoginStatus",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12
        };
        status[!TextBlock.TextProperty] = new Binding(
            $"{nameof(AccountCommerceVM.Account)}.{nameof(OnlineAccountVM.Status)}");
        panel.Children.Add(status);
        var progress = new ProgressBar
        {
            Name = "CommerceLoginProgress",
            Height = 3,
            IsIndeterminate = true
        };
        progress[!IsVisibleProperty] = new Binding($"{nameof(AccountCommerceVM.Account)}.{nameof(OnlineAccountVM.IsBusy)}");
        panel.Children.Add(progress);
        var cancel = Button(Properties.Strings.Macro_CancelSignIn,
            $"{nameof(AccountCommerceVM.Account)}.{nameof(OnlineAccountVM.CancelLoginCommand)}",
            "CommerceLoginCancel");
        // The cancel button appears only while the account reports that a sign-in can be
        // cancelled.
        cancel[!IsVisibleProperty] = new Binding(
            $"{nameof(AccountCommerceVM.Account)}.{nameof(OnlineAccountVM.CanCancelLogin)}");
        panel.Children.Add(cancel);
        // Unlike the other controls here, the hint gets the Account object directly rather than
        // through a binding path.
        panel.Children.Add(NativeLoginView.PersistenceHint("CommerceLoginPersistenceHint", workspace.Account));
        return panel;
    }

    /// <summary>
    /// This is an instance method, unlike the other panel builders, because it assigns
    /// _checkoutHost, which EnsureCheckoutView needs later.
    /// </summary>
    private Control StorePanel(AccountCommerceVM workspace)
    {
        var panel = new StackPanel { Spacing = 14, Margin = new global::Avalonia.Thickness(4, 12) };
        var capability = new TextBlock
        {
            Name = "CommerceCheckoutCapability",
            TextWrapping = TextWrapping.Wrap
        };
        capability[!TextBlock.TextProperty] = new Binding(nameof(AccountCommerceVM.CheckoutCapabilityText));
        panel.Children.Add(capability);

        panel.Children.Add(new TextBlock
        {
            Text = Properties.Strings.Acct_StoreTitle,
            FontSize = 36,
            FontWeight = FontWeight.Light,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new global::Avalonia.Thickness(0, 8, 0, 0)
        });
        panel.Children.Add(new TextBlock
        {
            Text = Properties.Strings.Acct_StoreSubtitle,
            FontSize = 13,
            FontStyle = FontStyle.Italic,
            Opacity = 0.7,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new global::Avalonia.Thickness(0, 0, 0, 12)
        });

        var cards = new WrapPanel
        {
            Name = "CommerceProducts",
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Cards are made once from the products present now; each card stacks a coin, a tier
        // caption, the credit amount, a buy button and an external-browser button.
        foreach (var product in workspace.Products)
        {
            var content = new StackPanel { Spacing = 8 };
            content.Children.Add(CreditCoin(product.Credits));
            content.Children.Add(new TextBlock
            {
                Text = TierCaption(product.Tier),
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                Opacity = 0.8,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new global::Avalonia.Thickness(0, 8, 0, 0)
            });
            // The amount is formatted with the current culture and no decimals, e.g. 5000 becomes
            // "5,000" under an English culture.
            content.Children.Add(new TextBlock
            {
                Text = product.Credits.ToString("N0", CultureInfo.CurrentCulture),
                FontSize = 32,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            content.Children.Add(new TextBlock
            {
                Text = Properties.Strings.Acct_CashCredits,
                FontSize = 12,
                Opacity = 0.7,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new global::Avalonia.Thickness(0, 0, 0, 12)
            });
            // The caption comes from a culture-aware format string filled with ListedPrice. The
            // control name embeds the credit amount, e.g. a 3000-credit product gives
            // CommerceBuy3000.
            var buy = Button(
                string.Format(CultureInfo.CurrentCulture, Properties.Strings.Macro_RechargeButtonFormat, product.ListedPrice),
                nameof(AccountCommerceVM.BeginCheckoutCommand),
                $"CommerceBuy{product.Credits}");
            buy.Height = 42;
            buy.MinWidth = 140;
            buy.FontSize = 14;
            buy.FontWeight = FontWeight.SemiBold;
            buy.HorizontalAlignment = HorizontalAlignment.Stretch;
            buy.HorizontalContentAlignment = HorizontalAlignment.Center;
            buy.CornerRadius = new global::Avalonia.CornerRadius(21);
            buy.Foreground = global::Avalonia.Media.Brushes.White;
            buy.Background = CreditGradient("#5588BB", "#6699CC");
            buy.BorderThickness = default;
            // Carries the product so BeginCheckoutCommand receives the card's product rather than
            // nothing.
            buy.CommandParameter = product;
            content.Children.Add(buy);
            var external = Button(Properties.Strings.Macro_OpenInExternalBrowser,
                nameof(AccountCommerceVM.OpenCheckoutCommand),
                $"CommerceExternalBuy{product.Credits}");
            // The external-browser button passes the same product, but to OpenCheckoutCommand.
            external.CommandParameter = product;
            external.FontSize = 11;
            external.HorizontalAlignment = HorizontalAlignment.Center;
            content.Children.Add(external);

            var card = new Border
            {
                Name = $"CommerceProductCard{product.Credits}",
                Child = content,
                Width = 280,
                Padding = new global::Avalonia.Thickness(25),
                Margin = new global::Avalonia.Thickness(15),
                BorderThickness = new global::Avalonia.Thickness(product.Credits == 5000 ? 2 : 1),
                CornerRadius = new global::Avalonia.CornerRadius(12)
            };
            WorkspaceDesign.UseResource(card, Border.BackgroundProperty, "PelrelorCanvasBrush");
            if (product.Credits == 5000)
                card.BorderBrush = CreditGradient("#D4AF37", "#FFD700");
            else
                WorkspaceDesign.UseResource(card, Border.BorderBrushProperty, "PelrelorBorderBrush");
            cards.Children.Add(card);
        }
        panel.Children.Add(cards);

        panel.Children.Add(new TextBlock
        {
            Text = Properties.Strings.Macro_FinalPriceNotice,
            FontSize = 11,
            Opacity = 0.75,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new Separator());
        panel.Children.Add(new TextBlock
        {
            Text = Properties.Strings.Macro_CheckPaymentResultTitle,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold
        });
        panel.Children.Add(new TextBlock
        {
            Text = Properties.Strings.Macro_CheckPaymentResultHelp,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12
        });
        var result = new TextBox
        {
            Name = "CommerceCheckoutResult",
            PlaceholderText = Properties.Strings.Macro_CheckoutResultPlaceholder,
            MaxLength = 8192
        };
        // Two-way, so text pasted here reaches CheckoutResult. MaxLength caps the input at 8192
        // characters before it reaches the view model.
        result[!TextBox.TextProperty] = new Binding(nameof(AccountCommerceVM.CheckoutResult))
        {
            Mode = BindingMode.TwoWay
        };
        // The box is editable only while CanVerifyPayment is true; the legacy-receipt checkbox
        // uses the same flag.
        result[!IsEnabledProperty] = new Binding(nameof(AccountCommerceVM.CanVerifyPayment));
        panel.Children.Add(result);
        panel.Children.Add(Button(Properties.Strings.Macro_VerifyPaymentOnServer,
            nameof(AccountCommerceVM.VerifyCheckoutCommand), "CommerceVerifyCheckout"));

        // The main store remains inside its own scroll surface. The checkout
        // browser is lazy and must not hide or block any other tab.
        var scroll = new ScrollViewer
        {
            Name = "CommerceStoreScroll",
            Content = panel,
            HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
        // The scroll area and the checkout host bind to the same flag with opposite sense, so
        // exactly one of them is visible at a time.
        scroll[!IsVisibleProperty] = new Binding(nameof(AccountCommerceVM.IsCheckoutOpen))
        {
            Converter = BoolConverters.Not
        };

        // The host exists from the start but stays empty until EnsureCheckoutView fills it, so the
        // checkout view is not built unless checkout is used.
        _checkoutHost = new ContentControl { Name = "CommerceCheckoutHost" };
        _checkoutHost[!IsVisibleProperty] = new Binding(nameof(AccountCommerceVM.IsCheckoutOpen));

        // A grid with no rows or columns puts both children in one cell, so the checkout host
        // covers the same space as the store.
        var container = new Grid { Name = "CommerceStoreLayout" };
        container.Children.Add(scroll);
        container.Children.Add(_checkoutHost);
        return container;
    }

    /// <summary>
    /// Maps the four known tier codes to localized captions. Matching is exact and case-sensitive,
    /// so any other value, e.g. "starter" or an unlisted code, is shown unchanged.
    /// </summary>
    private static string TierCaption(string tier) => tier switch
    {
        "STARTER" => PELRELOR.ViewModel.Properties.Resource.CreditTier_Starter,
        "STANDARD" => PELRELOR.ViewModel.Properties.Resource.CreditTier_Standard,
        "PREMIUM" => PELRELOR.ViewModel.Properties.Resource.CreditTier_Premium,
        "PROFESSIONAL" => PELRELOR.ViewModel.Properties.Resource.CreditTier_Professional,
        _ => tier
    };

    /// <summary>
    /// A diagonal gradient from the top-left to the bottom-right corner in relative units, so it
    /// scales with whatever it fills. Color.Parse throws for a string it cannot parse.
    /// </summary>
    private static LinearGradientBrush CreditGradient(string first, string last)
        => new()
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops = new GradientStops
            {
                new GradientStop(global::Avalonia.Media.Color.Parse(first), 0),
                new GradientStop(global::Avalonia.Media.Color.Parse(last), 1)
            }
        };

    private static Control CreditCoin(int amount)
    {
        // Picks a colour pair by exact credit amount; any amount outside the three listed, e.g.
        // 2000, uses the fallback pair.
        var (first, last) = amount switch
        {
            1000 => ("#CD7F32", "#E8B075"),
            3000 => ("#A8A8A8", "#E8E8E8"),
            5000 => ("#D4AF37", "#FFDF60"),
            _ => ("#5588BB", "#A2C8EB")
        };
        var coin = new Grid { Width = 60, Height = 60, HorizontalAlignment = HorizontalAlignment.Center };
        coin.Children.Add(new global::Avalonia.Controls.Shapes.Ellipse
        {
            Fill = CreditGradient(first, last)
        });
        // The inner disc is inset by 4 pixels and uses the reversed gradient, so a 4-pixel ring of
        // the forward gradient shows around it.
        coin.Children.Add(new global::Avalonia.Controls.Shapes.Ellipse
        {
            Margin = new global::Avalonia.Thickness(4),
            Fill = CreditGradient(last, first)
        });
        coin.Children.Add(new TextBlock
        {
            Text = "C",
            FontSize = 24,
            FontWeight = FontWeight.Bold,
            Foreground = global::Avalonia.Media.Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        return coin;
    }

    /// <summary>
    /// Reacts only when IsCheckoutOpen becomes true. Closing checkout does not remove the view; the
    /// host's visibility binding just hides it, and it is reused the next time.
    /// </summary>
    private void WorkspaceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (!_disposed && args.PropertyName == nameof(AccountCommerceVM.IsCheckoutOpen)
            && Workspace.IsCheckoutOpen)
            EnsureCheckoutView();
    }

    private void EnsureCheckoutView()
    {
        // Every call after the first is a no-op: it returns once disposed, once a view exists, or
        // before the host has been built.
        if (_disposed || _checkoutView != null || _checkoutHost == null)
            return;
        _checkoutView = _checkoutFactory(Workspace);
        _checkoutHost.Content = _checkoutView;
    }

    private static Control HistoryPanel()
    {
        // Row one holds the table and row two the pager; the empty-state text is added without a
        // row, so it lies over the table in row one.
        var panel = new Grid
        {
            Margin = new global::Avalonia.Thickness(4, 12),
            RowDefinitions = global::Avalonia.Controls.RowDefinitions.Parse("*,Auto"),
            RowSpacing = 8
        };
        var history = Table("CommerceHistory", nameof(AccountCommerceVM.History));
        history.Columns.Add(Column(Properties.Strings.Macro_HistoryDateLocal, nameof(CreditHistoryRow.Date), 160));
        history.Columns.Add(Column(Properties.Strings.Macro_HistoryType, nameof(CreditHistoryRow.Type), 110));
        history.Columns.Add(Column(Properties.Strings.Macro_HistoryAmount, nameof(CreditHistoryRow.Amount), 100));
        history.Columns.Add(Column(Properties.Strings.Macro_HistoryBalanceBefore, nameof(CreditHistoryRow.Before), 100));
        history.Columns.Add(Column(Properties.Strings.Macro_HistoryBalanceAfter, nameof(CreditHistoryRow.After), 100));
        // The description column is star-sized, so it takes the width the fixed columns leave, but
        // never less than 200.
        history.Columns.Add(new DataGridTextColumn
        {
            Header = Properties.Strings.Macro_HistoryDescription,
            Binding = new Binding(nameof(CreditHistoryRow.Description)),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            MinWidth = 200
        });
        panel.Children.Add(history);
        var empty = new TextBlock
        {
            Name = "CommerceEmptyHistory",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Opacity = 0.7
        };
        empty[!TextBlock.TextProperty] = new Binding(nameof(AccountCommerceVM.EmptyHistoryText));
        // Binds to the collection's Count, and the converter returns true only for zero, so the
        // message shows just when the history is empty.
        empty[!IsVisibleProperty] = new Binding(nameof(AccountCommerceVM.History) + ".Count")
        {
            Converter = new FuncValueConverter<int, bool>(count => count == 0)
        };
        panel.Children.Add(empty);

        var pager = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        pager.Children.Add(Button(Properties.Strings.Macro_PreviousPage,
            nameof(AccountCommerceVM.PreviousPageCommand), "CommercePreviousPage"));
        var page = new TextBlock
        {
            Name = "CommercePage",
            VerticalAlignment = VerticalAlignment.Center
        };
        page[!TextBlock.TextProperty] = new Binding(nameof(AccountCommerceVM.PageText));
        pager.Children.Add(page);
        pager.Children.Add(Button(Properties.Strings.Macro_NextPage,
            nameof(AccountCommerceVM.NextPageCommand), "CommerceNextPage"));
        Grid.SetRow(pager, 1);
        panel.Children.Add(pager);
        return panel;
    }

    private static Control ReceiptsPanel()
    {
        // Four rows: explanation, table, ownership checkbox and retry button; only the table row
        // stretches.
        var panel = new Grid
        {
            Margin = new global::Avalonia.Thickness(4, 12),
            RowDefinitions = global::Avalonia.Controls.RowDefinitions.Parse("Auto,*,Auto,Auto"),
            RowSpacing = 8
        };
        panel.Children.Add(new TextBlock
        {
            Text = Properties.Strings.Macro_ReceiptsDescription,
            TextWrapping = TextWrapping.Wrap
        });
        var receipts = Table("CommercePendingReceipts", nameof(AccountCommerceVM.PendingReceipts));
        // Two-way, so the row the user picks becomes SelectedReceipt in the view model, and a
        // selection made by the view model is highlighted in the table.
        receipts[!DataGrid.SelectedItemProperty] = new Binding(nameof(AccountCommerceVM.SelectedReceipt))
        {
            Mode = BindingMode.TwoWay
        };
        receipts.Columns.Add(Column(Properties.Strings.Macro_ReceiptTransactionId, nameof(PendingCreditReceipt.TransactionId), 260));
        receipts.Columns.Add(new DataGridTextColumn
        {
            Header = Properties.Strings.Macro_ReceiptAccountId,
            Binding = new Binding(nameof(PendingCreditReceipt.AccountId)),
            Width = DataGridLength.SizeToHeader,
            MinWidth = 110
        });
        receipts.Columns.Add(Column(Properties.Strings.Macro_ReceiptRecordedAt, nameof(PendingCreditReceipt.CreatedAt), 190));
        // The status column shows the receipt's ReadError value.
        receipts.Columns.Add(Column(Properties.Strings.Macro_ReceiptStatus, nameof(PendingCreditReceipt.ReadError), 220));
        Grid.SetRow(receipts, 1);
        panel.Children.Add(receipts);
        var empty = new TextBlock
        {
            Name = "CommerceEmptyReceipts",
            Text = Properties.Strings.Macro_NoUnprocessedReceipts,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Opacity = 0.7
        };
        empty[!IsVisibleProperty] = new Binding(nameof(AccountCommerceVM.PendingReceipts) + ".Count")
        {
            Converter = new FuncValueConverter<int, bool>(count => count == 0)
        };
        // Placed in the table's row so the message lies over the empty table.
        Grid.SetRow(empty, 1);
        panel.Children.Add(empty);
        var confirm = new CheckBox
        {
            Name = "CommerceConfirmLegacyReceipt",
            Content = Properties.Strings.Macro_ConfirmLegacyReceiptOwnership
        };
        // Two-way, so ticking the box sets ConfirmLegacyReceiptOwnership in the view model, and
        // changes made there show up here.
        confirm[!ToggleButton.IsCheckedProperty] = new Binding(nameof(AccountCommerceVM.ConfirmLegacyReceiptOwnership))
        {
            Mode = BindingMode.TwoWay
        };
        confirm[!IsEnabledProperty] = new Binding(nameof(AccountCommerceVM.CanVerifyPayment));
        Grid.SetRow(confirm, 2);
        panel.Children.Add(confirm);
        var retry = Button(Properties.Strings.Macro_RetrySelectedReceipt,
            nameof(AccountCommerceVM.RetryReceiptCommand), "CommerceRetryReceipt");
        Grid.SetRow(retry, 3);
        panel.Children.Add(retry);
        return panel;
    }

    private static DataGrid Table(string name, string source)
    {
        // Columns are not generated, so only columns added explicitly appear. The table is
        // read-only and allows one selected row at a time.
        var table = new DataGrid
        {
            Name = name,
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserResizeColumns = true,
            CanUserReorderColumns = true,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            SelectionMode = DataGridSelectionMode.Single,
            RowHeight = 30,
            BorderThickness = new global::Avalonia.Thickness(1)
        };
        // ItemsSource is bound by the given path against the inherited DataContext, so the caller
        // passes a view-model property name.
        table.Bind(DataGrid.ItemsSourceProperty, new Binding(source));
        return table;
    }

    /// <summary>
    /// Builds a text column with a fixed pixel width that the user may still resize.
    /// </summary>
    private static DataGridTextColumn Column(string title, string path, double width) => new()
    {
        Header = title,
        Binding = new Binding(path),
        Width = new DataGridLength(width)
    };

    private static Button Button(string caption, string command, string name)
    {
        var button = new Button { Name = name, Content = caption, MinWidth = 80, HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left };
        // The command is found by path at runtime, so nested paths such as
        // Account.CancelLoginCommand work; a wrong path leaves the button with no command rather
        // than failing here.
        button.Bind(global::Avalonia.Controls.Button.CommandProperty, new Binding(command));
        return button;
    }

    /// <summary>
    /// Loading is left entirely to the workspace; the view adds nothing to it.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default)
        => Workspace.InitializeAsync(cancellationToken);

    public ValueTask DisposeAsync()
    {
        TaskCompletionSource completion;
        // The lock makes creating the completion source and storing its task one atomic step, so
        // exactly one caller starts the teardown.
        lock (_disposeGate)
        {
            if (_disposeTask != null) return new ValueTask(_disposeTask);
            // Running continuations asynchronously keeps awaiters' code from running inline inside
            // TrySetResult on the teardown path.
            completion = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _disposeTask = completion.Task;
        }
        // Discarding the task is acceptable because CompleteDisposalAsync catches every exception
        // and moves it into completion.
        _ = CompleteDisposalAsync(completion);
        return new ValueTask(completion.Task);
    }

    /// <summary>
    /// Turns the teardown outcome into the shared completion, so every caller of DisposeAsync sees
    /// the same success or exception.
    /// </summary>
    private async Task CompleteDisposalAsync(TaskCompletionSource completion)
    {
        try
        {
            await DisposeCoreAsync();
            completion.TrySetResult();
        }
        catch (Exception exception)
        {
            completion.TrySetException(exception);
        }
    }

    /// <summary>
    /// Order matters: the flag and the event are cleared first so no close request or new checkout
    /// view can start mid-teardown, and the checkout view is disposed before the workspace it was
    /// built on.
    /// </summary>
    private async Task DisposeCoreAsync()
    {
        _disposed = true;
        CloseRequested = null;
        Workspace.PropertyChanged -= WorkspaceChanged;

        Exception? browserFailure = null;
        try
        {
            if (_checkoutView != null)
                await _checkoutView.DisposeAsync();
        }
        catch (Exception exception)
        {
            browserFailure = exception;
        }
        finally
        {
            // The host is emptied even when disposing the checkout view throws, so the disposed
            // control is never left in the visual tree.
            if (_checkoutHost != null)
                _checkoutHost.Content = null;
        }

        try
        {
            // The workspace is disposed even after a browser failure, so one failure does not stop
            // the rest of the cleanup.
            await Workspace.DisposeAsync();
        }
        catch (Exception exception)
        {
            // When both steps fail, both exceptions are wrapped together; when only the workspace
            // fails, its exception is rethrown as is.
            if (browserFailure != null)
                throw new AggregateException(Properties.Strings.Main_DialogCleanupFailed,
                    browserFailure, exception);
            throw;
        }
        if (browserFailure != null)
            ExceptionDispatchInfo.Capture(browserFailure).Throw();
    }
}
