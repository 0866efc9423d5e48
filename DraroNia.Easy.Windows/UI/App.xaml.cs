/*
 * Starts the program and acts as the IApplication object that code such as UserController calls
 * back into. On startup it routes log messages to message boxes, copies the server and update
 * settings into static holders, applies the saved culture and picks the first page by whether a
 * token can be retrieved. Navigation requests from that code run through OnMainWindow, so they
 * reach the window on the UI thread. StoreToken records whether the token is remembered, and
 * OnExit reads that flag.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using DraroNia.Easy.Windows.UI.Pages;
using DraroNia.PC;
using DraroNia.PC.Native;
using DraroNia.PC.ToolUpdate;
using DraroNia.Portable.ADT.Fallible;
using DraroNia.Portable.Log;
using DraroNia.Portable.Properties;
using DraroNia.Portable.Server;
using DraroNia.Portable.UI.Model;

namespace DraroNia.Easy.Windows.UI {
    /// <summary>
    /// The program's start: logging, language, servers, then the main window on Home when a token
    /// is stored, else on the Login page.
    /// </summary>
    public sealed partial class App : IApplication {
        /// <summary>
        /// False when the user logged in without "remember me": the token is cleared on exit.
        /// </summary>
        private bool rememberToken = true;

        public static new App Current => (App) Application.Current;

        public string Lang => global::DraroNia.Easy.Windows.Properties.Settings.Default.Language;

        protected override void OnStartup(StartupEventArgs e) {
            base.OnStartup(e);
            // Log messages reach the user through Dispatcher.Invoke, so the box opens on the UI
            // thread whatever thread logged. The Error level gets the error icon; every other
            // level gets the information icon.
            PCLogging.SetupLogger(null, (message, level) => Dispatcher.Invoke(() =>
                MessageBox.Show(message, Invariant.DraroNia, MessageBoxButton.OK,
                    level == LogLevel.Error ? MessageBoxImage.Error : MessageBoxImage.Information)));

            var settings = global::DraroNia.Easy.Windows.Properties.Settings.Default;
            // These statics are filled before any page is created, so requests and update checks
            // made by pages see these values.
            HttpClientExtensions.BaseAddress = new Uri(settings.ServerAddress);
            HttpClientExtensions.UserAgent = NativeMethods.GetUserAgent();
            UpdateStateExtensions.Scheme = settings.UpdateScheme;
            UpdateStateExtensions.Server = settings.UpdateServer;
            UpdateStateExtensions.Port = settings.UpdatePort;

            var window = new MainWindow();
            MainWindow = window;
            // The culture is applied before the first page is created.
            SettingsPage.SetCulture(settings.Language, window);
            // Only whether a token can be retrieved is checked here; the token is not tested
            // against the server.
            if (TokenUtils.Retrieve().IsFailure) {
                window.Navigate<LoginPage>();
            } else {
                window.Navigate<MainPage>();
            }
            window.Show();
        }

        protected override void OnExit(ExitEventArgs e) {
            // The flag is set by StoreToken. A login without "remember me" therefore lasts only
            // until the program exits.
            if (!rememberToken) {
                TokenUtils.Clear();
            }
            base.OnExit(e);
        }

        /// <summary>
        /// Runs the action on the UI thread with the main window, or null before there is one.
        /// </summary>
        public Task OnMainWindow(Action<MainWindow> action) {
            // InvokeAsync queues the action on the UI thread. The returned task completes once the
            // action has run.
            return Dispatcher.InvokeAsync(() => action(MainWindow as MainWindow)).Task;
        }

        public Task NavigateToAsync(NavigationPage page) {
            return OnMainWindow(window => {
                // Login and Home also reset the right-hand menu. Any value not named here goes to
                // Home.
                switch (page) {
                    case NavigationPage.Login:
                        window.Navigate<LoginPage>();
                        window.rightMenu.Reset();
                        break;
                    case NavigationPage.MyProfile:
                        window.Navigate<MyProfilePage>();
                        break;
                    default:
                        window.Navigate<MainPage>();
                        window.rightMenu.Reset();
                        break;
                }
            });
        }

        public Task ModelListFetchError(string error, ErrorCode? code) {
            // A missing code is reported as AssetDataNotFound.
            return Logger.E(LogTag.UI, code ?? ErrorCode.AssetDataNotFound, "Cannot get the list of models: {0}", error);
        }

        public Fallible<string> RetrieveToken() => TokenUtils.Retrieve();

        public void StoreToken(string token, bool remember) {
            // The token is always stored. The remember flag only decides whether OnExit clears it.
            TokenUtils.Store(token);
            rememberToken = remember;
        }
    }
}
