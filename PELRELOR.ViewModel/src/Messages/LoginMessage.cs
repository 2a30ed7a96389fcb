/*
 * Message types for the login flow: a login request naming a provider, login state flags, a retry
 * signal, and user cash updates. UpdateUserStatus gives every instance a rising Sequence, so a
 * receiver can keep the highest one accepted and drop updates that arrive late.
 */
namespace PELRELOR.ViewModel.Messages
{
    public class LoginMessage
    {
        public string Provider { get; set; }

        public LoginMessage() { }
        public LoginMessage(string provider)
        {
            Provider = provider;
        }
    }

    public class UpdateLoginStatusMessage
    {
        public bool IsLoggedIn { get; }

        public UpdateLoginStatusMessage(bool isLoggedIn)
        {
            IsLoggedIn = isLoggedIn;
        }
    }

    public class LoginStatusChangedMessage
    {
        public UserDto User { get; }
        public bool IsLoggedIn => User != null;
        public string UserName => User?.UserName ?? string.Empty;

        public LoginStatusChangedMessage(UserDto user)
        {
            User = user;
        }
    }

    public sealed class LoginRetryRequiredMessage
    {
        public LoginRetryRequiredMessage() { }
    }

    public class UpdateUserStatus
    {
        /// <summary>
        /// Shared by all instances; Interlocked.Increment makes Sequence values unique across
        /// threads, starting at 1.
        /// </summary>
        private static long nextSequence;

        public long Sequence { get; } = System.Threading.Interlocked.Increment(ref nextSequence);
        public decimal Cash { get; }
        public UserDto User { get; }
        public ulong? AccountId { get; }
        public object Origin { get; }

        public UpdateUserStatus(decimal cash) : this(cash, null)
        {
        }

        public UpdateUserStatus(decimal cash, UserDto user, object origin = null)
        {
            Cash = cash;
            User = user;
            AccountId = user?.Id;
            Origin = origin;
        }

        /// <summary>
        /// A null User means the update is for everyone. Otherwise the user must be == User and its
        /// current Id must equal AccountId, the Id read at construction.
        /// </summary>
        public bool IsFor(UserDto user)
        {
            return User == null || User == user && AccountId == user?.Id;
        }

        /// <summary>
        /// Compare-and-swap loop that raises observed to Sequence only while Sequence is larger,
        /// retrying with whatever another thread wrote. Example: observed 5 and Sequence 7 stores 7
        /// and returns true; observed 9 returns false.
        /// </summary>
        public bool TryAccept(ref long observed)
        {
            var snapshot = System.Threading.Volatile.Read(ref observed);
            while (Sequence > snapshot)
            {
                var previous = System.Threading.Interlocked.CompareExchange(ref observed, Sequence, snapshot);
                if (previous == snapshot)
                {
                    return true;
                }

                snapshot = previous;
            }

            return false;
        }
    }
}
