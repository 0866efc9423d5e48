using System;
using System.Threading.Tasks;
using DraroNia.Portable.ADT.Fallible;

namespace DraroNia.Portable.UI.Model
{
    public enum FormKind
    {
        NotSet,
        Register,
        Edit,
        Registered,
    }

    public enum NavigationPage
    {
        Login,
        MyProfile,
        HOME,
    }

    /// <summary>
    /// What the shared UI code needs of the program that shows it.
    /// </summary>
    public interface IApplication
    {
        /// <summary>
        /// The language the user chose, as a culture name ("en", "zh-Hans").
        /// </summary>
        string Lang { get; }

        Task NavigateToAsync(NavigationPage page);

        Fallible<string> RetrieveToken();

        /// <summary>
        /// Keeps the token; without remember, only until the program ends.
        /// </summary>
        void StoreToken(string token, bool remember);
    }
}

namespace DraroNia.Portable.UI.Model.Pages
{
    /// <summary>
    /// A page that asks before it is left with unsaved changes.
    /// </summary>
    public interface IConfirmationPage
    {
        bool HasPendingChanges { get; }
    }
}

namespace DraroNia.Portable.UI.Model.Controls
{
    public interface IControl
    {
        event EventHandler MouseDown;
        event EventHandler MouseUp;
        event EventHandler Click;
        bool IsEnabled { get; set; }
        bool BoolVisibility { get; set; }
        int MarginRight { set; }
    }

    public interface IButton : IControl
    {
    }

    public interface ICheckBox : IControl
    {
        bool? IsChecked { get; set; }
    }

    public interface ITextBox : IControl
    {
        event EventHandler<string> TextChanged;
        string Text { get; set; }
    }

    public interface IHintedTextBox : ITextBox
    {
        event EventHandler Enter;
        event EventHandler Next;

        /// <summary>
        /// True while the box shows its hint rather than a text of the user's.
        /// </summary>
        bool IsDefault { get; }

        void FocusText();
    }

    public interface ILabel : IControl
    {
        string Text { get; set; }
        string Tag { get; }
        void SetForegroundColor(byte a, byte r, byte g, byte b);
        void SetBackgroundColor(byte a, byte r, byte g, byte b);
    }
}
