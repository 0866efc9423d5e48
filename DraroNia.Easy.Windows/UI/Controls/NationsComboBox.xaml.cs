using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraroNia.Portable.Extensions;

namespace DraroNia.Easy.Windows.UI.Controls {
    /// <summary>
    /// The list of countries, by name in the current language; SelectedKey is the country's code.
    /// </summary>
    public sealed partial class NationsComboBox {
        private static readonly ObservableCollection<Nation> Nations = new ObservableCollection<Nation>();

        public static readonly DependencyProperty SelectedKeyProperty = DependencyProperty.Register("SelectedKey", typeof(string), typeof(NationsComboBox),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((NationsComboBox) d).ShowSelection()));

        static NationsComboBox() {
            RegenNations();
        }

        public NationsComboBox() {
            InitializeComponent();
            comboBox.ItemsSource = Nations;
            // The names are rebuilt when the language changes: the selection is put back after.
            Nations.CollectionChanged += (s, e) => ShowSelection();
        }

        public string SelectedKey {
            get { return (string) GetValue(SelectedKeyProperty); }
            set { SetValue(SelectedKeyProperty, value); }
        }

        public bool IsEditable {
            set {
                comboBox.Visibility = value.ToVisibility();
                label.Visibility = (!value).ToVisibility();
            }
        }

        /// <summary>
        /// Names every country in the current UI language, sorted by name.
        /// </summary>
        public static void RegenNations() {
            var nations = Enum.GetNames(typeof(NationsCodes)).Select(code => new Nation(code)).OrderBy(n => n.Name).ToList();
            Nations.Clear();
            Nations.AddRange(nations);
        }

        private void ShowSelection() {
            if (!Equals(comboBox.SelectedValue, SelectedKey)) {
                comboBox.SelectedValue = SelectedKey;
            }
            label.Content = (comboBox.SelectedItem as Nation)?.Name;
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (comboBox.SelectedValue is string key) {
                SelectedKey = key;
            }
        }
    }
}
