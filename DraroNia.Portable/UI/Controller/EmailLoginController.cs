/*
 * Drives the log-in form. The constructor wires the boxes, button and link to the handlers.
 * LoginAsync checks the fields, posts the credentials and asks for a token; when all steps succeed
 * it stores the token and opens Home. ForgottenAsync sends the typed e-mail for a password reset,
 * and every failure in either path is logged as an error with a code.
 */
using System;
using System.Threading.Tasks;
using DraroNia.Portable.ADT.Fallible;
using DraroNia.Portable.Log;
using DraroNia.Portable.Properties;
using DraroNia.Portable.Server;
using DraroNia.Portable.UI.Model;
using DraroNia.Portable.UI.Model.Controls;
using Newtonsoft.Json.Linq;

namespace DraroNia.Portable.UI.Controller
{
    /// <summary>
    /// The log-in form: e-mail and password sent to the server, the token kept, then Home.
    /// </summary>
    public sealed class EmailLoginController
    {
        private readonly IApplication app;
        private readonly IHintedTextBox email;
        private readonly IHintedTextBox password;
        private readonly IButton login;
        private readonly ICheckBox remember;
        private readonly ILabel forgotten;
        private readonly IControl busy;

        /// <param name="page">The page that shows the form, named in the log.</param>
        /// <param name="busy">Shown while the server is asked, where the platform has one.</param>
        public EmailLoginController(IApplication app, object page, IHintedTextBox email, IHintedTextBox password,
            IButton login, ICheckBox remember, ILabel forgotten, IControl busy = null)
        {
            this.app = app;
            this.email = email;
            this.password = password;
            this.login = login;
            this.remember = remember;
            this.forgotten = forgotten;
            this.busy = busy;
            Logger.D(LogTag.Pages, "Log-in form on {0}", page);

            forgotten.Text = Loc.Forgot_your_password;
            // Both Next and Enter in the e-mail box move focus to the password, and Enter in the
            // password box logs in like the button.
            email.Next += (s, e) => password.FocusText();
            email.Enter += (s, e) => password.FocusText();
            password.Enter += Login;
            login.Click += Login;
            forgotten.Click += Logger.SafeWrapAsync(ForgottenAsync);
            // The busy control is optional; every use of it checks for null.
            if (busy != null) busy.BoolVisibility = false;
        }

        /// <summary>
        /// Bridges the event handlers to LoginAsync; async void is what the EventHandler signature
        /// allows.
        /// </summary>
        private async void Login(object sender, EventArgs e)
        {
            await LoginAsync();
        }

        public async Task LoginAsync()
        {
            // A box whose IsDefault is true counts as empty. The password is only checked for
            // being empty, so spaces are accepted and sent untrimmed, while the e-mail is trimmed.
            if (email.IsDefault || password.IsDefault || string.IsNullOrWhiteSpace(email.Text) || string.IsNullOrEmpty(password.Text))
            {
                await Logger.E(LogTag.UI, ErrorCode.CredentialProblem, Loc.Fill_in_e_mail_and_password);
                return;
            }

            // The button stays disabled until the finally block, so a second click cannot start
            // another log-in while one runs.
            login.IsEnabled = false;
            if (busy != null) busy.BoolVisibility = true;
            try
            {
                var body = new JObject { { "email", email.Text.Trim() }, { "password", password.Text } };
                // The token request is sent with no bearer token, through the same shared handler
                // and cookie container as the log-in post.
                var result = await "auth/local".PostJSONRoundtrip(body, app.Lang)
                    .SelectMany(_ => "users/token".GetRoundtrip(app.Lang), (_, json) => json)
                    .SelectMany(json => json.TryGetToken(), (json, token) => token);
                await result.Case(
                    (error, code) => Logger.E(LogTag.UI, code ?? ErrorCode.CredentialProblem, error),
                    token =>
                    {
                        // A null IsChecked counts as not remembered.
                        app.StoreToken(token, remember.IsChecked == true);
                        return app.NavigateToAsync(NavigationPage.HOME);
                    });
            }
            finally
            {
                login.IsEnabled = true;
                if (busy != null) busy.BoolVisibility = false;
            }
        }

        /// <summary>
        /// Asks the server to mail a password reset link to the e-mail typed in.
        /// </summary>
        private async Task ForgottenAsync()
        {
            // Only the e-mail is needed here; on success the link's text is replaced with the
            // confirmation.
            if (email.IsDefault || string.IsNullOrWhiteSpace(email.Text))
            {
                await Logger.E(LogTag.UI, ErrorCode.CredentialProblem, Loc.Fill_in_e_mail);
                return;
            }
            (await "auth/forgot-password".PostJSONRoundtrip(new JObject { { "email", email.Text.Trim() } }, app.Lang))
                .CaseAction((error, code) => Logger.E(LogTag.UI, code ?? ErrorCode.Unknown, error),
                    _ => forgotten.Text = Loc.Password_reset_e_mail_sent);
        }
    }
}
