using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;

using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// One configuration item's value and what happened to it in the current configuration round.
    /// </summary>
    public class CPLLCSDKAttribute
    {
        public ConfigurationItem Item { get; internal set; }
        public object Value { get; internal set; }
        /// <summary>
        /// The value differs from the one held before this round.
        /// </summary>
        public bool Changed { get; internal set; }
        /// <summary>
        /// A value arrived for the item in this round.
        /// </summary>
        public bool Received { get; internal set; }
        /// <summary>
        /// Informational: values sent for it are ignored.
        /// </summary>
        public bool ReadOnly { get; internal set; }
        /// <summary>
        /// Its value is not written to the console.
        /// </summary>
        public bool Secret { get; internal set; }
        public long Minimum { get; internal set; } = long.MinValue;
        public long Maximum { get; internal set; } = long.MaxValue;
    }

    /// <summary>
    /// The extension's configuration items by id, with their values, and values the extension saves for itself.
    /// New items go to the current Step.
    /// </summary>
    public class CPLLCSDKNamedData
    {
        private readonly ConcurrentDictionary<string, object> saved = new ConcurrentDictionary<string, object>();

        public Action<string> onConsole;
        public ConfigurationArgs Args { get; private set; } = new ConfigurationArgs();
        public DataDrivenConfigurationController ConfigurationController { get; set; }
        public IDictionary<string, CPLLCSDKAttribute> Attributes { get; } = new ConcurrentDictionary<string, CPLLCSDKAttribute>();
        public string Step { get; set; } = "extension";

        /// <summary>
        /// Drops every item and value (saved values stay).
        /// </summary>
        public void clear()
        {
            Args = new ConfigurationArgs();
            Attributes.Clear();
        }

        public void addString(string key, string label, string description, string defaultValue, bool readOnly, bool isPassword)
        {
            add(key, label, description, isPassword ? "password" : "string", defaultValue ?? string.Empty, readOnly, isPassword);
        }

        public void addBoolean(string key, string label, string description, bool defaultValue, bool readOnly, bool secret)
        {
            add(key, label, description, "boolean", defaultValue, readOnly, secret);
        }

        /// <summary>
        /// A number item; values outside minimum..maximum are refused.
        /// </summary>
        public void addLong(string key, string label, string description, long defaultValue, long minimum, long maximum)
        {
            var a = add(key, label, description, "number", defaultValue, false, false);
            a.Minimum = minimum;
            a.Maximum = maximum;
        }

        /// <summary>
        /// Re-adding an id replaces its item and keeps its value.
        /// </summary>
        private CPLLCSDKAttribute add(string key, string label, string description, string type, object defaultValue, bool readOnly, bool secret)
        {
            var item = new ConfigurationItem { StepId = Step, Id = key, Label = label, Description = description, Type = type, DefaultValue = defaultValue };
            Args.Definition.Items.RemoveAll(i => i.Id == key);
            Args.Definition.Items.Add(item);
            CPLLCSDKAttribute a;
            if (!Attributes.TryGetValue(key, out a)) Attributes[key] = a = new CPLLCSDKAttribute { Value = defaultValue };
            a.Item = item;
            a.ReadOnly = readOnly;
            a.Secret = secret;
            return a;
        }

        public string getString(string key)
        {
            CPLLCSDKAttribute a;
            return Attributes.TryGetValue(key, out a) ? Convert.ToString(a.Value, CultureInfo.InvariantCulture) : null;
        }

        public long getLong(string key)
        {
            CPLLCSDKAttribute a;
            return Attributes.TryGetValue(key, out a) && a.Value is long l ? l : 0;
        }

        public bool getBool(string key)
        {
            CPLLCSDKAttribute a;
            return Attributes.TryGetValue(key, out a) && a.Value is bool b && b;
        }

        public bool wasReceived(string key)
        {
            CPLLCSDKAttribute a;
            return Attributes.TryGetValue(key, out a) && a.Received;
        }

        /// <summary>
        /// Clears the Changed and Received flags at the start of a round.
        /// </summary>
        public void resetFlags()
        {
            foreach (var a in Attributes.Values) a.Changed = a.Received = false;
        }

        /// <summary>
        /// Stores a value the host sent, converted to the item's type. Returns the error text, or null.
        /// Unknown ids and read-only items are ignored.
        /// </summary>
        public string apply(string key, object value)
        {
            CPLLCSDKAttribute a;
            if (!Attributes.TryGetValue(key, out a) || a.ReadOnly) return null;
            object v;
            switch (a.Item.Type)
            {
                case "number":
                    long l;
                    if (value is IConvertible && !(value is bool) && long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out l))
                        v = l;
                    else return "Not a number";
                    if (l < a.Minimum || l > a.Maximum) return string.Format("Must be from {0} to {1}", a.Minimum, a.Maximum);
                    break;
                case "boolean":
                    bool b;
                    if (value is bool vb) v = vb;
                    else if (bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out b)) v = b;
                    else return "Not true or false";
                    break;
                default:
                    v = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
                    break;
            }
            a.Received = true;
            a.Changed = !Equals(a.Value, v);
            a.Value = v;
            onConsole?.Invoke(string.Format("{0} = {1}{2}", key, a.Secret ? "***" : v, a.Changed ? " (changed)" : string.Empty));
            return null;
        }

        /// <summary>
        /// Declares a saved value; an existing one is kept.
        /// </summary>
        public void addSaved<T>(string key, T defaultValue)
        {
            saved.TryAdd(key, defaultValue);
        }

        public T getSaved<T>(string key, T defaultValue)
        {
            object v;
            return saved.TryGetValue(key, out v) && v is T t ? t : defaultValue;
        }

        public void storeSaved<T>(string key, T value)
        {
            saved[key] = value;
        }

        /// <summary>
        /// Forgets every saved value.
        /// </summary>
        public void clearSaved()
        {
            saved.Clear();
        }
    }
}
