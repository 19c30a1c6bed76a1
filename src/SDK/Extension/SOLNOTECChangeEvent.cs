using System;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A pair of driver events for a two-way change (e.g. started/stopped); both are kept in the owner's Events.
    /// </summary>
    public class SOLNOTECChangeEvent
    {
        private readonly object stateLock = new object();
        private readonly SOLNOTECEvent onEvent;
        private readonly SOLNOTECEvent offEvent;
        private bool state;

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public SOLNOTECChangeEvent(ICPLLCOwner owner, string id, string name, string id2, string name2)
        {
            onEvent = new SOLNOTECEvent(owner, id, name, false);
            offEvent = new SOLNOTECEvent(owner, id2, name2, false);
            if (owner?.Events == null) return;
            owner.Events[id] = onEvent;
            owner.Events[id2] = offEvent;
        }

        /// <summary>
        /// Raises the first event when the state turns true and the second when it turns false.
        /// A new or reset state counts as false: the first Update(true) raises, Update(false) does not.
        /// </summary>
        public void Update(bool state)
        {
            lock (stateLock)
            {
                if (this.state == state) return;
                this.state = state;
            }
            var e = state ? onEvent : offEvent;
            try
            {
                onConsole?.Invoke("Change event: " + e.Name);
                e.Trigger();
            }
            catch (Exception _) { onException?.Invoke("Change event " + e.Name, _); }
        }

        /// <summary>
        /// Forgets the last state, so the next change to true is reported as new.
        /// </summary>
        public void Reset()
        {
            lock (stateLock) state = false;
        }
    }
}
