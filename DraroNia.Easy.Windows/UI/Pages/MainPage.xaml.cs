using System.Windows.Shell;

namespace DraroNia.Easy.Windows.UI.Pages {
    /// <summary>
    /// Home.
    /// </summary>
    public sealed partial class MainPage : CrossPage {
        public MainPage() {
            InitializeComponent();
        }

        /// <summary>
        /// The progress shown on the window's taskbar button.
        /// </summary>
        public static void SetProgress(MainWindow window, TaskbarItemProgressState state) {
            if (window?.TaskbarItemInfo != null) {
                window.TaskbarItemInfo.ProgressState = state;
            }
        }
    }
}
