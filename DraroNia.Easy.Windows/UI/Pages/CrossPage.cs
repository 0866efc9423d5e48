using System.Windows.Controls;

namespace DraroNia.Easy.Windows.UI.Pages {
    /// <summary>
    /// The base of every page the main window shows. A UserControl, so that a page can also be
    /// put inside a panel or inside another page.
    /// </summary>
    public class CrossPage : UserControl {
    }
}
