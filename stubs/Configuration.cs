// Stand-in for the driver host's SDK: the configuration types and the data-driven configuration
// controller that serves a driver's catalog, with only the members the driver (and the example
// host) call. Not the host's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Data.DeviceConfiguration;

namespace Crestron.DeviceDrivers.EntityModel.Data.DeviceConfiguration
{
    /// <summary>
    /// One configuration value a driver asks for; DataType is "string", "boolean" or "integer".
    /// </summary>
    public sealed class ConfigurationItem
    {
        public ConfigurationItem(string id, string dataType)
        {
            Id = id;
            DataType = dataType;
        }

        public string Id { get; private set; }
        public string DataType { get; private set; }
    }

    public sealed class ConfigurationStep
    {
        public ConfigurationStep(string id, ICollection<ConfigurationItem> configurationItems)
        {
            Id = id;
            ConfigurationItems = configurationItems;
        }

        public string Id { get; private set; }
        public ICollection<ConfigurationItem> ConfigurationItems { get; private set; }
    }

    public sealed class ApplyConfigurationResult
    {
        public ApplyConfigurationResult(ICollection<ConfigurationItem> remainingConfigurationItemsToSet, ICollection<string> invalidConfigurationItemIdsReceived, IDictionary<string, string> configurationErrorsByItemId)
        {
            RemainingConfigurationItemsToSet = remainingConfigurationItemsToSet;
            InvalidConfigurationItemIdsReceived = invalidConfigurationItemIdsReceived;
            ConfigurationErrorsByItemId = configurationErrorsByItemId;
        }

        public ICollection<ConfigurationItem> RemainingConfigurationItemsToSet { get; private set; }
        public ICollection<string> InvalidConfigurationItemIdsReceived { get; private set; }
        public IDictionary<string, string> ConfigurationErrorsByItemId { get; private set; }
    }

    public sealed class ApplyConfigurationStepResult
    {
        public ApplyConfigurationStepResult(ConfigurationStep nextConfigurationStep, ICollection<string> invalidConfigurationItemIdsReceived, IDictionary<string, string> configurationErrorsByItemId, string errorMessage)
        {
            NextConfigurationStep = nextConfigurationStep;
            InvalidConfigurationItemIdsReceived = invalidConfigurationItemIdsReceived;
            ConfigurationErrorsByItemId = configurationErrorsByItemId;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Null after the last step.
        /// </summary>
        public ConfigurationStep NextConfigurationStep { get; private set; }
        public ICollection<string> InvalidConfigurationItemIdsReceived { get; private set; }
        public IDictionary<string, string> ConfigurationErrorsByItemId { get; private set; }
        public string ErrorMessage { get; private set; }
    }

    public sealed class ConfigurationValueCollection
    {
        public ConfigurationValueCollection(IDictionary<string, string> configurationSettings)
        {
            ConfigurationSettings = configurationSettings;
        }

        public IDictionary<string, string> ConfigurationSettings { get; private set; }
    }

    public sealed class ConfigurationListChangedEventArgs : EventArgs
    {
        public ConfigurationListChangedEventArgs(string controllerId, ICollection<ConfigurationItem> addedItems, ICollection<string> removedItemIds)
        {
            ControllerId = controllerId;
            AddedItems = addedItems;
            RemovedItemIds = removedItemIds;
        }

        public string ControllerId { get; private set; }
        public ICollection<ConfigurationItem> AddedItems { get; private set; }
        public ICollection<string> RemovedItemIds { get; private set; }
    }

    // Types only: the driver relays these events but the stand-in never raises them.
    public sealed class ConfigurationItemsUpdatedEventArgs : EventArgs
    {
    }

    public sealed class StatusChangedEventArgs : EventArgs
    {
    }

    public enum DriverControllerStatus
    {
        Offline,
        Online
    }

