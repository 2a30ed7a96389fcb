/*
 * Builds the sign-in screen entirely in code and binds it by property name to the account view
 * model set as its DataContext. The provider buttons run the view model's login commands, and the
 * progress bar and status line follow its IsBusy and Status. Closing always goes through
 * RequestClose, which raises CloseRequested at most once. The Cancel button, a successful sign-in
 * and InitializeAsync all trigger it. DisposeAsync detaches from the view model and clears the
 * event's handlers. A host should subscribe to CloseRequested before calling InitializeAsync,
 * because InitializeAsync can raise the event synchronously.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Avalonia.Services;
using PELRELOR.Avalonia.ViewModels;
using PELRELOR.ViewModel.Properties;
using System.ComponentModel;
using Path = Avalonia.Controls.Shapes.Path;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// Branded native-account sign-in presenter. Closing it cancels a pending login
/// and never disconnects an account that is already signed in.
/// </summary>
public sealed class NativeLoginView : UserControl, IWorkspaceDialog, IAsyncDisposable
{
	private readonly OnlineAccountVM _account;
	private bool _disposed;
	/// <summary>
	/// Set on the first close request and never reset, so the view asks its host to close only
	/// once.
	/// </summary>
	private bool _closeRequested;

	internal const string ProviderClass = "login-provider";

	/// <summary>Raised when the view asks its host to close it.</summary>
	public event EventHandler? CloseRequested;

	public NativeLoginView(OnlineAccountVM account)
	{
		_account = account ?? throw new ArgumentNullException(nameof(account));
		// The string-path bindings below (command paths, IsBusy, Status) resolve against this
		// DataContext.
		DataContext = account;
		Name = "AccountLoginWorkspace";
		MinWidth = 320;
		MinHeight = 260;
		WorkspacePageTheme.SetIsEnabled(this, true);
		WorkspaceDesign.UseResource(this, ForegroundProperty,
			"PelrelorTextBrush");
		WorkspaceDesign.UseResource(this, FontFamilyProperty,
			"PelrelorUiFont");

		var grid = new Grid
		{
			Margin = new Thickness(20),
			RowDefinitions = new RowDefinitions("*,Auto"),
			RowSpacing = 12
		};
		var content = new StackPanel
		{
			MaxWidth = 380,
			HorizontalAlignment = HorizontalAlignment.Center
		};
		var brandMark = new Grid
		{
			Width = 200,
			Height = 84,
			Margin = new Thickness(0, 20, 0, 20)
		};
		var brandAccent = new SolidColorBrush(Color.Parse("#2C5F4F"));
		brandMark.Children.Add(new Path
		{
			Name = "LoginBrandHexagon",
			Data = Geometry.Parse("M50,5 L85,25 L85,55 L50,75 L15,55 L15,25 Z"),
			Stroke = brandAccent,
			StrokeThickness = 2.5,
			Opacity = 0.4,
			Fill = Brushes.Transparent,
			Width = 80,
			Height = 64,
			Stretch = Stretch.Uniform
		});
		brandMark.Children.Add(new TextBlock
		{
			Name = "LoginBrandName",
			Text = "PELRELOR",
			FontSize = 36,
			FontWeight = FontWeight.Bold,
			Foreground = brandAccent,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center
		});
		content.Children.Add(brandMark);
		content.Children.Add(new TextBlock
		{
			Text = Strings.Acct_SignInTitle,
			FontSize = 24,
			FontWeight = FontWeight.SemiBold,
			HorizontalAlignment = HorizontalAlignment.Center,
			Margin = new Thickness(0, 0, 0, 8)
		});
		content.Children.Add(new TextBlock
		{
			Text = Strings.Acct_ChooseSignInMethod,
			FontSize = 13,
			Opacity = 0.7,
			HorizontalAlignment = HorizontalAlignment.Center,
			Margin = new Thickness(0, 0, 0, 30),
			TextWrapping = TextWrapping.Wrap
		});
		// The command is named with nameof and bound at runtime, so the path stays in step with
		// the view model's property name.
		content.Children.Add(ProviderButton("Google", nameof(OnlineAccountVM.GoogleLoginCommand),
			"LoginGoogle"));
		content.Children.Add(ProviderButton("Facebook", nameof(OnlineAccountVM.FacebookLoginCommand),
			"LoginFacebook"));

		var progress = new ProgressBar
		{
			Name = "LoginProgress",
			IsIndeterminate = true,
			Height = 3,
			Margin = new Thickness(0, 16, 0, 8)
		};
		// The bar is visible only while IsBusy is true.
		progress.Bind(IsVisibleProperty, new global::Avalonia.Data.Binding(nameof(OnlineAccountVM.IsBusy)));
		content.Children.Add(progress);

		var status = new TextBlock
		{
			Name = "LoginStatus",
			TextWrapping = TextWrapping.Wrap,
			FontSize = 12,
			Margin = new Thickness(0, 8, 0, 0),
			MaxWidth = 360
		};
		status.Bind(TextBlock.TextProperty,
			new global::Avalonia.Data.Binding(nameof(OnlineAccountVM.Status)));
		content.Children.Add(status);
		// The hint text is read once here rather than bound, so it reflects SavesLoginInKeychain
		// at construction.
		content.Children.Add(PersistenceHint("LoginPersistenceHint", account));

		var scroll = new ScrollViewer
		{
			Name = "LoginBody",
			Content = content,
			HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
			VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
		};
		grid.Children.Add(scroll);

		var cancel = new Button
		{
			Name = "LoginCancel",
			Content = Resource.Cancel,
			IsCancel = true,
			Height = 34,
			MinHeight = 34,
			HorizontalAlignment = HorizontalAlignment.Stretch,
			HorizontalContentAlignment = HorizontalAlignment.Center
		};
		// IsCancel also lets the Escape key click this button, so both routes cancel a pending
		// login through RequestClose.
		cancel.Click += (_, _) => RequestClose();
		Grid.SetRow(cancel, 1);
		grid.Children.Add(cancel);
		Content = grid;

		// Every property change on the account is routed to AccountChanged until DisposeAsync
		// removes this handler.
		_account.PropertyChanged += AccountChanged;
	}

	/// <summary>
	/// Any provider other than "Facebook" gets the Google label, while the icon checks for
	/// "Google". For example, "Facebook" gets the Facebook label and the Facebook icon.
	/// </summary>
	internal static Button ProviderButton(string provider, string commandPath, string name)
	{
		var label = provider == "Facebook" ? Strings.Acct_SignInWithFacebook : Strings.Acct_SignInWithGoogle;
		var content = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 12
		};
		content.Children.Add(ProviderIcon(provider));
		content.Children.Add(new TextBlock
		{
			Text = label,
			VerticalAlignment = VerticalAlignment.Center,
			Foreground = new SolidColorBrush(Color.Parse("#2C2C2C")),
			FontSize = 14
		});

		var button = new Button
		{
			Name = name,
			Content = content,
			Height = 48,
			MinHeight = 48,
			Margin = new Thickness(0, 8),
			HorizontalAlignment = HorizontalAlignment.Stretch,
			HorizontalContentAlignment = HorizontalAlignment.Center,
			Background = new SolidColorBrush(Color.Parse("#FAFAFA")),
			BorderBrush = new SolidColorBrush(Color.Parse("#B8B8B8")),
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(4)
		};
		// The class name marks provider buttons so that styles or lookups can select them.
		button.Classes.Add(ProviderClass);
		button.Bind(Button.CommandProperty, new global::Avalonia.Data.Binding(commandPath));
		// The button's content is a panel holding an icon, so the label is also given as its
		// automation name.
		AutomationProperties.SetName(button, label);
		return button;
	}

	internal static TextBlock PersistenceHint(string name, OnlineAccountVM account) => new()
	{
		Name = name,
		Text = PersistenceText(account),
		TextWrapping = TextWrapping.Wrap,
		FontSize = 11,
		Opacity = 0.7,
		Margin = new Thickness(0, 12, 0, 0)
	};

	internal static string PersistenceText(OnlineAccountVM account)
	{
		return account.SavesLoginInKeychain
			? Strings.Sender_LoginSavedInKeychain
			: Strings.Sender_LoginKeptForThisRunOnly;
	}
	
	/// <summary>
	/// The paths are drawn in a 24×24 coordinate space on the canvas, and the Viewbox scales them
	/// uniformly down to 20×20.
	/// </summary>
	private static Control ProviderIcon(string provider)
	{
		var canvas = new Canvas { Width = 24, Height = 24 };

		if (provider == "Google")
		{
			canvas.Children.Add(IconPath("M22.56 12.25c0-.78-.07-1.53-.2-2.25H12v4.26h5.92c-.26 1.37-1.04 2.53-2.21 3.31v2.77h3.57c2.08-1.92 3.28-4.74 3.28-8.09z",
				"#4285F4"));
			canvas.Children.Add(IconPath("M12 23c2.97 0 5.46-.98 7.28-2.66l-3.57-2.77c-.98.66-2.23 1.06-3.71 1.06-2.86 0-5.29-1.93-6.16-4.53H2.18v2.84C3.99 20.53 7.7 23 12 23z",
				"#34A853"));
			canvas.Children.Add(IconPath("M5.84 14.09c-.22-.66-.35-1.36-.35-2.09s.13-1.43.35-2.09V7.07H2.18C1.43 8.55 1 10.22 1 12s.43 3.45 1.18 4.93l2.85-2.22.81-.62z",
				"#FBBC04"));
			canvas.Children.Add(IconPath("M12 5.38c1.62 0 3.06.56 4.21 1.64l3.15-3.15C17.45 2.09 14.97 1 12 1 7.7 1 3.99 3.47 2.18 7.07l3.66 2.84c.87-2.6 3.3-4.53 6.16-4.53z",
				"#EA4335"));
		}
		else
		{
			canvas.Children.Add(IconPath("M24 12.073c0-6.627-5.373-12-12-12s-12 5.373-12 12c0 5.99 4.388 10.954 10.125 11.854v-8.385H7.078v-3.47h3.047V9.43c0-3.007 1.792-4.669 4.533-4.669 1.312 0 2.686.235 2.686.235v2.953H15.83c-1.491 0-1.956.925-1.956 1.874v2.25h3.328l-.532 3.47h-2.796v8.385C19.612 23.027 24 18.062 24 12.073z",
				"#1877F2"));
		}

		return new Viewbox
		{
			Width = 20,
			Height = 20,
			Child = canvas,
			Stretch = Stretch.Uniform
		};
	}

	private static Path IconPath(string geometry, string fill) => new()
	{
		Data = Geometry.Parse(geometry),
		Fill = new SolidColorBrush(Color.Parse(fill))
	};

	/// <summary>
	/// The check runs on every property change, not just IsAuthenticated. The first change seen
	/// after sign-in succeeds closes the view.
	/// </summary>
	private void AccountChanged(object? sender, PropertyChangedEventArgs args)
	{
		if (!_disposed && _account.IsAuthenticated)
			RequestClose();
	}

	/// <summary>
	/// A pending login is cancelled only when the account is not authenticated and cancellation is
	/// allowed. The event is raised after that cancellation.
	/// </summary>
	private void RequestClose()
	{
		if (_disposed || _closeRequested)
			return;
		_closeRequested = true;
		if (!_account.IsAuthenticated && _account.CanCancelLogin)
			_account.CancelLoginCommand.Execute(null);
		CloseRequested?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Throws if the token is already cancelled or the view is disposed. If the account is already
	/// signed in when the view is shown, the close request is raised before this method returns.
	/// </summary>
	public Task InitializeAsync(CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (_account.IsAuthenticated)
			RequestClose();
		return Task.CompletedTask;
	}

	/// <summary>
	/// Safe to call repeatedly; later calls do nothing. Setting _disposed and unsubscribing come
	/// before the cancel command, so property changes it causes cannot reach RequestClose. The
	/// pending login is cancelled under the same condition as RequestClose. CloseRequested is not
	/// raised here, and its handlers are dropped so the host is no longer referenced.
	/// </summary>
	public ValueTask DisposeAsync()
	{
		if (_disposed)
			return ValueTask.CompletedTask;
		_disposed = true;
		_account.PropertyChanged -= AccountChanged;
		if (!_account.IsAuthenticated && _account.CanCancelLogin)
			_account.CancelLoginCommand.Execute(null);
		CloseRequested = null;
		return ValueTask.CompletedTask;
	}
}
