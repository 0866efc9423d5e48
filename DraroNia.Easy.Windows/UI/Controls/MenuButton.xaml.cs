/*
 * Code-behind for a menu button that keeps two flags, hover (inverted) and a toggled pressed
 * state, and picks its grid background from four gradient brushes in the application resources.
 * Mouse enter and leave set the hover flag. Each mouse-up flips pressed and swaps the three
 * rectangles between the "Round" and "RoundPressed" styles. Every such change ends in
 * SetBackground, which reads both flags. ResetStatus clears both flags and restores the default
 * look.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DraroNia.Easy.Windows.UI.Controls
{
    /// <summary>
    /// Interaction logic for MenuButton.xaml
    /// </summary>
    public sealed partial class MenuButton : UserControl
    {
        bool pressed = false;
        bool inverted = false;

        /// <summary>
        /// Read once from Application.Current.Resources when the type is first used, so these keys
        /// must already be in the application resources by then.
        /// </summary>
        static readonly Brush InvertedBackground = (Brush)Application.Current.Resources["InvertedTitleGradient"];
        static readonly Brush DefaultBackground = (Brush)Application.Current.Resources["TitleGradient"];
        static readonly Brush PressedInvertedBackground = (Brush)Application.Current.Resources["PressedInvertedMenuGradient"];
        static readonly Brush PressedBackground = (Brush)Application.Current.Resources["PressedMenuGradient"];

        public MenuButton()
        {
            InitializeComponent();
        }

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Half the rendered height gives fully rounded ends, e.g. a height of 30 gives a
            // radius of 15; a height of 0 (not yet laid out) leaves the radii unchanged.
            var v = firstRectangle.ActualHeight / 2;
            if (v > 0)
                secondRectangle.RadiusX = thirdRectangle.RadiusX = firstRectangle.RadiusX = v;
        }

        void MainGrid_MouseEnter(object sender, MouseEventArgs e)
        {
            inverted = true;
            SetBackground();
        }

        void MainGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            inverted = false;
            SetBackground();
        }

        void SetBackground()
        {
            // Hover with pressed gives PressedInverted, hover alone gives Inverted, pressed alone
            // gives Pressed, and neither gives Default.
            mainGrid.Background = inverted ? pressed ? PressedInvertedBackground : InvertedBackground : pressed ? PressedBackground : DefaultBackground;
        }

        void UserControl_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Each mouse-up toggles the state, so a second click releases the button.
            pressed = !pressed;
            secondRectangle.Style = thirdRectangle.Style = firstRectangle.Style = (Style)Resources[pressed ? "RoundPressed" : "Round"];
            SetBackground();
        }

        public void Hide()
        {
            // Only the flag is cleared; the styles and background stay as they are until the next
            // mouse event or ResetStatus.
            pressed = false;
            Visibility = Visibility.Collapsed;
        }

        public void ResetStatus()
        {
            pressed = inverted = false;
            secondRectangle.Style = thirdRectangle.Style = firstRectangle.Style = (Style)Resources["Round"];
            SetBackground();
        }

        public void Show()
        {
            Visibility = Visibility.Visible;
        }
    }
}