    /// <summary>
    /// Sends data on a driver's transport; this driver has none.
    /// </summary>
    public delegate void TransportTx(string data);
}

namespace Crestron.DeviceDrivers.SDK
{
    public interface IDriverConfigurationController
    {
        event EventHandler<ConfigurationItemsUpdatedEventArgs> ConfigurationItemsUpdated;
        event EventHandler<ConfigurationListChangedEventArgs> ConfigurationListChanged;
        event EventHandler<StatusChangedEventArgs> StatusChanged;

        ApplyConfigurationResult ApplyConfiguration(IDictionary<string, string> values);
        ConfigurationValueCollection GetAllConfigurationValues();
        DriverControllerStatus GetStatus();
        void SetTransportImplementation(TransportTx transportTx, Action<string, Action<string>> addRxHandler, Action<string, Action<string>> removeRxHandler);
        void UnsetTransportImplementation();
        ConfigurationStep GetFirstConfigurationStep();
        ApplyConfigurationStepResult ApplyConfigurationStep(string stepId, IDictionary<string, string> values);
    }

    /// <summary>
    /// What a driver reports back from an apply: errors by item id, or one message.
    /// </summary>
    public sealed class ConfigurationItemErrors
    {
        public ConfigurationItemErrors(IDictionary<string, string> errorsByItemId, string message)
        {
            ErrorsByItemId = errorsByItemId;
            Message = message;
        }

        public IDictionary<string, string> ErrorsByItemId { get; private set; }
        public string Message { get; private set; }
    }

    public sealed class DataDrivenConfigurationControllerArgs
    {
        private DataDrivenConfigurationControllerArgs(IList<ConfigurationStep> steps)
        {
            Steps = steps;
        }

        public IList<ConfigurationStep> Steps { get; private set; }

        public static DataDrivenConfigurationControllerArgs FromResources(DriverControllerCreationArgs args, DriverImplementationResources resources, string controllerId)
        {
            return new DataDrivenConfigurationControllerArgs(resources.ConfigurationSteps);
        }
    }

    /// <summary>
    /// Serves a driver's catalog as steps in order, converts each received string to its item's
    /// type, hands the converted values to the driver and stores them once the driver accepts
    /// them.
    /// </summary>
    public abstract class DataDrivenConfigurationController : IDriverConfigurationController
    {
        public enum ApplyConfigurationAction
        {
            Validate,
            Apply
        }

        private readonly IList<ConfigurationStep> _steps;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        protected DataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args)
        {
            _steps = args.Steps;
        }

#pragma warning disable CS0067 // The stand-in has nothing that would raise these.
        public event EventHandler<ConfigurationItemsUpdatedEventArgs> ConfigurationItemsUpdated;
        public event EventHandler<ConfigurationListChangedEventArgs> ConfigurationListChanged;
        public event EventHandler<StatusChangedEventArgs> StatusChanged;
#pragma warning restore CS0067

        /// <summary>
        /// The driver's own apply; null means the values are accepted.
        /// </summary>
        protected abstract ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

        public ApplyConfigurationResult ApplyConfiguration(IDictionary<string, string> values)
        {
            List<string> invalidIds = new List<string>();
            Dictionary<string, string> errors = new Dictionary<string, string>();
            IEnumerable<ConfigurationItem> catalog = _steps.SelectMany(s => s.ConfigurationItems);
            Apply(null, catalog, values, invalidIds, errors);
            List<ConfigurationItem> remaining = catalog.Where(i => !_values.ContainsKey(i.Id)).ToList();
            return new ApplyConfigurationResult(remaining, invalidIds, errors);
        }

        public ConfigurationStep GetFirstConfigurationStep()
        {
            return _steps.Count > 0 ? _steps[0] : null;
        }

