using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using DraroNia.Easy.Windows.UI.Pages;
using DraroNia.PC;
using DraroNia.Portable.Log;
using DraroNia.Portable.Properties;
using DraroNia.Portable.Server;
using DraroNia.Portable.UI.Model.Pages;

namespace DraroNia.Easy.Windows.UI {
    /// <summary>
    /// The window: a title bar with Back and the menu button, and one page at a time below it.
    /// </summary>
    public sealed partial class MainWindow {
        /// <summary>
        /// The pages that Back returns to; Home, Login and the page after a finished sign-up start it anew.
        /// </summary>
        private readonly Stack<CrossPage> history = new Stack<CrossPage>();
        private bool updateStopped;

        /// <summary>
        /// Raised before Back leaves the page shown; each page subscribes anew when it is shown.
        /// </summary>
        public event EventHandler PreviewBackClick = delegate { };

        public MainWindow() {
            InitializeComponent();
            SetTitle();
        }

        private CrossPage CurrentPage => pageArea.Content as CrossPage;

        /// <summary>
        /// Shows a new T, unless the page shown has unsaved changes that the user keeps; then null.
        /// </summary>
        public T Navigate<T>([CallerMemberName] string member = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
            where T : CrossPage, new() {
            Logger.G("Navigate to " + typeof(T).Name, member, file, line);
            if (!MayLeave()) {
                return null;
            }
            var page = new T();
            if (CurrentPage != null) {
                history.Push(CurrentPage);
            }
            // A page that has emptied its Content (a finished sign-up) is done: Back does not return to it.
            if (page is MainPage || page is LoginPage || CurrentPage?.Content == null) {
                history.Clear();
            }
            Show(page);
            return page;
        }

        public static bool ConfirmPageChange() {
            return MessageBox.Show(Loc.Unsaved_changes, Invariant.DraroNia, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// The session has expired: the token and cookies are dropped and the user logs in again.
        /// </summary>
        public async void Reauthenticate() {
            TokenUtils.Clear();
            HttpClientExtensions.ClearCookies();
            history.Clear();
            Show(new LoginPage());
            rightMenu.Reset();
            await Logger.E(LogTag.APP, ErrorCode.UNAUTHENTICATED_CLIENT, Loc.Session_expired);
        }

        public void SetTitle() {
            Title = titleText.Text = Loc.App_title;
        }

        public void HideMenuButton() {
            HideMenu();
            menuButton.Hide();
        }

        public void ShowMenuButton() {
            menuButton.Show();
        }

        private bool MayLeave() {
            return !(CurrentPage is IConfirmationPage page && page.HasPendingChanges) || ConfirmPageChange();
        }

        private void Show(CrossPage page) {
            HideMenu();
            PreviewBackClick = delegate { };
            pageArea.Content = page;
            backButton.Visibility = (history.Count > 0).ToVisibility();
            menuButton.Visibility = (!TokenUtils.Retrieve().IsFailure).ToVisibility();
        }

        private void HideMenu() {
            rightMenu.Visibility = Visibility.Collapsed;
            menuButton.ResetStatus();
        }

        private void MenuButton_MouseUp(object sender, MouseButtonEventArgs e) {
            rightMenu.Visibility = rightMenu.Visibility.Invert();
        }

        private void BackButton_Click(object sender, RoutedEventArgs e) {
            if (history.Count == 0 || !MayLeave()) {
                return;
            }
            PreviewBackClick(this, EventArgs.Empty);
            Show(history.Pop());
        }

        /// <summary>
        /// A running update is cancelled and waited for before the window closes.
        /// </summary>
        private async void Window_Closing(object sender, CancelEventArgs e) {
            if (updateStopped || !(CurrentPage is SettingsPage settings) || !settings.Updating) {
                return;
            }
            e.Cancel = true;
            settings.Closing = true;
            settings.Cancel();
            try {
                await settings.Join();
            } catch (OperationCanceledException ex) {
                Logger.D(LogTag.APP, ex);
            }
            updateStopped = true;
            Close();
        }
    }
}
