namespace DraroNia.Easy.Windows.UI.Controls {
    /// <summary>
    /// A list entry: the key the program keeps, and the text the user sees.
    /// </summary>
    public sealed class KeyedString {
        public KeyedString(string key, string value) {
            Key = key;
            Value = value;
        }

        public string Key { get; }

        public string Value { get; }

        public override string ToString() => Value;
    }
}
