// STAND-IN for the WPFLocalizeExtension library (not served by NuGet here): only what the pages
// call. Setting Culture makes it the UI culture of the running thread, so the resource classes
// (Loc, States) answer in it from then on.
using System.Globalization;
using System.Threading;

namespace WPFLocalizeExtension.Engine
{
    public sealed class LocalizeDictionary
    {
        public static LocalizeDictionary Instance { get; } = new LocalizeDictionary();

        private LocalizeDictionary()
        {
        }

        public CultureInfo Culture
        {
            get { return Thread.CurrentThread.CurrentUICulture; }
            set { Thread.CurrentThread.CurrentUICulture = value; }
        }
    }
}
