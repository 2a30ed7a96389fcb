/*
 * Exposes a logged-in account's name, email, picture and credit balance to a title bar, and
 * refreshes the balance when its popup opens. Changes on the account are passed on as this view
 * model's own notifications, and email and picture come from the configuration's user only while
 * logged in. A refresh runs through the injected delegate, which gets a callback reporting whether
 * its opening and session are still current. While a refresh runs, CashText shows a loading text,
 * and a later opening queues its session to refresh afterwards.
 */
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using PELRELOR.Contracts;
using PELRELOR.ViewModel.Properties;

namespace PELRELOR.Avalonia.ViewModels
{
    public sealed class TitleBarAccountVM : ObservableObject, System.IDisposable
    {
        private readonly AppConfiguration _configuration;
        /// <summary>
        /// Takes a session and a staleness check and refreshes the balance; its bool result is
        /// ignored here.
        /// </summary>
        private readonly System.Func<CommerceAccountSession, System.Func<bool>, System.Threading.Tasks.Task<bool>>
            _refreshBalance;
        private System.Threading.Tasks.Task _refreshing;
        private bool _popupOpen;
        /// <summary>
        /// Counts popup openings; each refresh keeps the count it started with, so reopening makes
        /// an older refresh stale.
        /// </summary>
        private long _opening;
        /// <summary>
        /// Session from an opening that came while a refresh was running; it is refreshed after
        /// that refresh ends if the popup is still open and the session still current.
        /// </summary>
        private CommerceAccountSession _waitingSession;
        private bool _disposed;
        private string _emailAddress = System.String.Empty;
        private string _pictureUrl = System.String.Empty;

        public TitleBarAccountVM(OnlineAccountVM account, AppConfiguration configuration,
            System.Func<CommerceAccountSession, System.Func<bool>, System.Threading.Tasks.Task<bool>> refreshBalance)
        {
            Account = account ?? throw new System.ArgumentNullException("account");
            _configuration = configuration ?? throw new System.ArgumentNullException("configuration");
            _refreshBalance = refreshBalance;

            UpdateUser();
            Account.PropertyChanged += AccountChanged;
        }

        public OnlineAccountVM Account { get; }

        public bool IsVisible
        {
            get { return !_disposed && Account.IsLoggedIn; }
        }

        public string DisplayName
        {
            get { return Account.DisplayName; }
        }

        public string EmailAddress
        {
            get { return _emailAddress; }
        }

        public string PictureUrl
        {
            get { return _pictureUrl; }
        }

        public string CashText
        {
            get
            {
                // Shows up to six decimals with trailing zeros dropped, so 12.50 gives "12.5" and
                // 3 gives "3", using the current culture's separator.
                return _refreshing != null
                    ? Resource.CreditHistory_Loading
                    : Account.CreditBalance.ToString("0.######", CultureInfo.CurrentCulture);
            }
        }

        internal System.Threading.Tasks.Task Refreshing
        {
            get { return _refreshing; }
        }

        private void UpdateUser()
        {
            UserDto user = !_disposed && Account.IsLoggedIn ? _configuration.User : null;
            SetProperty(ref _emailAddress, user?.Email ?? System.String.Empty, "EmailAddress");
            SetProperty(ref _pictureUrl, user?.PictureUrl ?? System.String.Empty, "PictureUrl");
        }

        public void PopupOpened()
        {
            if (_disposed)
            {
                return;
            }

            _popupOpen = true;
            // Incremented even when no refresh starts, so a refresh still running from an earlier
            // opening then finds itself stale.
            long opening = ++_opening;
            _waitingSession = null;

            if (_refreshBalance == null || !Account.IsLoggedIn)
            {
                return;
            }

            CommerceAccountSession session = Account.CaptureCommerceSession();
            if (session == null)
            {
                return;
            }

            if (_refreshing != null)
            {
                _waitingSession = session;
                return;
            }

            StartRefresh(opening, session);
        }

        public void PopupClosed()
        {
            _popupOpen = false;
            _waitingSession = null;
        }

        private void StartRefresh(long opening, CommerceAccountSession session)
        {
            System.Threading.Tasks.Task task = RefreshAsync(_refreshBalance, opening, session);
            // If the delegate completes synchronously, the finally block has already run, so a
            // completed task is never stored and CashText does not stay on the loading text.
            if (!task.IsCompleted)
            {
                _refreshing = task;
            }
            OnPropertyChanged("CashText");
        }

        private async System.Threading.Tasks.Task RefreshAsync(
            System.Func<CommerceAccountSession, System.Func<bool>, System.Threading.Tasks.Task<bool>> refresh,
            long opening, CommerceAccountSession session)
        {
            try
            {
                // Failures are swallowed so that the finally block always clears the pending state
                // and notifies.
                await refresh(session, () => IsCurrent(opening, session));
            }
            catch (System.Exception)
            {
            }
            finally
            {
                _refreshing = null;
                if (!_disposed)
                {
                    CommerceAccountSession waitingSession = _waitingSession;
                    _waitingSession = null;
                    if (waitingSession != null && _popupOpen && Account.IsCurrentCommerceSession(waitingSession))
                    {
                        // Uses the latest opening count, since a waiting session is only kept for
                        // the most recent opening.
                        StartRefresh(_opening, waitingSession);
                    }
                    else
                    {
                        OnPropertyChanged("CashText");
                    }
                }
            }
        }

        private bool IsCurrent(long opening, CommerceAccountSession session)
        {
            return !_disposed && _popupOpen && opening == _opening && Account.IsCurrentCommerceSession(session);
        }

        private void AccountChanged(object sender, PropertyChangedEventArgs args)
        {
            if (_disposed)
            {
                return;
            }

            switch (args.PropertyName)
            {
                case "IsLoggedIn":
                    UpdateUser();
                    OnPropertyChanged("IsVisible");
                    break;
                case "DisplayName":
                    OnPropertyChanged("DisplayName");
                    UpdateUser();
                    break;
                case "CreditBalance":
                    // While a refresh runs, the loading text stays; the refresh's finally block
                    // raises CashText when it ends.
                    if (_refreshing == null)
                    {
                        OnPropertyChanged("CashText");
                    }
                    break;
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            Account.PropertyChanged -= AccountChanged;
            // With _disposed already set, UpdateUser clears email and picture, and IsVisible now
            // reads false.
            UpdateUser();
            OnPropertyChanged("IsVisible");
        }
    }
}
