// The host's part: creates the extension through the SDK stand-in, applies configuration steps, presses
// buttons and shows what the extension publishes. Host actions come from standard input, one a line:
//   apply <step> name=value ...   next <step> name=value ...   press <n>   update   wait <seconds>   show   quit
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.SDK.TwoN.Intercom;

using Action = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

public static class Program
{
    public static void Main()
    {
        // Both handlers are attached before onInitialize runs, so anything raised or logged while
        // initializing is printed too.
        var ext = new Extension(new DriverControllerCreationArgs(), new DriverImplementationResources());
        ext.EventRaised += id => Console.WriteLine("event: " + id);
        ext.ErrorLogged += message => Console.WriteLine("error log: " + message);

        // Lists each step with the items whose StepId matches it, so the user can see which names
        // apply and next accept.
        foreach (var step in ext.ConfigurationController.Definition.Steps)
        {
            Console.WriteLine("step " + step);
            foreach (var item in ext.ConfigurationController.Definition.Items.Where(i => i.StepId == step))
                Console.WriteLine(string.Format("  {0} ({1}, default '{2}'): {3}", item.Id, item.Type, item.DefaultValue, item.Label));
        }
        ext.onInitialize();

        string line;
        // Reading stops at end of input, which disposes the extension just as quit does.
        while ((line = Console.ReadLine()) != null)
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            switch (words[0])
            {
                case "apply":
                case "next":
                    // When a name repeats on one line, its last value wins. A run of spaces inside
                    // a value shrinks to one, because the line was split and then rejoined. For
                    // example, "apply net Host=front  door Port=443" gives Host the text "front
                    // door" and Port the long 443.
                    var values = new Dictionary<string, DriverEntityValue?>();
                    // A value runs up to the next name=, so it may hold spaces.
                    foreach (Match m in Regex.Matches(string.Join(" ", words.Skip(2)), @"(\S+)=(.*?)(?=\s+\S+=|$)"))
                        values[m.Groups[1].Value] = new DriverEntityValue(value(m.Groups[2].Value));
                    // A missing step word sends an empty step id. A null result counts as success,
                    // the same as an empty error list.
                    var errors = ext.ConfigurationController.ApplyConfigurationItems(words[0] == "apply" ? Action.Apply : Action.Next, words.Length > 1 ? words[1] : string.Empty, values);
                    if (errors == null || errors.Errors.Count == 0) Console.WriteLine("ok");
                    else foreach (var e in errors.Errors) Console.WriteLine(string.Format("configuration error: {0}: {1}", e.Key, e.Value));
                    break;
                case "press":
                    // "press 2" invokes the action SwitchScreens2, and a bare "press" invokes
                    // SwitchScreens. A false return means no action has that name.
                    Console.WriteLine(ext.InvokeAction("SwitchScreens" + (words.Length > 1 ? words[1] : string.Empty)) ? "pressed" : "no such button");
                    break;
                case "update":
                    ext.onUpdate();
                    break;
                case "wait":
                    // The number is parsed with the invariant culture, so "0.5" works in any
                    // locale. A missing number means one second, and text that is not a number
                    // throws FormatException, which ends the program.
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words.Length > 1 ? words[1] : "1", System.Globalization.CultureInfo.InvariantCulture)));
                    break;
                case "show":
                    // Ordinal ordering keeps the listing the same from run to run.
                    foreach (var p in ext.PropertyChangeTracker.Values.OrderBy(p => p.Key, StringComparer.Ordinal))
                        Console.WriteLine(string.Format("property {0} = {1}", p.Key, p.Value));
                    foreach (var e in ext.DriverEvents) Console.WriteLine(string.Format("driver event {0} ({1})", e.Key, e.Value));
                    Console.WriteLine("actions: " + string.Join(", ", ext.ActionNames.OrderBy(a => a, StringComparer.Ordinal)));
                    break;
                case "quit":
                    ext.Dispose();
                    return;
                default:
                    Console.WriteLine("unknown: " + words[0]);
                    break;
            }
        }
        ext.Dispose();
    }

    /// <summary>
    /// "true"/"false" → bool, digits → long, else the text.
    /// </summary>
    private static object value(string text)
    {
        // Booleans are tried first, and bool.TryParse ignores case. "-5" stays text because of the
        // minus sign. "007" becomes 7, and a digit run too long for a long fails TryParse and
        // stays text. Empty text stays empty text.
        bool b;
        long l;
        if (bool.TryParse(text, out b)) return b;
        if (text.Length > 0 && text.All(char.IsDigit) && long.TryParse(text, out l)) return l;
        return text;
    }
}
