using System;
using System.Collections.Generic;
using System.Text;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A list of up to a fixed number of text lines on a page; each line is a property of its own
    /// (the name + its number from 1), which the page's list shows.
    /// </summary>
    public class CPLLCSDKExtensionUITextList : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        ICPLLCOwner owner;
        string name;
        int index;
        int lines;
        bool numbered;
        bool scroll;
        bool isTesting;
        readonly List<SOLNOTECProperty<string>> properties = new List<SOLNOTECProperty<string>>();

        /// <summary>
        /// A numbered list shows its lines numbered; a scrolling one scrolls instead of growing.
        /// </summary>
        public CPLLCSDKExtensionUITextList(ICPLLCOwner owner, string name, int index, int lines, bool numbered, bool scroll)
        {
            this.owner = owner;
            this.name = name;
            this.index = index;
            this.lines = lines;
            this.numbered = numbered;
            this.scroll = scroll;
        }

        public void Link(bool isTesting)
        {
            this.isTesting = isTesting;
        }

        public void establishProperties()
        {
            properties.Clear();
            for (var i = 1; i <= lines; i++)
            {
                var p = new SOLNOTECProperty<string>(owner, name + i, null, null, null, null, false, true, false, null, null, null, null, null) { Value = string.Empty };
                owner.Properties[p.Key] = p;
                properties.Add(p);
            }
        }

        public void initializeUI() => setLines(new List<string>());

        /// <summary>
        /// Publishes the first lines in order and empties the rest; lines past the list's size are
        /// dropped.
        /// </summary>
        public void setLines(List<string> text)
        {
            try
            {
                if (isTesting && text.Count > lines) onConsole?.Invoke(string.Format("{0}: {1} lines, {2} shown.", name, text.Count, lines));
                for (var i = 0; i < properties.Count; i++)
                    properties[i].Value = i < text.Count ? text[i] ?? string.Empty : string.Empty;
            }
            catch (Exception _) { onException?.Invoke(name + " lines", _); }
        }

        /// <summary>
        /// The list with one item per line property.
        /// </summary>
        public string createUI(int indent)
        {
            var tag = numbered ? "ol" : "ul";
            var html = new StringBuilder("\n" + new string(' ', indent) + "<" + tag + " class=\"text-list" + (scroll ? " scroll" : string.Empty) + "\" id=\"" + name + "\" data-index=\"" + index + "\">");
            for (var i = 1; i <= lines; i++)
                html.Append("\n" + new string(' ', indent + 2) + "<li data-property=\"" + name + i + "\"></li>");
            return html.Append("\n" + new string(' ', indent) + "</" + tag + ">").ToString();
        }

        public void Dispose()
        {
            foreach (var p in properties) owner?.Properties?.Remove(p.Key);
            properties.Clear();
        }
    }
}
