/*
 * Login flow: both commands share SignInAsync, and an empty code means a first attempt.
 * IsProcessing covers each attempt. Answers that neither sign in nor ask for a code fill Errors.
 * The manager is looked up at call time, and its absence throws before any state changes.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Gml.Client.Interfaces;
using Gml.Launcher.ViewModels.CaldaRio;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Splat;

namespace Gml.Launcher.ViewModels.Pages
{
    /// <summary>
    /// Sign-in with a login and password (the second-version login screen): the client manager
    /// answers with the player, or asks for the second-factor code, which
    /// <see cref="ConfirmCodeCommand"/> sends; a signed-in player opens the overview page.
    /// </summary>
    public partial class LoginPageViewModel
    {
        private ICommand? _loginCmd;
        private ICommand? _confirmCodeCommand;

        [Reactive] public partial string Login { get; set; } = string.Empty;
        [Reactive] public partial string Password { get; set; } = string.Empty;
        [Reactive] public partial string TwoFactorCode { get; set; } = string.Empty;
        [Reactive] public partial bool Is2FaVisible { get; set; }

        /// <summary>The sign-in server answers; its last known state.</summary>
        public bool IsAuthAvailable => !_backendChecker.IsOffline;

        /// <summary>
        /// The commands are created on first read and then reused.
        /// </summary>
        public ICommand LoginCmd => _loginCmd ??= ReactiveCommand.CreateFromTask(() => SignInAsync(string.Empty));
        public ICommand ConfirmCodeCommand => _confirmCodeCommand ??= ReactiveCommand.CreateFromTask(() => SignInAsync(TwoFactorCode));
        public ICommand OpenLinkCommand { get; } = ReactiveCommand.Create<string>(HfSession.OpenLink);

        private async Task SignInAsync(string code)
        {
            var manager = Locator.Current.GetService<IGmlClientManager>()
                          ?? throw new Core.Exceptions.ServiceNotFoundException(typeof(IGmlClientManager));
            IsProcessing = true;
            try
            {
                var hwid = _systemService.GetMotherboardId();
                // An empty code selects plain Auth; any other code goes through AuthWith2Fa.
                var (user, message, errors) = string.IsNullOrEmpty(code)
                    ? await manager.Auth(Login, Password, hwid)
                    : await manager.AuthWith2Fa(Login, Password, hwid, code);
                // The code prompt opens only on a first attempt without errors. A rejected code or
                // any error list goes to Errors, which falls back to the single message when
                // errors is null.
                if (user.IsAuth)
                {
                    // The page's lifetime is cancelled before the router leaves it.
                    _lifetime.Cancel();
                    _screen.Router.Navigate.Execute(new OverviewPageViewModel(_screen, user));
                }
                else if (user.Has2Fa && string.IsNullOrEmpty(code) && errors is null)
                    Is2FaVisible = true;
                else
                    Errors = new ObservableCollection<string>(errors ?? [message]);
            }
            finally
            {
                // This runs even when the manager throws, so the page never stays busy.
                IsProcessing = false;
            }
        }
    }
}
