using System;
using System.Windows.Controls;
using DraroNia.Portable.Log;
using DraroNia.Portable.Properties;

namespace DraroNia.Easy.Windows.UI.Controls {
    public sealed class Nation {
        public string Value { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// Name is looked up in States by the nation code. If the code has no entry or the lookup
        /// throws, the raw code is shown instead.
        /// </summary>
        public Nation(string nation) {
            Value = nation;
            try {
                Name = States.ResourceManager.GetString(nation) ?? Value;
            } catch (Exception e) {
                Logger.E(LogTag.Resources, e);
                Name = Value;
            }
        }

        public override string ToString() {
            return Name;
        }
    }
}
