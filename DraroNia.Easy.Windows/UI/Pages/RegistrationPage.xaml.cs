/*
 * Runs sign-up as two steps inside one page. On load it shows a MyDataPage in register mode. When
 * that page's Next fires, the user is registered, a token is fetched and stored, and a
 * MyProductsPage replaces the content. The products page's Next posts the profile using the stored
 * token and then navigates to the profile page. While sign-up is in progress, pressing back or
 * closing the main window clears the stored token; each step logs failures instead of throwing.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json.Linq;
using DraroNia.Easy.Windows.UI.Controls.My;
using DraroNia.PC;
using DraroNia.Portable.ADT;
using DraroNia.Portable.ADT.Fallible;
using DraroNia.Portable.Extensions;
using DraroNia.Portable.Log;
using DraroNia.Portable.POD;
using DraroNia.Portable.Server;
using DraroNia.Portable.UI.Controller;
using DraroNia.Portable.UI.Model;
using DraroNia.Portable.UI.Model.Pages;

namespace DraroNia.Easy.Windows.UI.Pages
{
    /// <summary>
    /// Interaction logic for RegistrationPage.xaml
    /// </summary>
    public sealed partial class RegistrationPage : CrossPage, IConfirmationPage
    {
        public RegistrationPage()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Assigning Content replaces whatever the XAML placed in the page with the data form.
            var dataPage = new MyDataPage();
            Content = dataPage;

            dataPage.FormKind = FormKind.Register;
            dataPage.NextClicked += DataNextClicked;
            // Privacy starts false for a new registration.
            dataPage.User.Privacy = false;

            App.Current.OnMainWindow(parent => {
                parent.PreviewBackClick += (s, ev) => TokenUtils.Clear();
                parent.Closing += OnParentClosing;
            });
        }

        /// <summary>
        /// Leaving the page ends the sign-up, however it is left: closing the window no longer clears
        /// the token.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            App.Current.OnMainWindow(parent => parent.Closing -= OnParentClosing);
        }

        /// <summary>
        /// Kept as a named static method so the same delegate can be removed both in Page_Unloaded
        /// and once sign-up finishes.
        /// </summary>
        private static void OnParentClosing(object sender, EventArgs e)
        {
            TokenUtils.Clear();
        }

        private async void DataNextClicked(object sender, MyDataPage.UserDataEventArgs e)
        {
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the continuation needs
                // because it assigns Content.
                var result = 
                    await GetAndStoreToken(e.User, e.FormKind).ConfigureAwait(true);
                // On failure the error and its codes are logged and the data form stays shown. On
                // success the products step replaces it.
                result.CaseAction(
                    (error, codes) => Logger.E(LogTag.UI, codes, error),
                    success => {
                        var products = new MyProductsPage {FormKind = FormKind.Register};
                        // FormKind is assigned both when the page is built and again when it
                        // raises Loaded.
                        products.Loaded += (s, ev) => products.FormKind = FormKind.Register;
                        Content = products;
                        products.NextClicked += ProductsNextClicked;
                    });
            }
            catch (HttpRequestException exception)
            {
                // Only HttpRequestException is caught here. Because the method is async void, any
                // other exception is raised on the UI context.
                Logger.E(LogTag.UI, exception);
            }
        }

        private async void ProductsNextClicked(object sender, MyDataPage.UserDataEventArgs e)
        {
            try
            {
                // Chains the stored token into a POST of the user to users/myprofile and reduces a
                // successful response to Unit.
                var result = 
                    await TokenUtils.Retrieve()
                        .SelectMany(
                            token => "users/myprofile".PostJSONRoundtrip(
                                e.User.ToJObject(), Lang, CancellationToken.None, token)
                         , (token, success) => Unit.Instance)
                    .ConfigureAwait(true);
                // The success branch runs inside OnMainWindow, and the Task returned by Case is
                // awaited so this handler finishes after it.
                await result.Case(
                        (error, codes) => Logger.E(LogTag.UI, codes, error),
                        success => App.Current.OnMainWindow(
                         async parent => {
                             // Sign-up is done: closing the window from now on keeps the token.
                             parent.Closing -= OnParentClosing;
                             Content = null; // This is done to unload the RegistrationPage
                             // The page has to be unloaded before this navigation runs.
                             await App.Current.NavigateToAsync(NavigationPage.MyProfile);
                         }));
            }
            catch (HttpRequestException exception)
            {
                Logger.E(LogTag.UI, exception);
            }
        }

        /// <summary>
        /// This is the full culture name, for example "en-US", which differs from the two-letter
        /// "en" stored in user.Lang.
        /// </summary>
        private static string Lang => CultureInfo.CurrentUICulture.ToString();

        /// <summary>
        /// For Register, it posts the user to auth/local/register, then fetches users/token, parses
        /// it with TryGetToken and stores it. For Edit, it only posts the profile with the existing
        /// token. Any other FormKind throws.
        /// </summary>
        private static Task<Fallible<Unit>> GetAndStoreToken(
            User user, FormKind formKind)
        {
            user.Lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            switch (formKind)
            {
                case FormKind.Register:
                    // A caller-supplied RegisteredFrom is kept, and only a blank one gets the
                    // default.
                    if (string.IsNullOrWhiteSpace(user.RegisteredFrom))
                    {
                        user.RegisteredFrom = "branolio-windows";
                    }

                    return "auth/local/register".PostJSONRoundtrip(user.ToJObject(), Lang)
                        .SelectMany(success => "users/token".GetRoundtrip(Lang), (success, tokenString) => new { success, tokenString })
                        .SelectMany(a => a.tokenString.TryGetToken(), (a, token) => Unit.Instance.InjectCode(() => TokenUtils.Store(token)));
                case FormKind.Edit:
                    return TokenUtils.Retrieve()
                        .SelectMany(
                            token => "users/myprofile".PostJSONRoundtrip(
                                user.ToJObject(), Lang, CancellationToken.None, token)
                         , (token, success) => Unit.Instance);
                default:
                    throw new ArgumentOutOfRangeException(nameof(formKind));
            }
        }

        /// <summary>
        /// This is false after sign-up sets Content to null, or whenever the content is not a
        /// ProfilePage.
        /// </summary>
        public bool HasPendingChanges => Content is ProfilePage page && page.HasPendingChanges;
    }
}
