/*
 * Generic base for the wrappers: holds a non-null WPF element, relays its preview mouse events as
 * plain EventHandler events, and maps the enabled, visibility and right-margin settings of
 * IControl onto it.
 */
using DraroNia.Portable.UI.Model.Controls;
using System;
using System.Windows;

namespace DraroNia.Easy.Windows.UI.Controls.My
{
    public abstract class MyFrameworkElement<T> : IControl where T : FrameworkElement
    {
        protected T Control { get; private set; }

        /// <summary>
        /// Each event starts with an empty delegate, so raising it needs no null check.
        /// </summary>
        public event EventHandler MouseDown = delegate { };

        public event EventHandler MouseUp = delegate { };

        public event EventHandler Click = delegate { };

        protected MyFrameworkElement(T control)
        {
            if (control == null)
                throw new ArgumentNullException("control");
            Control = control;
            // Click and MouseUp both come from PreviewMouseUp, with Click raised first because it
            // was subscribed first. Tunnelling preview events reach this element even when a child
            // handles the bubbling event.
            Control.PreviewMouseUp += (sender, e) => { Click(sender, e); };
            Control.PreviewMouseUp += (sender, e) => { MouseUp(sender, e); };
            Control.PreviewMouseDown += (sender, e) => { MouseDown(sender, e); };
        }

        #region IControl

        public bool IsEnabled
        {
            get
            {
                return Control.IsEnabled;
            }

            set
            {
                Control.IsEnabled = value;
            }
        }

        public bool BoolVisibility
        {
            get
            {
                // Both Hidden and Collapsed read as false.
                return Control.Visibility == Visibility.Visible;
            }

            set
            {
                Control.Visibility = value.ToVisibility();
            }
        }

        public int MarginRight
        {
            set
            {
                // Thickness is a struct, so it is copied, changed and assigned back; the margin
                // cannot be changed in place.
                var m = Control.Margin;
                m.Right = value;
                Control.Margin = m;
            }
        }
        #endregion
    }
}