        /// <summary>
        /// Applies the values of one step and gives the step after it.
        /// </summary>
        public ApplyConfigurationStepResult ApplyConfigurationStep(string stepId, IDictionary<string, string> values)
        {
            List<string> invalidIds = new List<string>();
            Dictionary<string, string> errors = new Dictionary<string, string>();
            int index = 0;
            while (index < _steps.Count && _steps[index].Id != stepId)
            {
                index++;
            }
            if (index == _steps.Count)
            {
                return new ApplyConfigurationStepResult(null, invalidIds, errors, "Unknown configuration step: " + stepId);
            }
            string message = Apply(stepId, _steps[index].ConfigurationItems, values, invalidIds, errors);
            ConfigurationStep next = index + 1 < _steps.Count ? _steps[index + 1] : null;
            return new ApplyConfigurationStepResult(next, invalidIds, errors, message);
        }

        public ConfigurationValueCollection GetAllConfigurationValues()
        {
            return new ConfigurationValueCollection(new Dictionary<string, string>(_values));
        }

        public DriverControllerStatus GetStatus()
        {
            return DriverControllerStatus.Online;
        }

        // The driver has no transport, so there is nothing to hand one to.
        public void SetTransportImplementation(TransportTx transportTx, Action<string, Action<string>> addRxHandler, Action<string, Action<string>> removeRxHandler)
        {
        }

        public void UnsetTransportImplementation()
        {
        }

        /// <summary>
        /// Reports ids that are not among <paramref name="items"/> and values that do not convert,
        /// hands the rest to the driver and stores them when it accepts them. Returns the driver's
        /// message when it refused them.
        /// </summary>
        private string Apply(string stepId, IEnumerable<ConfigurationItem> items, IDictionary<string, string> values, List<string> invalidIds, Dictionary<string, string> errors)
        {
            Dictionary<string, ConfigurationItem> itemsById = items.ToDictionary(i => i.Id);
            Dictionary<string, DriverEntityValue?> converted = new Dictionary<string, DriverEntityValue?>();
            foreach (KeyValuePair<string, string> value in values)
            {
                ConfigurationItem item;
                if (!itemsById.TryGetValue(value.Key, out item))
                {
                    invalidIds.Add(value.Key);
                    continue;
                }
                DriverEntityValue? entityValue = Convert(item, value.Value);
                if (entityValue == null)
                {
                    errors[value.Key] = "'" + value.Value + "' is not a valid " + item.DataType;
                    continue;
                }
                converted[value.Key] = entityValue;
            }
            if (converted.Count == 0)
            {
                return null;
            }

            ConfigurationItemErrors refused = ApplyConfigurationItems(ApplyConfigurationAction.Apply, stepId, converted);
            if (refused == null)
            {
                foreach (string id in converted.Keys)
                {
                    _values[id] = values[id];
                }
                return null;
            }
            // None of the values was stored: each gets the driver's error for its id, or else the
            // driver's message.
            foreach (string id in converted.Keys)
            {
                string error;
                errors[id] = (refused.ErrorsByItemId != null && refused.ErrorsByItemId.TryGetValue(id, out error)) ? error : refused.Message;
            }
            return refused.Message;
        }

        /// <summary>
        /// Null when the text does not fit the item's type.
        /// </summary>
        private static DriverEntityValue? Convert(ConfigurationItem item, string text)
        {
            if (item.DataType == "boolean")
            {
                bool flag;
                return bool.TryParse(text, out flag) ? new DriverEntityValue(flag) : (DriverEntityValue?)null;
            }
            if (item.DataType == "integer")
            {
                long number;
                return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? new DriverEntityValue(number) : (DriverEntityValue?)null;
            }
            return new DriverEntityValue(text);
        }
    }

    /// <summary>
    /// A data-driven controller whose apply is a delegate the driver hands in.
    /// </summary>
    public sealed class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> _apply;

        /// <param name="notUsed1">Always null from the driver.</param>
        /// <param name="notUsed2">Always null from the driver.</param>
        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args, Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply, object notUsed1, object notUsed2)
            : base(args)
        {
            _apply = apply;
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return _apply(action, stepId, values);
        }
    }
}
