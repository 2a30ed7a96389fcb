/*
 * Builds, entirely in code, a dialog for editing the SSH connection settings of a
 * LocalSshWorkspaceVM, which it takes as its DataContext. The constructor lays out a header, a
 * scrolling column of settings groups and a footer with a close button. Each field is bound to a
 * workspace property, and every binding handle is kept so it can be released later. When the view
 * joins a window, it watches that window and focuses the host box the first time the window is
 * open and active. DisposeAsync must run on the UI thread; it drops the handlers and bindings,
 * then clears the password.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using ActiproSoftware.UI.Avalonia.Controls;
using ActiproSoftware.UI.Avalonia.Themes;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Avalonia.Services;
using PELRELOR.ViewModel.DocumentViewModel;
using PELRELOR.ViewModel.Properties;
using Path = Avalonia.Controls.Shapes.Path;
namespace PELRELOR.Avalonia.Views;

public sealed class NativeSshConnectionSettingsView : 
	UserControl, IWorkspaceDialog, IAsyncDisposable
{
	private const string ServerIcon = "M928 160H96c-17.7 0-32 14.3-32 32v160c0 17.7 14.3 32 32 32h832c17.7 0 32-14.3 32-32V192c0-17.7-14.3-32-32-32zm-40 152H136v-96h752v96zm-752 72h752v96H136v-96zm752 216H136v-96h752v96z";
	private const string PortIcon = "M512 64C264.6 64 64 264.6 64 512s200.6 448 448 448 448-200.6 448-448S759.4 64 512 64zm0 820c-205.4 0-372-166.6-372-372s166.6-372 372-372 372 166.6 372 372-166.6 372-372 372z";
	private const string UserIcon = "M858.5 763.6a374 374 0 0 0-80.6-119.5 375.63 375.63 0 0 0-119.5-80.6c-.4-.2-.8-.3-1.2-.5C719.5 518 760 444.7 760 362c0-137-111-248-248-248S264 225 264 362c0 82.7 40.5 156 102.8 201.1-.4.2-.8.3-1.2.5-44.8 18.9-85 46-119.5 80.6a375.63 375.63 0 0 0-80.6 119.5A371.7 371.7 0 0 0 136 901.8a8 8 0 0 0 8 8.2h60c4.4 0 8-3.5 8-7.8 2-77.2 33-149.5 87.8-204.3 56.7-56.7 132-87.9 212.2-87.9s155.5 31.2 212.2 87.9C779 752.7 810 825 812 902.2c.1 4.4 3.6 7.8 8 7.8h60a8 8 0 0 0 8-8.2c-1-47.8-10.9-94.3-29.5-138.2zM512 534c-45.9 0-89.1-17.9-121.6-50.4S340 407.9 340 362c0-45.9 17.9-89.1 50.4-121.6S466.1 190 512 190s89.1 17.9 121.6 50.4S684 316.1 684 362c0 45.9-17.9 89.1-50.4 121.6S557.9 534 512 534z";
	private const string LockIcon = "M832 464h-68V240c0-70.7-57.3-128-128-128H388c-70.7 0-128 57.3-128 128v224h-68c-17.7 0-32 14.3-32 32v384c0 17.7 14.3 32 32 32h640c17.7 0 32-14.3 32-32V496c0-17.7-14.3-32-32-32zM540 701v53c0 4.4-3.6 8-8 8h-40c-4.4 0-8-3.6-8-8v-53a48.01 48.01 0 1 1 56 0zm152-237H332V240c0-30.9 25.1-56 56-56h248c30.9 0 56 25.1 56 56v224z";
	/// <summary>
	/// Kept as fields because focus handling targets the host box and disposal clears the password
	/// box.
	/// </summary>
	private readonly TextBox _host;
	private readonly TextBox _password;
	/// <summary>
	/// Binding handles made by the constructor and Editor; DisposeAsync disposes and empties the
	/// list.
	/// </summary>
	private readonly List<IDisposable> _bindings = [];
	private readonly StackPanel _fields;
	private bool _disposed;
	/// <summary>
	/// The window whose Opened and PropertyChanged events are currently handled, or null when there
	/// are none.
	/// </summary>
	private Window? _window;

	public event EventHandler? CloseRequested;

	public NativeSshConnectionSettingsView(LocalSshWorkspaceVM workspace)
	{
		ArgumentNullException.ThrowIfNull(workspace);

		MinWidth = 750d;
		MinHeight = 650d;
		UseLayoutRounding = false;
		DataContext = workspace;
		// These keys are set in the view's own Resources, so they apply only to the settings
		// controls inside this view.
		Resources[ThemeResourceKind.SettingsCardHeaderIconSize.ToResourceKey()] = 18d;
		Resources[ThemeResourceKind.SettingsCardPadding.ToResourceKey()] = new Thickness(12d);
		Resources[ThemeResourceKind.SettingsCardBorderThickness.ToResourceKey()] = new Thickness(1d);
		Resources[ThemeResourceKind.SettingsCardCornerRadius.ToResourceKey()] = new CornerRadius(3d);
		// The three styles change only margins on named template parts, and the first one touches
		// only cards that carry the ssh-settings-card class that Card adds.
		Styles.Add(new Style(s => s.OfType<SettingsCard>().Class("ssh-settings-card").Template().OfType<ContentPresenter>().Name("PART_DescriptionPresenter")) { Setters = { new Setter(Layoutable.MarginProperty, new Thickness(0d, 2d, 0d, 0d)) } });
		Styles.Add(new Style(s => s.OfType<SettingsGroup>().Template().OfType<ItemsPresenter>().Name("PART_ItemsPresenter")) { Setters = { new Setter(Layoutable.MarginProperty, new Thickness(0d, -2d, 0d, 0d)) } });
		Styles.Add(new Style(s => s.OfType<SettingsExpander>().Template().OfType<ItemsPresenter>().Name("PART_ItemsPresenter")) { Setters = { new Setter(Layoutable.MarginProperty, new Thickness(0d, -1d, 0d, 0d)) } });

		Grid workspaceView = new()
		{
			RowDefinitions = RowDefinitions.Parse("Auto,*,Auto"),
		};
		// Stops the middle row, which holds the scrolling fields, from shrinking below 400 when
		// the window is small.
		workspaceView.RowDefinitions[1].MinHeight = 400d;

		StackPanel headerText = new();
		headerText.Children.Add(new TextBlock { Text = Strings.Compile_SshSettingsTitle, FontSize = 20d, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0d, 0d, 0d, 5d) });
		headerText.Children.Add(new TextBlock { Text = Strings.Compile_SshSettingsSubtitle, FontSize = 12d, Opacity = 0.8d });
		workspaceView.Children.Add(new Border
		{
			Name = "SshSettingsHeader",
			Child = headerText,
			Padding = new Thickness(20d, 15d),
			CornerRadius = new CornerRadius(8d, 8d, 0d, 0d),
			Background = Gradient("#2D3748", "#4A5568", 0.05),
		});

		StackPanel fields = new() { Name = "SshSettingsFields" };
		_fields = fields;
		// The host box allows up to 255 characters; the user name box allows 256 and the password
		// box 4096.
		_host = Editor("SshSettingsHost", nameof(LocalSshWorkspaceVM.Host), Strings.Compile_SshHostPlaceholder, 250d, 255);
		TextBox port = new()
		{
			Name = "SshSettingsPort",
			Width = 100d,
			FontSize = 12d,
			Padding = new Thickness(6d, 4d),
			HorizontalContentAlignment = HorizontalAlignment.Center,
			MaxLength = 5,
		};
		// The port text goes through NumberInputConverter in both directions, and MaxLength 5 caps
		// what can be typed.
		_bindings.Add(port.Bind(TextBox.TextProperty, new Binding(nameof(LocalSshWorkspaceVM.Port)) { Mode = BindingMode.TwoWay, Converter = NumberInputConverter.Instance }));
		ToolTip.SetTip(port, Resource.DefaultSSHPort);
		SettingsExpander connection = Expander("SshHostConfiguration", Resource.HostConfiguration, Resource.HostConfigurationDescription, ServerIcon);
		connection.Items.Add(Card("SshHostCard", Resource.HostAddress, Resource.HostAddressDescription, _host));
		connection.Items.Add(Card("SshPortCard", Resource.TCPPort, Resource.TCPPortDescription, port, PortIcon));
		SettingsGroup connectionGroup = Group(Resource.ConnectionInformation);
		// An inert, transparent card that is not focusable and not hit-testable, placed only to
		// take up vertical space before the connection expander.
		connectionGroup.Items.Add(new SettingsCard
		{
			Name = "SshUnsupportedTitleSpace",
			Height = 58.59d,
			Margin = new Thickness(0d, 2d, 0d, 0d),
			Focusable = false,
			IsHitTestVisible = false,
			Padding = default,
			BorderThickness = default,
			Background = Brushes.Transparent,
			Template = new FuncControlTemplate<SettingsCard>(static (_, _) => new Border { Background = Brushes.Transparent }),
		});
		connectionGroup.Items.Add(connection);
		_fields.Children.Add(connectionGroup);
		TextBox user = Editor("SshSettingsUserName", nameof(LocalSshWorkspaceVM.UserName), Strings.Compile_SshUserPlaceholder, 250d, 256);
		_password = Editor("SshSettingsPassword", nameof(LocalSshWorkspaceVM.Password), Strings.Compile_SshPasswordPlaceholder, 250d, 4096);
		_password.PasswordChar = '●';
		SettingsExpander credentials = Expander("SshCredentials", Resource.Credentials, Resource.CredentialsDescription, UserIcon);
		credentials.Items.Add(Card("SshUserNameCard", Resource.UserName, Resource.SSHLoginUsername, user));
		credentials.Items.Add(Card("SshPasswordCard", Resource.Password, Strings.Compile_SshPasswordDescription, _password, LockIcon));
		SettingsGroup authentication = Group(Resource.Authentication);
		authentication.Items.Add(credentials);
		_fields.Children.Add(authentication);
		TextBlock trusted = new() { Name = "SshSettingsTrustedHost", TextWrapping = TextWrapping.Wrap };
		_bindings.Add(trusted.Bind(TextBlock.TextProperty, new Binding(nameof(LocalSshWorkspaceVM.TrustedHostText))));
		// Hides the trusted-host line whenever TrustedHostText is null or empty, so no blank line
		// remains.
		_bindings.Add(trusted.Bind(Visual.IsVisibleProperty, new Binding(nameof(LocalSshWorkspaceVM.TrustedHostText)) { Converter = StringConverters.IsNotNullOrEmpty }));
		_fields.Children.Add(trusted);

		// While CanOperate is false the whole field column, and so every editor in it, is
		// disabled.
		_bindings.Add(_fields.Bind(IsEnabledProperty, new Binding(nameof(LocalSshWorkspaceVM.CanOperate))));
		ScrollViewer scroll = new()
		{
			Name = "SshSettingsScroll",
			Content = _fields,
			Padding = new Thickness(20d, 10d),
			HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
		};
		Grid.SetRow(scroll, 1);
		workspaceView.Children.Add(scroll);

		Button close = new()
		{
			Name = "SshSettingsClose",
			Content = Resource.Close,
			MinHeight = 32d,
			MinWidth = 90d,
			Padding = new Thickness(15d, 6d),
			FontSize = 12d,
			FontWeight = FontWeight.Medium,
			IsDefault = true,
			IsCancel = true,
			HorizontalAlignment = HorizontalAlignment.Right,
		};
		close.Classes.Add("secondary");
		close.Click += (_, _) =>
		{
			// After disposal CloseRequested is set to null, and this check also stops a late click
			// from raising the event.
			if (!_disposed)
			{
				CloseRequested?.Invoke(this, EventArgs.Empty);
			}
		};
		Border footer = new()
		{
			Name = "SshSettingsFooter",
			Child = close,
			Padding = new Thickness(20d, 15d),
			CornerRadius = new CornerRadius(0d, 0d, 8d, 8d),
			Background = Gradient("#4A5568", "#2D3748", 0.03),
		};
		Grid.SetRow(footer, 2);
		workspaceView.Children.Add(footer);

		Border frame = new()
		{
			Name = "SshSettingsFrame",
			Child = workspaceView,
			Margin = new Thickness(10d),
			BorderThickness = new Thickness(1d),
			CornerRadius = new CornerRadius(8d),
		};
		frame.BorderBrush = new SolidColorBrush(Color.Parse("#A0A0A0"));
		Content = frame;
		// The handler is static and gets the view from the sender. The window != view._window test
		// keeps a repeated attach to the same window from adding the handlers twice.
		AttachedToVisualTree += static (s, _) =>
		{
			var view = (NativeSshConnectionSettingsView)s!;
			if (!view._disposed && TopLevel.GetTopLevel(view) is Window window && window != view._window)
			{
				view._window = window;
				window.Opened += view.OnWindowOpened;
				window.PropertyChanged += view.OnWindowPropertyChanged;
			}
		};
		// On detach the window handlers are removed, so a later attach to a window subscribes
		// again.
		DetachedFromVisualTree += static (s, _) => ((NativeSshConnectionSettingsView)s!).UnsubscribeWindow();
	}

	/// <summary>
	/// Makes a text box that takes a placeholder and a length limit and is bound two-way to the
	/// given workspace property. The placeholder also serves as the accessible name, and the
	/// binding handle is added to _bindings.
	/// </summary>
	private TextBox Editor(string name, string property, string placeholder, double width, int limit)
	{
		TextBox editor = new()
		{
			Name = name,
			PlaceholderText = placeholder,
			Width = width,
			FontSize = 12d,
			Padding = new Thickness(6d, 4d),
			MaxLength = limit,
		};
		AutomationProperties.SetName(editor, placeholder);
		_bindings.Add(editor.Bind(TextBox.TextProperty, new Binding(property) { Mode = BindingMode.TwoWay }));
		return editor;
	}

	private void OnWindowOpened(object? sender, EventArgs args)
	{
		// The window can open without being active; in that case focus waits for the IsActive
		// change handled below.
		if (_window is { IsActive: true })
		{
			FocusHostOnce();
		}
	}

	private void OnWindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
	{
		// Every other property change is ignored, and only a change that leaves the window active
		// leads to a focus attempt.
		if (args.Property == Window.IsActiveProperty && _window is { IsActive: true })
		{
			FocusHostOnce();
		}
	}

	/// <summary>
	/// The handlers are removed before any check runs, so focus is tried at most once for each
	/// subscription, even if the checks below fail. The host box is focused only when the view is
	/// not disposed, the window is visible and has a platform implementation, the host box is
	/// enabled, and the host box still sits in that same window.
	/// </summary>
	private void FocusHostOnce()
	{
		Window? window = _window;
		UnsubscribeWindow();
		if (!_disposed && window is { IsVisible: true, PlatformImpl: not null } && _host.IsEffectivelyEnabled &&
			ReferenceEquals(TopLevel.GetTopLevel(_host), window))
		{
			_host.Focus(NavigationMethod.Tab);
		}
	}

	/// <summary>
	/// Safe to call more than once; with no window it only sets _window to null again.
	/// </summary>
	private void UnsubscribeWindow()
	{
		if (_window is not null)
		{
			_window.Opened -= OnWindowOpened;
			_window.PropertyChanged -= OnWindowPropertyChanged;
		}
		_window = null;
	}

	private static SettingsGroup Group(string header) => new()
	{
		Header = header,
		Margin = new Thickness(0d, 0d, 0d, 15d),
		Spacing = 0d,
		Padding = new Thickness(0d, 6d, 0d, 0d),
		HeaderTemplate = Header(FontWeight.Bold),
	};

	/// <summary>
	/// Each expander starts expanded, so its cards are visible as soon as the dialog appears.
	/// </summary>
	private static SettingsExpander Expander(string name, string title, string description, string geometry) => new SshSettingsExpander
	{
		Name = name,
		Header = title,
		Description = description,
		IsExpanded = true,
		Margin = new Thickness(0d, 2d, 0d, 0d),
		HeaderIcon = Icon(geometry),
		HeaderTemplate = Header(FontWeight.Normal),
		DescriptionTemplate = Description(2d),
	};

	/// <summary>
	/// The icon is optional; without geometry the card has no header icon. Cards have only a top
	/// border and no corner radius, so stacked cards inside an expander read as rows divided by
	/// lines.
	/// </summary>
	private static SettingsCard Card(string name, string title, string description, Control content, string? geometry = null)
	{
		SettingsCard card = new SshSettingsCard
		{
			Name = name,
			Header = title,
			Description = description,
			Content = content,
			IsWrapped = false,
			Padding = new Thickness(12d),
			BorderThickness = new Thickness(0d, 1d, 0d, 0d),
			CornerRadius = default,
			HeaderTemplate = Header(FontWeight.Normal),
			DescriptionTemplate = Description(),
		};
		card.Classes.Add("ssh-settings-card");
		if (geometry is not null)
		{
			card.HeaderIcon = Icon(geometry);
		}
		// These three resource brushes are applied again in OnApplyTemplate by
		// ApplyMeasuredPalette.
		card.UseResource(TemplatedControl.BackgroundProperty, "PelrelorCanvasBrush");
		card.UseResource(TemplatedControl.BorderBrushProperty, "PelrelorRaisedBrush");
		card.UseResource(TemplatedControl.ForegroundProperty, "PelrelorTextBrush");
		return card;
	}

	private static void ApplyMeasuredPalette(TemplatedControl control)
	{
		control.UseResource(TemplatedControl.BackgroundProperty, "PelrelorCanvasBrush");
		control.UseResource(TemplatedControl.BorderBrushProperty, "PelrelorRaisedBrush");
		control.UseResource(TemplatedControl.ForegroundProperty, "PelrelorTextBrush");
	}

	private sealed class SshSettingsCard : SettingsCard
	{
		/// <summary>
		/// Returning the base type lets these subclasses use the theme styles written for
		/// SettingsCard.
		/// </summary>
		protected override Type StyleKeyOverride => typeof(SettingsCard);

		protected override void OnApplyTemplate(TemplateAppliedEventArgs args)
		{
			base.OnApplyTemplate(args);
			// Runs after the base template is applied, so the palette set here comes after
			// whatever template application did to these properties.
			ApplyMeasuredPalette(this);
		}
	}

	private sealed class SshSettingsExpander : SettingsExpander
	{
		protected override Type StyleKeyOverride => typeof(SettingsExpander);

		protected override void OnApplyTemplate(TemplateAppliedEventArgs args)
		{
			base.OnApplyTemplate(args);
			ApplyMeasuredPalette(this);
		}
	}

	/// <summary>
	/// Draws the path at 18 by 18, scaled uniformly, and does not take pointer input, so clicks go
	/// through to the header.
	/// </summary>
	private static Control Icon(string geometry)
	{
		Path path = new() { Data = Geometry.Parse(geometry), Width = 18d, Height = 18d, Stretch = Stretch.Uniform, IsHitTestVisible = false };
		path.UseResource(Shape.FillProperty, "PelrelorTextBrush");
		return path;
	}

	/// <summary>
	/// Each template shows the header value's ToString in a 12-point text block; a null value gives
	/// empty text.
	/// </summary>
	private static FuncDataTemplate<object?> Header(FontWeight weight) => new((value, _) =>
	{
		TextBlock text = new() { Text = value?.ToString(), FontSize = 12d, FontWeight = weight };
		text.UseResource(TextBlock.FontFamilyProperty, "PelrelorUiFont");
		return text;
	});

	/// <summary>
	/// topInset adds space above the description. Expanders pass 2 and cards use the default of 0.
	/// </summary>
	private static FuncDataTemplate<object?> Description(double topInset = 0d) => new((value, _) =>
	{
		TextBlock text = new() { Text = value?.ToString(), FontSize = 11d, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0d, topInset, 0d, 0d) };
		text.UseResource(TextBlock.FontFamilyProperty, "PelrelorUiFont");
		text.UseResource(TextBlock.ForegroundProperty, "PelrelorSettingsDescriptionBrush");
		return text;
	});

	/// <summary>
	/// The gradient runs from left to right across the brush's bounds. With opacity 0.05, the whole
	/// brush, both stops included, is drawn at 5 percent opacity.
	/// </summary>
	private static LinearGradientBrush Gradient(string first, string last, double opacity) => new()
	{
		StartPoint = new RelativePoint(0d, 0d, RelativeUnit.Relative),
		EndPoint = new RelativePoint(1d, 0d, RelativeUnit.Relative),
		Opacity = opacity,
		GradientStops = [new GradientStop(Color.Parse(first), 0d), new GradientStop(Color.Parse(last), 1d)],
	};

	/// <summary>
	/// Does no loading; it only enforces the UI thread, a view that is not disposed and a token
	/// that is not cancelled, then returns a completed task.
	/// </summary>
	public Task InitializeAsync(CancellationToken cancellationToken = default)
	{
		Dispatcher.UIThread.VerifyAccess();
		ObjectDisposedException.ThrowIf(_disposed, this);
		cancellationToken.ThrowIfCancellationRequested();
		return Task.CompletedTask;
	}

	public ValueTask DisposeAsync()
	{
		Dispatcher.UIThread.VerifyAccess();
		// A second call returns at once, so disposal runs only once.
		if (_disposed)
		{
			return ValueTask.CompletedTask;
		}
		_disposed = true;
		CloseRequested = null;
		UnsubscribeWindow();
		// The bindings are disposed before the password is cleared. Otherwise the two-way binding
		// would write the empty text back to the workspace's Password.
		foreach (IDisposable binding in _bindings)
		{
			binding.Dispose();
		}
		_bindings.Clear();
		DataContext = null;
		_password.Text = string.Empty;
		// The IsEnabled binding is already gone at this point, so this value stays in place and
		// keeps the field column disabled.
		_fields.IsEnabled = false;
		return ValueTask.CompletedTask;
	}
}
