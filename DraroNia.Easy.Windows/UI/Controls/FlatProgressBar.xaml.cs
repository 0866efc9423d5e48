/*
 * Wraps an inner progress bar whose Value and IsIndeterminate follow two dependency properties.
 * Turning IsIndeterminate on starts a background thread that, every 5 ms, runs Tick on the UI
 * thread; Tick slides a square indicator half a pixel at a time and bounces it off both ends. The
 * thread reaches the control only through a WeakReference, so it ends once the control is
 * collected or its dispatcher cancels the call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using DraroNia.Portable.Log;

namespace DraroNia.Easy.Windows.UI.Controls {
    public sealed partial class FlatProgressBar {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof (double), typeof (FlatProgressBar), new PropertyMetadata(0d, ValuePropertyChanged));

        private void ValuePropertyChanged(double value) {
            if (progress == null) return;
            progress.Value = value;
        }

        /// <summary>
        /// PropertyMetadata needs a static callback, so it forwards to the instance method, which
        /// skips the push until the progress part exists.
        /// </summary>
        private static void ValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var bar = d as FlatProgressBar;
            if (bar == null) return;
            var newValue = (double) e.NewValue;
            bar.ValuePropertyChanged(newValue);
        }

        public double Value {
            get { return (double) GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }


        public static readonly DependencyProperty IsIndeterminateProperty =
            DependencyProperty.Register("IsIndeterminate", typeof (bool), typeof (FlatProgressBar),
                new PropertyMetadata(false, IsIndeterminatePropertyChanged));

        private void IsIndeterminatePropertyChanged(bool value) {
            if (progress == null) return;
            progress.IsIndeterminate = value;
            // Only the switch to true starts an animation, on one thread per control: while not
            // indeterminate it idles, and a later switch to true moves the same indicator again.
            if (!value) return;
            Value = 20;
            if (scroller != null && scroller.IsAlive) return;
            // IsBackground lets the process exit without waiting for this endless loop.
            scroller = new Thread(() => ScrollBar(new WeakReference<FlatProgressBar>(this))) { IsBackground = true };
            scroller.Start();
        }

        private static void IsIndeterminatePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var bar = d as FlatProgressBar;
            if (bar == null) return;
            var newValue = (bool) e.NewValue;
            bar.IsIndeterminatePropertyChanged(newValue);
        }

        private Thread scroller;

        public bool IsIndeterminate {
            get { return (bool) GetValue(IsIndeterminateProperty); }
            set { SetValue(IsIndeterminateProperty, value); }

        }

        public FlatProgressBar() {
            InitializeComponent();
        }

        private static void ScrollBar(WeakReference<FlatProgressBar> weak) {
            var direction = true;
            while (true) {
                Thread.Sleep(5);
                FlatProgressBar bar;
                // The strong reference lasts one pass only; after the control is collected
                // TryGetTarget fails and the loop ends.
                if (!weak.TryGetTarget(out bar)) break;
                try {
                    // Invoke blocks until Tick has run on the UI thread that owns the indicator;
                    // direction is a captured local carried from tick to tick.
                    bar.Dispatcher.Invoke(() => Tick(bar, ref direction));
                } catch (TaskCanceledException) {
                    Logger.D(LogTag.Threading, "Task Canceled. God's in his Heaven/All's right with the world!");
                    return;
                }
            }
            Logger.D(LogTag.Threading, "WeakReference broken. God's in his Heaven/All's right with the world!");
        }

        private static void Tick(FlatProgressBar bar, ref bool direction) {
            var indicator = bar.progress.Template.FindName("Indicator", bar.progress) as Rectangle;
            // Ticks do nothing while the bar is determinate, the template has no Indicator, or the
            // width is NaN or effectively zero.
            if (!bar.IsIndeterminate || indicator == null || Double.IsNaN(bar.ActualWidth) || Math.Abs(bar.ActualWidth) < 5e-323) return;
            // Width equal to ActualHeight makes the indicator square.
            indicator.Width = indicator.ActualHeight;
            indicator.HorizontalAlignment = HorizontalAlignment.Left;
            var margin = indicator.Margin;
            if (Double.IsNaN(margin.Left)) margin.Left = 0;
            // The step is applied and direction flipped, and the middle branch flips it back, so
            // it stays reversed only after hitting an edge. Example: bar 100 wide, indicator 10,
            // moving right from 89.5: Left becomes 90, 90 + 10 >= 100 clamps it to 90 and
            // direction stays reversed, so the next tick goes to 89.5.
            margin.Left += direction ? 0.5 : -0.5;
            direction = !direction;
            if (margin.Left <= 0) {
                margin.Left = 0;
            } else if (margin.Left + indicator.Width >= bar.ActualWidth) {
                margin.Left = bar.ActualWidth - indicator.Width;
            } else {
                direction = !direction;
            }
            // With Right at 0, only Left places the left-aligned indicator.
            margin.Right = 0;
            if (Double.IsNaN(margin.Left)) return;
            indicator.Margin = margin;
        }
    }
}
