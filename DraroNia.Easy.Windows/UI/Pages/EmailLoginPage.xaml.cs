/*
 * Sets up the e-mail sign-in page. The constructor hands the app, the page and the XAML email,
 * password, login button, remember box and forgotten text, each wrapped in a My adapter, to an
 * EmailLoginController, with null as the last argument. On load, the central column is widened so
 * the remember row fits.
 */
using System;
using System.Linq;
using DraroNia.Easy.Windows.UI.Controls.My;
using DraroNia.Portable.ADT;
using DraroNia.Portable.ADT.Fallible;
using DraroNia.Portable.Extensions;
using DraroNia.Portable.Log;
using DraroNia.Portable.Server;
using DraroNia.Portable.UI.Controller;
using DraroNia.PC;
using DraroNia.Portable.POD;

namespace DraroNia.Easy.Windows.UI.Pages
{
    /// <summary>
    /// Interaction logic for EmailLoginPage.xaml
    /// </summary>
    public sealed partial class EmailLoginPage : CrossPage
    {
        public EmailLoginPage()
        {
            InitializeComponent();

            new EmailLoginController(App.Current,
                this,
                new MyHintedTextBox(email), 
                new MyHintedTextBox(password), 
                new MyButton(loginButton),
                new MyCheckBox(rememberCheckBox),
                new MyTextBlock(forgotten), 
                null);
        }

        private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // The width is the larger of 325 and the measured rememberGrid width. For example, an
            // ActualWidth of 280 gives 325 and an ActualWidth of 410 gives 410.
            centralColumn.Width = new System.Windows.GridLength(Math.Max(325, rememberGrid.ActualWidth));
        }
    }
}
