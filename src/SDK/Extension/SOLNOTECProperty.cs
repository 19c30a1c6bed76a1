namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A property the extension publishes to the host, kept in the owner's Properties by key.
    /// </summary>
    public abstract class SOLNOTECProperty
    {
        protected readonly ICPLLCOwner owner;

        public string Key { get; }

        protected SOLNOTECProperty(ICPLLCOwner owner, string key)
        {
            this.owner = owner;
            Key = key;
        }

        /// <summary>
        /// The current value, untyped.
        /// </summary>
        public abstract object Get();

        protected void publish(object value)
        {
            owner?.Base?.PropertyChangeTracker.Publish(Key, value);
        }
    }

    /// <summary>
    /// A typed property; every value set is published to the host under its key.
    /// </summary>
    public class SOLNOTECProperty<T> : SOLNOTECProperty
    {
        private readonly object valueLock = new object();
        private T value;

        /// <summary>
        /// Only owner, key and the value are used; the rest describe the property to a host that shows them.
        /// The initial value (default of T) is published at once.
        /// </summary>
        public SOLNOTECProperty(ICPLLCOwner owner, string key, string label, string description, string unit, string group,
            bool isHidden, bool isReadOnly, bool isList, string minimum, string maximum, string step, string format, string[] options)
            : base(owner, key)
        {
            publish(value);
        }

        public T Value
        {
            get { lock (valueLock) return value; }
            set
            {
                lock (valueLock) this.value = value;
                publish(value);
            }
        }

        public override object Get() => Value;
    }
}
