// Stand-in for the Crestron Home driver entity model (the host's API): called members only.
// What a driver publishes reaches the host here: property values, driver events, actions,
// definition changes and error-log lines.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>
    /// Publishes property values; inside a batch they are held and published together when the
    /// outermost batch ends.
    /// </summary>
    public class PropertyChangeTracker
    {
        private readonly object gate = new object();
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly List<KeyValuePair<string, object>> pending = new List<KeyValuePair<string, object>>();
        private int batches;

        public event Action<string, object> PropertyChanged;

        public IReadOnlyDictionary<string, object> Values
        {
            get { lock (gate) return new Dictionary<string, object>(values); }
        }

        public IDisposable StartBatchedUpdate(bool immediate)
        {
            lock (gate) batches++;
            return new Batch(this);
        }

        public void Publish(string key, object value)
        {
            lock (gate)
            {
                if (batches > 0)
                {
                    pending.Add(new KeyValuePair<string, object>(key, value));
                    return;
                }
                values[key] = value;
            }
            PropertyChanged?.Invoke(key, value);
        }

        private void end()
        {
            List<KeyValuePair<string, object>> flushed;
            lock (gate)
            {
                if (--batches > 0) return;
                flushed = new List<KeyValuePair<string, object>>(pending);
                pending.Clear();
                foreach (var item in flushed) values[item.Key] = item.Value;
            }
            foreach (var item in flushed) PropertyChanged?.Invoke(item.Key, item.Value);
        }

        private sealed class Batch : IDisposable
        {
            private PropertyChangeTracker tracker;

            public Batch(PropertyChangeTracker tracker)
            {
                this.tracker = tracker;
            }

            public void Dispose()
            {
                tracker?.end();
                tracker = null;
            }
        }
    }

    public abstract class DriverEntity
    {
        private readonly Dictionary<string, Action> actions = new Dictionary<string, Action>();
        private readonly Dictionary<string, string> events = new Dictionary<string, string>();

        public PropertyChangeTracker PropertyChangeTracker { get; } = new PropertyChangeTracker();

        public DataDrivenConfigurationController ConfigurationController { get; set; }

        public event Action DefinitionChanged;
        public event Action<string> EventRaised;
        public event Action<string> ErrorLogged;

        public void RaiseDefinitionChangedEvent()
        {
            DefinitionChanged?.Invoke();
        }

        /// <summary>
        /// Driver events by id, with the name the host shows.
        /// </summary>
        public IReadOnlyDictionary<string, string> DriverEvents
        {
            get { lock (events) return new Dictionary<string, string>(events); }
        }

        public IReadOnlyCollection<string> ActionNames
        {
            get { lock (actions) return new List<string>(actions.Keys); }
        }

        public void DefineEvent(string id, string name)
        {
            lock (events) events[id] = name;
        }

        public void RemoveEvent(string id)
        {
            lock (events) events.Remove(id);
        }

        public void RaiseEvent(string id)
        {
            lock (events) if (!events.ContainsKey(id)) return;
            EventRaised?.Invoke(id);
        }

        public void DefineAction(string id, Action action)
        {
            lock (actions) actions[id] = action;
        }

        /// <summary>
        /// The host invokes an action, e.g. a button press; false when the driver has none of that id.
        /// </summary>
        public bool InvokeAction(string id)
        {
            Action action;
            lock (actions) if (!actions.TryGetValue(id, out action)) return false;
            action();
            return true;
        }

        public void LogError(string message)
        {
            ErrorLogged?.Invoke(message);
        }
    }
}
