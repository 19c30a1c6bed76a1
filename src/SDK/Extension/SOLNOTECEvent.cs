using System;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A driver event the host can react to (e.g. a doorbell), defined on the owner's entity.
    /// </summary>
    public class SOLNOTECEvent
    {
        private readonly ICPLLCOwner owner;
        private readonly bool log;

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public string ID { get; }
        public string Name { get; }

        /// <summary>
        /// Defines the event id with the name the host shows; with log set every trigger is written to the console.
        /// </summary>
        public SOLNOTECEvent(ICPLLCOwner owner, string id, string name, bool log)
        {
            this.owner = owner;
            this.log = log;
            ID = id;
            Name = name;
            owner?.Base?.DefineEvent(id, name);
        }

        /// <summary>
        /// Raises the event on the host.
        /// </summary>
        public void Trigger()
        {
            try
            {
                if (log) onConsole?.Invoke("Event triggered: " + Name);
                owner?.Base?.RaiseEvent(ID);
            }
            catch (Exception _) { onException?.Invoke("Event " + Name, _); }
        }

        /// <summary>
        /// Removes the event from the owner's Events and from the entity; unknown ids are ignored.
        /// </summary>
        public static void Remove(ICPLLCOwner owner, string id)
        {
            owner?.Events?.Remove(id);
            owner?.Base?.RemoveEvent(id);
        }
    }
}
