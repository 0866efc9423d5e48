/*
 * Shows a list of keyed strings, either as a selectable combo box or, when not editable, as a
 * label holding the selected text. Callers fill the public Items collection from resource keys or
 * a translated dictionary, and each change to it rebuilds the inner combo box while keeping the
 * selection. A selection change restores the shared default background, updates both labels and
 * re-raises SelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DraroNia.Portable.Extensions;
using DraroNia.Portable.Log;
using DraroNia.Portable.Properties;

namespace DraroNia.Easy.Windows.UI.Controls {
    public sealed partial class EditableComboBox {
        /// <summary>
        /// Static, so the background of the first instance to initialize becomes the default for
        /// every instance.
        /// </summary>
        private static Brush DefaultBrush;
        public readonly ObservableCollection<KeyedString> Items = new ObservableCollection<KeyedString>(); 
        public event EventHandler<SelectionChangedEventArgs> SelectionChanged = (a, b) => {};

        public void AddItems(params string[] items) {
            items.ForEach(AddItem);
        }

        /// <summary>
        /// A key with no string in Loc is skipped without error.
        /// </summary>
        public void AddItem(string key) {
            var str = Loc.ResourceManager.GetString(key);
            if (str == null) return;
            Items.Add(new KeyedString(key, str));
        }

        public EditableComboBox() {
            InitializeComponent();
            Items.CollectionChanged += Items_CollectionChanged;
        }

        /// <summary>
        /// Any change to Items clears and refills comboBox.Items, dropping null entries, then
        /// reselects the item whose Value equals the old selection's string form; an index of -1
        /// leaves nothing selected.
        /// </summary>
        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            if (comboBox == null) return;
            var selected = comboBox.SelectedValue?.ToString();
            comboBox.Items.Clear();
            comboBox.Items.AddRange(Items.Where(x => x != null));
            comboBox.SelectedIndex = Items.IndexOf(k => k.Value == selected);
        }

        public bool IsEditable {
            set {
                if (comboBox == null || label == null) return;
                Logger.Trace(value, LogTag.UI, "Setting IsEditable to", LogLevel.Debug);
                Logger.Trace(Name, LogTag.UI, "Our name being", LogLevel.Debug);
                Logger.Trace(label.Visibility, LogTag.UI, "label.Visibility before", LogLevel.Debug);
                // The label shows in read-only mode and the combo box in edit mode, never both.
                label.Visibility = (!value).ToVisibility();
                Logger.Trace(label.Visibility, LogTag.UI, "label.Visibility after", LogLevel.Debug);
                Logger.Trace(comboBox.Visibility, LogTag.UI, "comboBox.Visibility before", LogLevel.Debug);
                comboBox.Visibility = value.ToVisibility();
                Logger.Trace(comboBox.Visibility, LogTag.UI, "comboBox.Visibility after", LogLevel.Debug);
            }
        }

        /// <summary>
        /// The setter selects by key and copies the text into the label, which stays empty for a
        /// key not in Items.
        /// </summary>
        public string SelectedKey {
            get { return (comboBox?.SelectedItem as KeyedString)?.Key; }
            set {
                if (comboBox == null) return;
                comboBox.SelectedIndex = Items.IndexOf(k => k.Key == value);
                label.Content = comboBox.SelectedIndex < 0 ? string.Empty : comboBox.SelectedItem.ToString();
            } 
        }

        /// <summary>
        /// Each entry becomes a KeyedString of its key and Item1; Item2 is not used.
        /// </summary>
        public void AddTranslatedItems(Dictionary<string, Tuple<string,string>> items) {
            Items.AddRange(
                    items.Select(p => new KeyedString(p.Key, p.Value.Item1)));
        }
        
        private void comboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (defaultLabel != null)
                defaultLabel.Visibility = (comboBox.SelectedIndex == -1).ToVisibility();
            label.Content = comboBox.SelectedIndex < 0 ? string.Empty : comboBox.SelectedItem.ToString();
            Background = DefaultBrush;
            SelectionChanged(sender, e);
        }

        /// <summary>
        /// The ?? keeps the first captured brush, so later instances do not replace it.
        /// </summary>
        private void EditableComboBox_OnInitialized(object sender, EventArgs e) => DefaultBrush = DefaultBrush ?? Background;

        public void Red() {
            var brush = Application.Current.Resources["BranolioRedBrush"] as Brush;
            defaultLabel.Background = brush;
        }
    }
}
