/*
 * Shows the operating system, the program version and the descriptions of the connected serial
 * tools when the page loads. On request, it sends the log together with fresh request data and the
 * first tool in the list, if there is one.
 */
using System.Linq;
using System.Windows;
using DraroNia.PC;
using DraroNia.PC.Native;
using DraroNia.Portable.POD;

namespace DraroNia.Easy.Windows.UI.Pages {
    /// <summary>
    /// What support needs to know: the system, the program's version, the tools connected, and
    /// the log, sent on request.
    /// </summary>
    public sealed partial class DiagnosticsPage : CrossPage {
        public DiagnosticsPage() {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e) {
            var data = PCLogging.GetRequestData();
            // With no Client in the data, both fields stay empty.
            osText.Text = data.Client?.Os;
            versionText.Text = data.Client?.Version;
            toolsList.ItemsSource = NativeSerialMethods.Enumerate().Select(tool => tool.Description).ToList();
        }

        private async void SendLogButton_Click(object sender, RoutedEventArgs e) {
            // The button stays disabled while the log is sent, so a second click cannot start
            // another send.
            sendLogButton.IsEnabled = false;
            // Only the first tool listed is sent. With an empty list, null is passed in its place.
            var tool = toolsList.Items.OfType<string>().FirstOrDefault();
            await PCLogging.SendLog("diagnostics", PCLogging.GetRequestData(), tool == null ? null : new ToolData(null, tool));
            sendLogButton.IsEnabled = true;
        }
    }
}
