using System.Windows;

namespace DraroNia.Easy.Windows.UI.Pages {
    /// <summary>
    /// The start page of a user who is not logged in.
    /// </summary>
    public sealed partial class LoginPage : CrossPage {
        public LoginPage() {
            InitializeComponent();
        }

        private void EmailLoginButton_Click(object sender, RoutedEventArgs e) {
            App.Current.OnMainWindow(parent => parent.Navigate<EmailLoginPage>());
        }

        private void RegisterButton_Click(object sender, RoutedEventArgs e) {
            App.Current.OnMainWindow(parent => parent.Navigate<RegistrationPage>());
        }
    }
}
