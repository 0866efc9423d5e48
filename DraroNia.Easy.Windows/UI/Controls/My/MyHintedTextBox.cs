/*
 * Adapts a HintedTextBox to IHintedTextBox. Releasing Tab or Enter raises the Next or Enter event.
 * Text changes are forwarded. Text, the default state and focus are delegated to the control.
 */
using DraroNia.Portable.UI.Model.Controls;
using System;
using System.Windows.Input;

namespace DraroNia.Easy.Windows.UI.Controls.My
{
    public class MyHintedTextBox : MyFrameworkElement<HintedTextBox>, IHintedTextBox
    {
        public event EventHandler Enter = delegate { };
        public event EventHandler Next = delegate { };
        public event EventHandler<string> TextChanged = delegate { };

        public MyHintedTextBox(HintedTextBox control) : base(control)
        {
            Control.KeyUp += Control_KeyUp;
            Control.TextChanged += (sender, e) => { TextChanged(sender, e); };
        }

        /// <summary>
        /// Reacts on key release. Marking the event handled stops later KeyUp handlers along the
        /// route from seeing it.
        /// </summary>
        private void Control_KeyUp(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                // All other keys pass through untouched.
                case Key.Tab:
                    Next(this, EventArgs.Empty);
                    e.Handled = true;
                    break;
                case Key.Enter:
                    Enter(this, EventArgs.Empty);
                    e.Handled = true;
                    break;
            }
        }

        #region ITextBox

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
        #endregion

        public bool IsDefault { get { return Control.IsDefault; } }

        public void FocusText()
        {
            Control.FocusText();
        }
    }
}
