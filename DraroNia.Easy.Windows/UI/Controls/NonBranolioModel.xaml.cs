/*
 * Edits one non-branolio tool as a model choice and a type choice, each from a fixed list of
 * resource keys, and reports deletion through Deleted. The Initialized handler attaches Loaded
 * handlers that fill each combo box once and select the tool's Model and Type. Model and Type read
 * back from the combo boxes, not from the tool.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DraroNia.Portable.ADT.Fallible;
using DraroNia.Portable.Extensions;
using DraroNia.Portable.Log;
using DraroNia.Portable.POD;
using DraroNia.Portable.UI.Model;

namespace DraroNia.Easy.Windows.UI.Controls {
    public sealed partial class NonBranolioModel : IProductModel {
        /// <summary>
        /// Read only when a combo box loads, to preselect its key.
        /// </summary>
        private readonly NonBranolioTool nonBranolioTool;
        /// <summary>
        /// The empty handler lets Deleted be raised with no subscribers.
        /// </summary>
        public event EventHandler Deleted = (a, b) => {};

        /// <summary>
        /// Parameterless constructor for XAML, using a fresh NonBranolioTool.
        /// </summary>
        public NonBranolioModel() {
            InitializeComponent();
            nonBranolioTool = new NonBranolioTool();
        }

        public NonBranolioModel(NonBranolioTool nonBranolioTool) {
            InitializeComponent();
            this.nonBranolioTool = nonBranolioTool;
        }

        private void NonBranolioModel_OnInitialized(object sender, EventArgs e) {
            Logger.G("prelude");

            Logger.Trace(modelComboBox, LogTag.UI, "modelComboBox", LogLevel.Debug).Loaded += (s, ev) => {
                Logger.G("prelude");

                Logger.Trace(modelComboBox.Items.ToStringIntersperse(", "), LogTag.UI, "model.Items", LogLevel.Debug);
                // The count check keeps a repeated Loaded from adding the keys twice; AddItems
                // skips keys with no Loc string, so a list can be shorter.
                if (modelComboBox.Items.Count == 0) modelComboBox.AddItems(
                            "OMModel_Mechanical",
                            "OMModel_Electronic",
                            "OMModel_Cloning_device"
                        );

                // A key not in the list leaves nothing selected and the label empty.
                modelComboBox.SelectedKey = nonBranolioTool.Model;

                Logger.G("done");
            };
            typeComboBox.Loaded += (s, ev) => {
                Logger.G("prelude");

                Logger.Trace(typeComboBox.Items.ToStringIntersperse(", "), LogTag.UI, "type.Items", LogLevel.Debug);
                if (typeComboBox.Items.Count == 0) typeComboBox.AddItems(
                            "OMType_Flat_keys",
                            "OMType_Laser_punched_keys",
                            "OMType_One_double_sided_keys",
                            "OMType_Special_keys"
                        );

                typeComboBox.SelectedKey = nonBranolioTool.Type;

                Logger.G("done");
            };

            Logger.G("done");
        }

        public bool IsEditable {
            set {
                // Before the named parts exist the setter does nothing; otherwise both combo boxes
                // and the delete button follow the flag.
                if (modelComboBox == null || typeComboBox == null) return;
                typeComboBox.IsEditable = 
                    modelComboBox.IsEditable = 
                    deleteButton.IsEnabled = value;
                deleteButton.Visibility = value.ToVisibility();
            }
        }

        /// <summary>
        /// Null when nothing is selected.
        /// </summary>
        public string Type { get { return typeComboBox.SelectedKey; } }

        public string Model { get { return modelComboBox.SelectedKey; } }

        private void DeleteButton_Click(object sender, RoutedEventArgs e) {
            Deleted(sender, e);
        }
    }
}
