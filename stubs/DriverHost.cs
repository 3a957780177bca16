// Stand-in for the driver host's SDK: the entry point a host loads, the creation arguments and
// resources, and the controller through which a host reaches the driver's entity. Not the host's
// code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Data.DeviceConfiguration;
using Crestron.DeviceDrivers.EntityModel.Logging;

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>
    /// The class a host creates from a driver assembly.
    /// </summary>
    public abstract class DriverAssemblyEntryPoint
    {
        public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
    }

    public sealed class DriverControllerCreationArgs
    {
        public DriverControllerCreationArgs(string driverDataDirectoryPath, string driverId)
        {
            DriverDataDirectoryPath = driverDataDirectoryPath;
            DriverId = driverId;
        }

        public string DriverDataDirectoryPath { get; private set; }
        public string DriverId { get; private set; }
    }

    /// <summary>
    /// What a driver assembly brings with it: its configuration catalog and its loggers.
    /// </summary>
    public sealed class DriverImplementationResources
    {
        /// <summary>
        /// The name under which a driver embeds its catalog.
        /// </summary>
        public const string CatalogResourceName = "ConfigurationCatalog.xml";

        private DriverImplementationResources(IList<ConfigurationStep> configurationSteps, DriverLogger logger)
        {
            ConfigurationSteps = configurationSteps;
            Logger = logger;
        }

        public IList<ConfigurationStep> ConfigurationSteps { get; private set; }
        public DriverLogger Logger { get; private set; }

        /// <summary>
        /// The log used while the driver starts; the stand-in keeps one log for both.
        /// </summary>
        public DriverLogger InitLogger
        {
            get { return Logger; }
        }

        /// <summary>
        /// Reads the catalog embedded in the assembly of <paramref name="driverType"/>: steps of
        /// items, each item with an id and a type.
        /// </summary>
        public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args, Type driverType)
        {
            XDocument catalog;
            using (Stream stream = driverType.Assembly.GetManifestResourceStream(CatalogResourceName))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException(driverType.Assembly.GetName().Name + " embeds no " + CatalogResourceName);
                }
                catalog = XDocument.Load(stream);
            }
            List<ConfigurationStep> steps = catalog.Root.Elements("step")
                .Select(step => new ConfigurationStep(
                    (string)step.Attribute("id"),
                    step.Elements("item").Select(item => new ConfigurationItem((string)item.Attribute("id"), (string)item.Attribute("type"))).ToList()))
                .ToList();
            return new DriverImplementationResources(steps, new DriverLogger(args.DriverId));
        }
    }

    /// <summary>
    /// How a host reaches a driver: its configuration, its properties and commands, and notices
    /// of what it raises and changes.
    /// </summary>
    public abstract class DriverController : IDisposable
    {
        public abstract IDriverConfigurationController ConfigurationController { get; }

        public abstract event Action<DriverEntityEvent> EntityEventRaised;
        public abstract event Action<IReadOnlyDictionary<string, DriverEntityValue>> PropertiesChanged;
        public abstract event Action DefinitionChanged;

        /// <summary>
        /// Null when no property has that id.
        /// </summary>
        public abstract DriverEntityValue? GetPropertyValue(string propertyId);

        /// <summary>
        /// Runs a command; an unknown id gives an error result.
        /// </summary>
        public abstract void ExecuteCommand(string commandId, IDictionary<string, DriverEntityValue> args, Action<DriverEntityCommandResult> resultCallback);

        /// <summary>
        /// Every command and event id with its friendly name (null where it has none).
        /// </summary>
        public abstract IDictionary<string, string> GetCommandNames();
        public abstract IDictionary<string, string> GetEventNames();

        public abstract void Dispose();
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>
    /// An entity together with the configuration controller that configures it.
    /// </summary>
    public sealed class ConfigurableDriverEntity
    {
        public ConfigurableDriverEntity(string controllerId, ReflectedAttributeDriverEntity entity, IDriverConfigurationController configurationController)
        {
            Entity = entity;
            ConfigurationController = configurationController;
        }

        public ReflectedAttributeDriverEntity Entity { get; private set; }
        public IDriverConfigurationController ConfigurationController { get; private set; }
    }

    /// <summary>
    /// Dispatches a host's calls to the root entity.
    /// </summary>
    public sealed class DispatchingDeviceController : DriverController
    {
        private readonly ConfigurableDriverEntity _root;

        /// <param name="notUsed">Always null from the driver.</param>
        public DispatchingDeviceController(ConfigurableDriverEntity root, DriverControllerCreationArgs args, object notUsed)
        {
            _root = root;
        }

        public override IDriverConfigurationController ConfigurationController
        {
            get { return _root.ConfigurationController; }
        }

        public override event Action<DriverEntityEvent> EntityEventRaised
        {
            add { _root.Entity.EntityEventRaised += value; }
            remove { _root.Entity.EntityEventRaised -= value; }
        }

        public override event Action<IReadOnlyDictionary<string, DriverEntityValue>> PropertiesChanged
        {
            add { _root.Entity.PropertiesChanged += value; }
            remove { _root.Entity.PropertiesChanged -= value; }
        }

        public override event Action DefinitionChanged
        {
            add { _root.Entity.DefinitionChanged += value; }
            remove { _root.Entity.DefinitionChanged -= value; }
        }

        public override DriverEntityValue? GetPropertyValue(string propertyId)
        {
            BoundItem<PropertyInstance> property = _root.Entity.GetProperty(propertyId);
            return property == null ? null : property.Item.GetValue(property.Target, null);
        }

        public override void ExecuteCommand(string commandId, IDictionary<string, DriverEntityValue> args, Action<DriverEntityCommandResult> resultCallback)
        {
            BoundItem<CommandInstance> command = _root.Entity.GetCommand(commandId);
            if (command == null)
            {
                resultCallback(new DriverEntityCommandResult(true, new DriverEntityValue("Unknown command: " + commandId)));
                return;
            }
            command.Item.Execute(command.Target, args ?? new Dictionary<string, DriverEntityValue>(), null, resultCallback);
        }

        public override IDictionary<string, string> GetCommandNames()
        {
            return _root.Entity.GetCommandNames();
        }

        public override IDictionary<string, string> GetEventNames()
        {
            return _root.Entity.GetEventNames();
        }

        public override void Dispose()
        {
            _root.Entity.Dispose();
        }
    }
}
