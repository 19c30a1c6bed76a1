// Stand-in for the Crestron Home driver SDK (the host's API): called members only.
// The host creates the driver with these, reads its configuration definition, applies configuration
// steps through its ConfigurationController, invokes its actions and listens to what it publishes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK
{
    public class DriverControllerCreationArgs
    {
    }

    public class DriverImplementationResources
    {
        public DriverInitLogger InitLogger { get; set; }
    }

    public class DriverInitLogger
    {
        public bool DebugEnabled { get; set; }
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>
    /// A value the host sends for a configuration item: text, a number or a boolean.
    /// </summary>
    public struct DriverEntityValue
    {
        public DriverEntityValue(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public override string ToString()
        {
            return Convert.ToString(Value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>
    /// Errors of one configuration round, by item id.
    /// </summary>
    public class ConfigurationItemErrors
    {
        public ConfigurationItemErrors(IDictionary<string, string> errors)
        {
            Errors = new Dictionary<string, string>(errors);
        }

        public IReadOnlyDictionary<string, string> Errors { get; }
    }

    public class ConfigurationItem
    {
        public string StepId { get; set; }
        public string Id { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// "string", "password", "number" or "boolean".
        /// </summary>
        public string Type { get; set; }
        public object DefaultValue { get; set; }
    }

    public class ConfigurationDefinition
    {
        public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();

        /// <summary>
        /// The steps in the order their first item appears.
        /// </summary>
        public IEnumerable<string> Steps => Items.Select(item => item.StepId).Distinct();
    }

    public class ConfigurationArgs
    {
        public ConfigurationDefinition Definition { get; } = new ConfigurationDefinition();
    }

    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { Configure, Apply, Next }

        protected DataDrivenConfigurationController(ConfigurationArgs args)
        {
            Definition = args.Definition;
        }

        public ConfigurationDefinition Definition { get; }

        public abstract ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
    }

    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        public delegate ConfigurationItemErrors ApplyConfigurationItemValuesFunc(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

        private readonly ApplyConfigurationItemValuesFunc func;

        public DelegateDataDrivenConfigurationController(ConfigurationArgs args, ApplyConfigurationItemValuesFunc func) : base(args)
        {
            this.func = func;
        }

        public override ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return func(action, stepId, values);
        }
    }
}
