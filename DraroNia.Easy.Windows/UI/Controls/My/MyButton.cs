/*
 * Wraps a WPF Button as an IButton, relying on MyFrameworkElement for all behaviour.
 */
using DraroNia.Portable.UI.Model.Controls;
using System.Windows.Controls;


namespace DraroNia.Easy.Windows.UI.Controls.My
{
    public class MyButton : MyFrameworkElement<Button>, IButton
    {
        public MyButton(Button control) : base(control) { }
    }
}
