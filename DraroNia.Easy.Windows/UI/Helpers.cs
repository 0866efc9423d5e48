using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace DraroNia.Easy.Windows.UI {
    public static class VisibilityExtensions {
        public static Visibility ToVisibility(this bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

        public static Visibility Invert(this Visibility visibility) => visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Marks the label of a mandatory field with a star.
    /// </summary>
    public sealed class StarConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value + " *";

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => value?.ToString().TrimEnd(' ', '*');
    }

    /// <summary>
    /// Opens the link it is given in the user's browser.
    /// </summary>
    public sealed class HyperlinkCommand : ICommand {
        public event EventHandler CanExecuteChanged = delegate { };

        public bool CanExecute(object parameter) => parameter != null;

        public void Execute(object parameter) => Process.Start(parameter.ToString());
    }

    /// <summary>
    /// A language the app can be shown in, by its culture name ("it", "zh-Hans").
    /// </summary>
    public sealed class Language {
        public Language(string cultureString) {
            CultureString = cultureString;
        }

        public static implicit operator Language(string cultureString) => new Language(cultureString);

        public string CultureString { get; }

        public CultureInfo Culture => CultureInfo.GetCultureInfo(CultureString);

        public override bool Equals(object obj) => obj is Language l && l.CultureString == CultureString;

        public override int GetHashCode() => CultureString.GetHashCode();

        public override string ToString() => Culture.NativeName;
    }
}
