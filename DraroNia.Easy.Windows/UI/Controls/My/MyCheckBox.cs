/*
 * Wraps a WPF CheckBox as an ICheckBox, passing its three-state value straight to the control.
 */
using DraroNia.Portable.UI.Model.Controls;
using System.Windows.Controls;


namespace DraroNia.Easy.Windows.UI.Controls.My
{
    public class MyCheckBox : MyFrameworkElement<CheckBox>, ICheckBox
    {
        public MyCheckBox(CheckBox control) : base(control) { }

        /// <summary>
        /// Null stands for the indeterminate state.
        /// </summary>
        public bool? IsChecked
        {
            get
            {
                return Control.IsChecked;
            }

            set
            {
                Control.IsChecked = value;
            }
        }
    }
}
