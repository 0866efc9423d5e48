/*
 * Edits one branolio tool as a model choice plus a serial text, and reports deletion through
 * Deleted. The Initialized handler attaches Loaded handlers that fill the model list from a cached
 * fetch and copy Tool.Model and Tool.Serial into the controls. Model and Serial later read back
 * from the controls, not from Tool, so edits are not written into Tool here.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DraroNia.Portable.ADT.Fallible;
using DraroNia.Portable.Extensions;
using DraroNia.Portable.Log;
using DraroNia.Portable.POD;
using DraroNia.Portable.UI.Model;

namespace DraroNia.Easy.Windows.UI.Controls {
    public sealed partial class BranolioModel : IProductModel {
        /// <summary>
        /// The empty handler lets Deleted be raised without a null check when nobody has
        /// subscribed.
        /// </summary>
        public event EventHandler Deleted = (a, b) => {};

        public BranolioTool Tool { get; private set; }

        /// <summary>
        /// Parameterless constructor for XAML; it uses a fresh BranolioTool.
        /// </summary>
        public BranolioModel() : this(new BranolioTool()) {} // needed by xaml
        public BranolioModel(BranolioTool branolioTool) {
            InitializeComponent();
            Tool = branolioTool;
        }

        private void BranolioModel_OnInitialized(object sender, EventArgs e) {
            Logger.G("prelude");

            // The work waits for Loaded, by which time the constructor has set Tool; Loaded can
            // fire more than once, so the body has to be repeatable.
            Logger.Trace(modelComboBox, LogTag.UI, "modelComboBox", LogLevel.Debug).Loaded += async (s, ev) => {
                Logger.G("prelude");

                Logger.Trace(modelComboBox.Items.ToStringIntersperse(", "), LogTag.UI, "model.Items", LogLevel.Debug);

                var fetched = await BranolioToolExtensions.GetModelsCachedAsync(App.Current);

                // Case hands a failed fetch to App.Current.ModelListFetchError and the model
                // dictionary to the lambda; Task.FromResult(0) only gives the lambda a completed
                // task to return.
                await fetched.Case(App.Current.ModelListFetchError, models => {
                    // The count check keeps a repeated Loaded from adding the models twice, while
                    // the selection is reapplied every time.
                    if (modelComboBox.Items.Count == 0) {
                        modelComboBox.AddTranslatedItems(models);
                    }
                    modelComboBox.SelectedKey = Tool.Model;
                    return Task.FromResult(0);
                });

                Logger.G("done");
            };
            Logger.Trace(serialLabel, LogTag.UI, "serialLabel", LogLevel.Debug).Loaded += (s, ev) => {
                Logger.G("prelude");

                serialLabel.Text = Tool.Serial;

                Logger.G("done");
            };
            serialLabel.Filter = "Serial";

            Logger.G("done");
        }

        public bool IsEditable {
            set {
                // Before the named parts exist the setter does nothing.
                if (modelComboBox == null || serialLabel == null) return;
                serialLabel.IsEditable = 
                    modelComboBox.IsEditable = 
                    deleteButton.IsEnabled = value;
                deleteButton.Visibility = value.ToVisibility();
            }
        }

        /// <summary>
        /// SelectedKey is null when nothing is selected.
        /// </summary>
        public string Model { get { return modelComboBox.SelectedKey; } }

        public string Serial { get { return serialLabel.Text; } }

        public void RedSerial() {
            serialLabel.Red();
        }

        public void RedModel() {
            modelComboBox.Red();
        }

        private void ModelComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
            serialLabel.Dered();
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e) {
            Deleted(sender, e);
        }
    }
}
