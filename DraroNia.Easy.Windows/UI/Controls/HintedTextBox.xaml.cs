/*
 * Wraps a text box and a password box, with only one visible at a time, plus a hint shown over
 * them while empty. Text, focus and the emptiness check all follow whichever box IsPassword makes
 * visible. Both boxes' change events run through OnTextChanged, which updates the hint and raises
 * TextChanged with the current text.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DraroNia.Easy.Windows.UI.Controls {
    /// <summary>
    /// A text box that shows a hint while it is empty; a password box when IsPassword is set.
    /// </summary>
    public sealed partial class HintedTextBox {
        /// <summary>
        /// Starts with an empty handler, so raising the event never meets null.
        /// </summary>
        public event EventHandler<string> TextChanged = delegate { };

        public HintedTextBox() {
            InitializeComponent();
        }

        public string Hint {
            get { return hint.Text; }
            set { hint.Text = value; }
        }

        public bool IsPassword {
            get { return passwordBox.Visibility == Visibility.Visible; }
            // Both boxes keep their contents. Text typed before a switch stays in the box that
            // becomes hidden.
            set {
                passwordBox.Visibility = value.ToVisibility();
                textBox.Visibility = (!value).ToVisibility();
            }
        }

        public string Text {
            get { return IsPassword ? passwordBox.Password : textBox.Text; }
            set {
                if (IsPassword) passwordBox.Password = value;
                else textBox.Text = value;
            }
        }

        /// <summary>
        /// True while nothing is typed and the hint shows.
        /// </summary>
        public bool IsDefault => string.IsNullOrEmpty(Text);

        public void FocusText() {
            if (IsPassword) passwordBox.Focus();
            else textBox.Focus();
        }

        /// <summary>
        /// Both change handlers end here. For example, deleting the last character makes IsDefault
        /// true, which shows the hint again.
        /// </summary>
        private void OnTextChanged() {
            hint.Visibility = IsDefault.ToVisibility();
            TextChanged(this, Text);
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e) => OnTextChanged();

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e) => OnTextChanged();
    }
}
