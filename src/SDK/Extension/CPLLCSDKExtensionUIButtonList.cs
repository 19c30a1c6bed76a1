using System;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A list of number buttons. Button n (1-based) is published as property item+n (its name) and
    /// pressed through action item+n; onButtonPressed gets the zero-based button.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList : IDisposable
    {
        protected readonly ICPLLCOwner owner;
        private readonly string[] names;

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<int> onButtonPressed;

        public string Item { get; }
        public int Number { get; }
        /// <summary>
        /// The list's place among the extension's UI parts.
        /// </summary>
        public int Index { get; }

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, int index, string item, int number)
        {
            this.owner = owner;
            Index = index;
            Item = item;
            Number = number;
            names = new string[number];
        }

        /// <summary>
        /// The name of a zero-based button.
        /// </summary>
        public string Name(int button) => button >= 0 && button < Number ? names[button] ?? string.Empty : null;

        public void setName(int button, string name)
        {
            if (button >= 0 && button < Number) names[button] = name ?? string.Empty;
        }

        public virtual void establishProperties()
        {
            for (var n = 1; n <= Number; n++)
                owner.Properties[Item + n] = new SOLNOTECProperty<string>(owner, Item + n, null, null, null, null, false, true, false, null, null, null, null, null) { Value = Name(n - 1) };
        }

        public void establishActions()
        {
            for (var n = 1; n <= Number; n++)
            {
                var button = n - 1;
                owner.Base.DefineAction(Item + n, () => press(button));
            }
        }

        private void press(int button)
        {
            try
            {
                onConsole?.Invoke(string.Format("{0}{1} pressed", Item, button + 1));
                pressed(button);
            }
            catch (Exception _) { onException?.Invoke("Button " + Item + (button + 1), _); }
        }

        protected virtual void pressed(int button)
        {
            onButtonPressed?.Invoke(button);
        }

        /// <summary>
        /// Publishes the button names.
        /// </summary>
        public virtual void updateUI()
        {
            using (owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
                for (var n = 1; n <= Number; n++)
                {
                    SOLNOTECProperty p;
                    if (owner.Properties.TryGetValue(Item + n, out p) && p is SOLNOTECProperty<string> s) s.Value = Name(n - 1);
                }
        }

        /// <summary>
        /// Presses after this do nothing.
        /// </summary>
        public void Dispose()
        {
            onButtonPressed = null;
        }
    }
}
