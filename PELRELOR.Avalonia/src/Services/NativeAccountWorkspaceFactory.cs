using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using PELRELOR.Avalonia.ViewModels;
using PELRELOR.Avalonia.Views;
using PELRELOR.Contracts.UI;
using PELRELOR.ViewModel.Accounts;
using Lantevel.Client.Api;

namespace PELRELOR.Avalonia.Services;

/// <summary>Builds a native account/store surface for the current UI session.</summary>
public sealed class NativeAccountWorkspaceFactory
{
	private readonly OnlineAccountVM _account;
	private readonly CreditCommerceService _commerce;
	private readonly IProjectApiService _profiles;
	private readonly IUiDispatcher _dispatcher;

	public NativeAccountWorkspaceFactory(
		OnlineAccountVM account,
		CreditCommerceService commerce,
		IProjectApiService profiles,
		IUiDispatcher dispatcher)
	{
		_account = account;
		_commerce = commerce;
		_profiles = profiles;
		_dispatcher = dispatcher;
	}

	public NativeAccountView Create(
		NativeAccountTab initialTab = NativeAccountTab.Store,
		Func<Uri, Task<bool>>? openBrowser = null)
	{
		// The view model is created here and the balance refresh runs here, so both need the UI
		// thread. Calling from any other thread throws.
		if (!_dispatcher.CheckAccess())
			throw new InvalidOperationException("Account workspace construction belongs to the UI dispatcher.");

		return new NativeAccountView(new AccountCommerceVM(
			_account, _commerce, _profiles, _dispatcher, openBrowser ?? OpenBrowserAsync), initialTab, null);
	}

	internal Task<bool> RefreshBalanceAsync(
		CommerceAccountSession session,
		Func<bool> isCurrent)
	{
		if (!_dispatcher.CheckAccess())
			throw new InvalidOperationException("Account operations belong to the UI dispatcher.");
		// There is no cancellation token, so isCurrent is what decides whether a late result for
		// an old session is still applied.
		return AccountBalanceRefresh.RefreshAsync(_account, _profiles, session, isCurrent, CancellationToken.None);
	}

	/// <summary>
	/// Paddle completes the actual credit charge on its hosted checkout. The native
	/// workspace must not invent PELRELOR's private /buy payload as a browser URL, or the
	/// customer sees a non-existent Paddle success page instead of the hosted form.
	/// </summary>
	private static Task<bool> OpenBrowserAsync(Uri uri)
	{
		// Only https on the default port, with no user info and this exact IDN host, is opened.
		// Any other URI returns false and does not start a process.
		if (uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort ||
		    uri.IdnHost != "pay.paddle.io" || !string.IsNullOrEmpty(uri.UserInfo))
		{
			return Task.FromResult(false);
		}
		try
		{
			// With shell execute the platform's default handler opens the URI. Any failure to
			// start it is reported as false instead of being thrown.
			Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
			return Task.FromResult(true);
		}
		catch (Exception)
		{
			return Task.FromResult(false);
		}
	}
}
