// Stand-in for Crestron.SimplSharp, the control system's console: called members only.
// The control system's answers to console commands are supplied by a run or a test through Answer.
using System;
using System.Collections.Generic;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        private static readonly Dictionary<string, string> answers = new Dictionary<string, string>();

        /// <summary>
        /// Sets the text the control system gives for a console command; null removes it.
        /// </summary>
        public static void Answer(string command, string text)
        {
            lock (answers)
            {
                if (text == null) answers.Remove(command);
                else answers[command] = text;
            }
        }

        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// False, with an empty response, for a command that has no answer.
        /// </summary>
        public static bool SendControlSystemCommand(string command, ref string response)
        {
            lock (answers)
            {
                string text;
                var found = answers.TryGetValue(command ?? string.Empty, out text);
                response = found ? text : string.Empty;
                return found;
            }
        }
    }
}
