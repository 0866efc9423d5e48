/*
 * Presents a WPF TextBlock as an ILabel, forwarding its text and building solid brushes from ARGB
 * bytes for the foreground and background.
 */
using System.Windows.Controls;
using System.Windows.Media;
using DraroNia.Portable.UI.Model.Controls;

namespace DraroNia.Easy.Windows.UI.Controls.My
{
    public class MyTextBlock : MyFrameworkElement<TextBlock>, ILabel
    {
        public MyTextBlock(TextBlock control) : base(control) { }

        #region ILabel
        public string Text
        {
            get
            {
                return Control.Text;
            }

            set
            {
                Control.Text = value;
            }
        }

        public void SetForegroundColor(byte a, byte r, byte g, byte b)
        {
            // Each call creates a new brush; an alpha of 255 is opaque and 0 is fully transparent.
            Control.Foreground = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        }

        public void SetBackgroundColor(byte a, byte r, byte g, byte b)
        {
            Control.Background = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        }

        /// <summary>
        /// Expects a Tag to be set on the TextBlock, because a null Tag makes this getter throw.
        /// </summary>
        public string Tag { get { return Control.Tag.ToString(); } }
        #endregion
    }
}
