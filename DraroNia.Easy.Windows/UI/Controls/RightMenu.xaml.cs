/*
 * Code-behind for the side menu. A mouse-up on a label navigates the main window to a page, turns
 * every label white and the chosen one gray. Logout also clears tokens and cookies. Hovering a
 * label or its rectangle swaps the rectangle fill to a red brush and keeps the old fill in Tag so
 * it can be restored on leave. Labels find their rectangle by sharing a Grid row inside panel.
 * Reset restores the main-page look without navigating.
 */
using DraroNia.Easy.Windows.UI.Pages;
using DraroNia.Portable.ADT.Maybe;
using DraroNia.Portable.Log;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
namespace DraroNia.Easy.Windows.UI.Controls
{
    /// <summary>
    /// Interaction logic for RightMenu.xaml
    /// </summary>
    public sealed partial class RightMenu : UserControl
    {
        static readonly Brush GrayBrush = Application.Current.Resources["MenuGrayBrush"] as Brush;

        public RightMenu()
        {
            InitializeComponent();
            // Shrinks the inherited font size to three quarters, e.g. 16 becomes 12.
            FontSize *= 0.75;
        }


        void Main_MouseUp(object sender, MouseButtonEventArgs e)
        {
            NavigateTo<MainPage>(sender, false);
        }

        void Diagnostics_MouseUp(object sender, MouseButtonEventArgs e)
        {
            NavigateTo<DiagnosticsPage>(sender, false);
        }

        void MyProfile_MouseUp(object sender, MouseButtonEventArgs e)
        {
            NavigateTo<MyProfilePage>(sender, false);
        }

        void Settings_MouseUp(object sender, MouseButtonEventArgs e)
        {
            NavigateTo<SettingsPage>(sender, false);
        }

        void Logout_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Tokens are cleared before navigating. Cookies are cleared later in the callback, and
            // only when navigation returns a page and sender is a Label.
            PC.TokenUtils.Clear();
            NavigateTo<LoginPage>(sender, true);
        }

        void NavigateTo<T>(object sender, bool logout = false) where T : CrossPage, new()
        {
            Logger.G("preamble");
            // The navigation and highlighting run in a callback that is handed the main window.
            App.Current.OnMainWindow(parent =>
            {
                if (parent == null) return;
                var t = parent.Navigate<T>();
                // A null page ends the callback, leaving the highlighting and cookies untouched.
                if (t == null)
                    return;
                // Clears any progress shown on the taskbar button.
                MainPage.SetProgress(parent, System.Windows.Shell.TaskbarItemProgressState.None);
                var label = sender as Label;
                if (label == null)
                    return;
                // Every label in panel is first reset to white, so that exactly one label ends up
                // gray.
                foreach (var item in LogicalTreeHelper.GetChildren(panel).OfType<Label>())
                {
                    item.Foreground = Brushes.White;
                }
                // Logging out grays mainLabel instead of the logout label itself.
                if (Equals(label, logoutLabel))
                    mainLabel.Foreground = GrayBrush;
                else
                    label.Foreground = GrayBrush;

                if (logout)
                {
                    Portable.Server.HttpClientExtensions.ClearCookies();
                }
            });
            Logger.G("run");
        }


        void Rectangle_MouseEnter(object sender, MouseEventArgs e)
        {
            var rectangle = sender as Rectangle;
            if (rectangle == null) return;
            // Rectangles in the last grid row get no hover colour and no saved Tag.
            if (Grid.GetRow(rectangle) == panel.RowDefinitions.Count - 1) return;
            // The previous fill is kept in Tag so that MouseLeave can restore it.
            rectangle.Tag = rectangle.Fill;
            rectangle.Fill = Application.Current.Resources["BranolioRedBrush"] as Brush;
        }

        void Rectangle_MouseLeave(object sender, MouseEventArgs e)
        {
            var rectangle = sender as Rectangle;
            // Without a saved Tag, as in the last row, the fill is left alone.
            if (rectangle != null && rectangle.Tag != null)
                rectangle.Fill = rectangle.Tag as Brush;
        }

        void Panel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e == null)
                throw new ArgumentNullException("e");
            // Marking the mouse-up handled stops it bubbling past the panel.
            e.Handled = true;
        }

        void Label_MouseEnter(object sender, MouseEventArgs e)
        {
            // Finds the rectangle in the label's grid row and replays the hover on it. Nothing
            // happens if sender is not a Label or no rectangle shares that row.
            sender.MaybeAs<Label>()
                .SelectMany<Label, Rectangle, Rectangle>(
                    label => GetRectangle(label),
                    (label, rectangle) => rectangle
                ).CaseAction(r => Rectangle_MouseEnter(r, e), () => { });
        }

        Maybe<Rectangle> GetRectangle(UIElement label)
        {
            // Matches on grid row only and takes the first rectangle found in that row.
            return panel.Children.OfType<Rectangle>().FirstOrDefault(i => Grid.GetRow(i) == Grid.GetRow(label)).ToMaybe();
        }

        void Label_MouseLeave(object sender, MouseEventArgs e)
        {
            // Restores the fill of the label's row rectangle, just as leaving the rectangle would.
            sender.MaybeAs<Label>()
                .SelectMany<Label, Rectangle, Rectangle>(
                    label => GetRectangle(label),
                    (label, rectangle) => rectangle
                ).CaseAction(r => Rectangle_MouseLeave(r, e), () => { });
        }

        public void Reset()
        {
            Logger.G("preamble");
            // Applies the same highlighting as navigating to the main page: all labels white and
            // mainLabel gray.
            App.Current.OnMainWindow(parent =>
            {
                MainPage.SetProgress(parent, System.Windows.Shell.TaskbarItemProgressState.None);
                foreach (var item in LogicalTreeHelper.GetChildren(panel).OfType<Label>())
                {
                    item.Foreground = Brushes.White;
                }
                mainLabel.Foreground = GrayBrush;
            });
            Logger.G("run");
        }
    }
}
