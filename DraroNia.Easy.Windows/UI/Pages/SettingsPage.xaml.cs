/*
 * Handles a settings page that switches the UI language and installs tool updates onto removable
 * drives. Picking a language sets the localization and thread cultures, saves the choice, and
 * posts it to the server profile without awaiting the result. The install button finds removable
 * drives labelled Disk884 or Mini_884 and runs one UpdateController per drive, one after another.
 * Each controller's status and failure events drive the progress bar and status label through the
 * dispatcher. The owner of the page can read Updating, set Closing, await Join and call Cancel,
 * all of which rely on state from the latest install run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using DraroNia.Easy.Windows.UI.Controls;
using DraroNia.Portable.ADT.Fallible;
using DraroNia.Portable.Log;
using DraroNia.Portable.Properties;
using DraroNia.Portable.Server;
using DraroNia.Portable.UI.Model;
using DraroNia.PC;
using DraroNia.PC.Native;
using DraroNia.PC.ToolUpdate;
using Newtonsoft.Json.Linq;
using WPFLocalizeExtension.Engine;

namespace DraroNia.Easy.Windows.UI.Pages {
    ///     <summary>
    ///         Interaction logic for SettingsPage.xaml
    ///     </summary>
    public sealed partial class SettingsPage : CrossPage {
        /// <summary>
        /// Plain strings are accepted here, so Language must convert implicitly from string.
        /// </summary>
        private static readonly List<Language> Languages = new List<Language> {
            "ar",
            "cs",
            "de",
            "en",
            "es",
            "fr",
            "it",
            "ja",
            "nl",
            "no",
            "ru",
            "sl",
            "sv",
            "zh-Hans",
            "zh-Hant"
        };
        /// <summary>
        /// Created fresh by each install run and left in place afterwards, so Cancel always targets
        /// the most recent run. It is null until the first run.
        /// </summary>
        private CancellationTokenSource source;
        /// <summary>
        /// Set when no drive is found, when a run is cancelled, or when a controller raises
        /// Failure. The finally block then hides the progress controls.
        /// </summary>
        private bool failed = false;
        /// <summary>
        /// Holds the task of the drive currently being updated, so Join can wait on it. It keeps
        /// the last drive's task after the run ends.
        /// </summary>
        private Task updateTask;

        public SettingsPage() {
            InitializeComponent();
        }

        private void Page_Initialized(object sender, EventArgs e) {
            languagesCombo.ItemsSource = Languages;
            var selected = Languages.IndexOf(Properties.Settings.Default.Language);
            // If the saved language is not in the list, the first entry is selected instead.
            languagesCombo.SelectedIndex = selected < 0 ? 0 : selected;

            // Hidden rather than Collapsed, so the controls keep their layout space until an
            // install starts.
            updateProgress.Visibility = updateStatus.Visibility = Visibility.Hidden;
        }

        public bool Updating { get; private set; }
        /// <summary>
        /// Written by the page's owner. When it is true, the finally block of an install run skips
        /// all UI changes.
        /// </summary>
        public bool Closing { private get; set; }

        private void LanguagesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // The handler only reacts when exactly one item was added.
            if (e.AddedItems.Count != 1) return;
            var language = e.AddedItems[0] as Language;
            if (language == null) return;
            App.Current.OnMainWindow(window => SetCulture(language, window));

            // Fire & forget update on server
            TokenUtils.Retrieve().Select(token => {
                var lang = language.CultureString;
                var body = new JObject {{"lang", lang}};
                // The returned task is never awaited, so a failed post does not reach this
                // handler.
                return HttpClientJSONExtensions.PostJSONRoundtrip("users/myprofile", body, lang,
                    CancellationToken.None, token, true);
            });
        }

        public static void SetCulture(Language language, MainWindow window) {
            var c = language.Culture;
            // The chained assignment gives the localization engine and both default thread
            // cultures the same culture.
            LocalizeDictionary.Instance.Culture = CultureInfo.DefaultThreadCurrentUICulture =
                CultureInfo.DefaultThreadCurrentCulture = c;
            // This runs after the culture change, so anything it rebuilds sees the new culture.
            Controls.NationsComboBox.RegenNations();
            // The window may be null. In that case only the cultures and the saved setting change.
            if (window != null) window.Language = XmlLanguage.GetLanguage(language.Culture.Name);
            Properties.Settings.Default.Language = language.CultureString;
            Properties.Settings.Default.Save();
            if (window != null) window.SetTitle();
        }

        private void CheckUpdatesButton_Click(object sender, RoutedEventArgs e) {
            // Prints each matching drive's serial number, or a message when none is present.
            var serials = TryGetDeviceRoot().Select(root => NativeSerialMethods.GetSerialNumber(root.RootDirectory)).ToList();
            updateStatus.Content = serials.Count == 0 ? "No device connected" : string.Join(", ", serials);
            updateStatus.Visibility = Visibility.Visible;
        }

        private async void InstallUpdatesButton_Click(object sender, RoutedEventArgs e) {
            try {
                installUpdatesButton.IsEnabled = false;
                // The button and the menu stay disabled until the finally block, and they stay
                // that way if Closing is set.
                App.Current.OnMainWindow(parent => parent.HideMenuButton());

                failed = false; // invalidate
                Updating = true;
                updateProgress.Visibility = updateStatus.Visibility = Visibility.Visible;
                source = new CancellationTokenSource();
                var roots = TryGetDeviceRoot().ToList(); // might be multiple
                // With no drive, progress is set to 0 and failed is set, so the finally block
                // hides the controls and shows no completion message.
                if (roots.Count == 0) {
                    await Logger.E(LogTag.APP, ErrorCode.AssetDataNotFound, "No device connected");
                    updateProgress.Value = 0;
                    failed = true;
                    return;
                }
                // Drives are updated one after another, and each drive's exceptions are caught
                // here so the remaining drives are still tried; a cancellation ends the run.
                foreach (var root in roots) {
                    try {
                        var serial = NativeSerialMethods.GetSerialNumber(root.RootDirectory);
                        // The volume label alone tells the controller whether the tool is an
                        // 884 Mini.
                        var isMini = root.VolumeLabel == "Mini_884";
                        // A new controller is made for each drive, and its handlers update the
                        // same shared controls.
                        var controller = new UpdateController(serial, isMini);
                        controller.StatusUpdate += ControllerStatusUpdate;
                        controller.Failure += controller_Failure;
                        // Assigned before the await, so Join can wait on the drive that is still
                        // in progress.
                        updateTask = controller.Update(source.Token);
                        await updateTask;
                    } catch (IOException ex) {
                        // I/O errors are only logged. The status is left as it was and the next
                        // drive is tried.
                        Logger.D(LogTag.APP, ex);
                    } catch (Exception ex) when (!(ex is OperationCanceledException)) {
                        Logger.D(LogTag.APP, ex);
                        // Shows the error status at 0%.
                        ControllerStatusUpdate(this, new StatusUpdateEventArgs(UpdateStatus.Error, 0));
                    }
                }
            } catch (OperationCanceledException) {
                Logger.D(LogTag.APP, "Task canceled. 'ts ok");
                failed = true;
            } catch (Exception ex) {
                Logger.E(LogTag.APP, ex);
            } finally {
                // Run this even if we get an exception from ControllerStatusUpdate
                Logger.G("finally preamble");
                Updating = false;
                Logger.G("Closing is {0}", Closing);
                if (!Closing) {
                    installUpdatesButton.IsEnabled = true;
                    App.Current.OnMainWindow(parent => parent.ShowMenuButton());
                    // Completion is judged only by the final progress value. A drive that ends at
                    // 100 leads to the message, hides the controls and navigates home, while
                    // Failure resets the value to 0 so none of this happens.
                    if (Math.Abs(updateProgress.Value - 100) < double.Epsilon) {
                        MessageBox.Show(Loc.Update_completed);
                        updateProgress.Visibility = updateStatus.Visibility = Visibility.Hidden;
                        App.Current.NavigateToAsync(NavigationPage.HOME);
                    }
                    if (failed)
                        updateProgress.Visibility = updateStatus.Visibility = Visibility.Hidden;
                }
                Logger.G("finally run");
            }
            Logger.G("run");
        }

        private IEnumerable<DriveInfo> TryGetDeviceRoot() {
            // The query is lazy, so each enumeration reads the drive list again.
            return from drive in DriveInfo.GetDrives()
                   let result = TryInspectDrive(drive)
                   where result != null
                   select result;
        }

        /// <summary>
        /// Returns the drive itself when it qualifies, or null. Reading VolumeLabel on a drive that
        /// is not ready throws IOException, which is only logged.
        /// </summary>
        private DriveInfo TryInspectDrive(DriveInfo drive) {
            DriveInfo result = null;
            try {
                if (drive.DriveType == DriveType.Removable) {
                    if (drive.VolumeLabel == "Disk884" || drive.VolumeLabel == "Mini_884") {
                        result = drive;
                    }
                }
            } catch (IOException ex) {
                Logger.D(LogTag.APP, ex);
            } catch (Exception ex) {
                Logger.D(LogTag.APP, ex);
                ControllerStatusUpdate(this, new StatusUpdateEventArgs(UpdateStatus.Error, 0));
            }
            return result;
        }

        private void controller_Failure(object sender, EventArgs e) {
            // Controller events can arrive off the UI thread, so the progress change is sent
            // through the dispatcher.
            updateProgress.Dispatcher.Invoke(() => updateProgress.Value = 0);
            failed = true;
        }

        private void ControllerStatusUpdate(object sender, StatusUpdateEventArgs e) {
            // Invoke is synchronous, so the label and the bar change together before the caller
            // goes on.
            updateStatus.Dispatcher.Invoke(() => {
                updateStatus.Content = e.Status.ToLocalizedString();
                updateProgress.Value = e.Percent;
            });
        }

        /// <summary>
        /// Returns an already completed task before any drive has started.
        /// </summary>
        public Task Join() => updateTask ?? Task.FromResult(0);

        public void Cancel() {
            // Does nothing before the first install run.
            if (source != null) source.Cancel();
        }
    }
}
