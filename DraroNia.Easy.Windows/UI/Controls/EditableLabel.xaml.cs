/*
 * Lets one piece of text be read as a label or edited in a text box, with the IsEditable setter
 * choosing which of the two is visible. Text binds two-way by default. Red and Dered mark and
 * unmark the field. With the "Serial" filter, typed input containing a non-digit is rejected, and
 * any typing removes the red marking.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace DraroNia.Easy.Windows.UI.Controls {
    /// <summary>
    /// A text shown as a label, or as a text box while it is editable.
    /// </summary>
    public sealed partial class EditableLabel {
        /// <summary>
        /// Two-way by default, so a binding on Text writes edits back to its source without
        /// Mode=TwoWay.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(EditableLabel),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public EditableLabel() {
            InitializeComponent();
        }

        public string Text {
            get { return (string) GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public bool IsEditable {
            set {
                textBox.Visibility = value.ToVisibility();
                label.Visibility = (!value).ToVisibility();
            }
        }

        /// <summary>
        /// "Serial" lets only digits be typed.
        /// </summary>
        public string Filter { get; set; }

        public void Red() {
            // If the resource is missing or is not a Brush, the backgrounds are set to null.
            textBox.Background = label.Background = Application.Current.Resources["BranolioRedBrush"] as Brush;
        }

        public void Dered() {
            // ClearValue returns the background to the value the style or default provides.
            textBox.ClearValue(BackgroundProperty);
            label.ClearValue(BackgroundProperty);
        }

        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e) {
            // Input is blocked when the filter is "Serial" and any typed character is not a digit.
            e.Handled = Filter == "Serial" && !e.Text.All(char.IsDigit);
            Dered();
        }
    }
}
