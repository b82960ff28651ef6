// Stands in for the HERE account sign-in library (HERE.Account, HERE.Account.Phone,
// HERE.Account.Exceptions). Plain: asking for the sign-in page signs a local account in at once
// and raises the account events; signing out clears it. The sign-in is kept in the phone store
// between launches, as the library keeps it. Nothing leaves the phone.
namespace HERE.Account
{
    using System;
    using System.IO.IsolatedStorage;
    using System.Threading;
    using System.Threading.Tasks;
    using HERE.Account.Exceptions;

    /// <summary>
    /// How an account was signed in.
    /// </summary>
    public enum SignInType
    {
        Interactive
    }

    /// <summary>
    /// A signed-in account.
    /// </summary>
    public interface IAccount
    {
        string UserId { get; }
        string Token { get; }
        string UserCountry { get; }
    }

    /// <summary>
    /// The account kept on this phone.
    /// </summary>
    internal class LocalAccount : IAccount
    {
        public string UserId { get { return "local-user"; } }
        public string Token { get { return "local-token"; } }
        public string UserCountry { get { return System.Globalization.RegionInfo.CurrentRegion.ThreeLetterISORegionName; } }
    }

    /// <summary>
    /// The sign-in state and its events.
    /// </summary>
    public class AccountService
    {
        /// <summary>
        /// The phone-store setting that keeps whether the local account is signed in.
        /// </summary>
        private const string SignedInKey = "HERE.Account.SignedIn";

        /// <summary>
        /// Raised with the new account (null after signing out).
        /// </summary>
        public event EventHandler<IAccount> AccountChanged;

        /// <summary>
        /// Raised when an account signs in.
        /// </summary>
        public event EventHandler<SignInType> SignedIn;

        /// <summary>
        /// Gets the signed-in account, or null: read from the phone store, so an emptied store has none.
        /// </summary>
        public IAccount SignedInAccount
        {
            get
            {
                IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
                return settings.Contains(SignedInKey) && (bool)settings[SignedInKey] ? new LocalAccount() : null;
            }
        }

        /// <summary>
        /// Gets whether an account is signed in (its token never expires here).
        /// </summary>
        public bool IsSignedInWithValidToken
        {
            get { return this.SignedInAccount != null; }
        }

        /// <summary>
        /// Renews the token of the signed-in account; throws NotSignedInException when there is none.
        /// </summary>
        public Task SilentSignInAsync()
        {
            if (this.SignedInAccount == null)
            {
                return Task.FromException(new NotSignedInException());
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Signs the account out and raises AccountChanged.
        /// </summary>
        public Task SignOutAsync(CancellationToken cancellationToken)
        {
            this.Keep(false);
            if (this.AccountChanged != null)
            {
                this.AccountChanged(this, null);
            }

            return Task.CompletedTask;
        }

        internal void SignInLocally()
        {
            this.Keep(true);
            if (this.SignedIn != null)
            {
                this.SignedIn(this, SignInType.Interactive);
            }

            if (this.AccountChanged != null)
            {
                this.AccountChanged(this, this.SignedInAccount);
            }
        }

        /// <summary>
        /// Keeps the sign-in in the phone store.
        /// </summary>
        private void Keep(bool signedIn)
        {
            IsolatedStorageSettings.ApplicationSettings[SignedInKey] = signedIn;
            IsolatedStorageSettings.ApplicationSettings.Save();
        }
    }
}

namespace HERE.Account.Exceptions
{
    using System;

    /// <summary>The terms of use are not accepted yet.</summary>
    public class TermsAcceptanceRequiredException : Exception
    {
    }

    /// <summary>The stored refresh token has expired.</summary>
    public class RefreshTokenExpiredException : Exception
    {
    }

    /// <summary>No account is signed in.</summary>
    public class NotSignedInException : Exception
    {
    }

    /// <summary>The account service could not be reached.</summary>
    public class NetworkException : Exception
    {
    }

    /// <summary>The service is not offered in the user's country.</summary>
    public class EmbargoedCountryException : Exception
    {
    }
}

namespace HERE.Account.Phone
{
    using System.Threading.Tasks;
    using System.Windows.Navigation;
    using HERE.Account.Exceptions;
    using Microsoft.Phone.Controls;

    /// <summary>
    /// The library's pages.
    /// </summary>
    public enum AccountPages
    {
        SignIn,
        ConnectToHereAccount
    }

    /// <summary>
    /// Entry point of the sign-in library on the phone.
    /// </summary>
    public static class AccountManager
    {
        private static readonly AccountService accountService = new AccountService();

        /// <summary>
        /// Gets the account service.
        /// </summary>
        public static AccountService AccountService
        {
            get { return accountService; }
        }

        /// <summary>
        /// The account of the China variant: the signed-in account, or null.
        /// </summary>
        public static Task<IAccount> GetChinaOfflineUserAccount()
        {
            return Task.FromResult(accountService.SignedInAccount);
        }

        /// <summary>
        /// Asks for a new sign-in after the refresh token expired at start.
        /// </summary>
        public static void HandleStartupSilentSignInRefreshTokenExpired(RefreshTokenExpiredException e, PhoneApplicationFrame frame)
        {
            accountService.SignInLocally();
        }

        /// <summary>
        /// Shows the sign-in page: signs the local account in.
        /// </summary>
        public static void ShowSignIn(bool isSignedIn, PhoneApplicationFrame frame)
        {
            accountService.SignInLocally();
        }

        /// <summary>
        /// Opens one of the library's pages: both sign the local account in.
        /// </summary>
        public static void NavigateToPage(AccountPages page, NavigationService navigationService, object parameter = null)
        {
            accountService.SignInLocally();
        }
    }
}
