// Stand-in for the driver host's SDK: the property, command and event instances an entity
// registers, the UI-definition property and the extension command executors. Not the host's code.
using System;
using System.Collections.Generic;
using System.IO;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>
    /// A registered item together with the object it runs on.
    /// </summary>
    public sealed class BoundItem<T>
    {
        public BoundItem(object target, T item)
        {
            Target = target;
            Item = item;
        }

        public object Target { get; private set; }
        public T Item { get; private set; }
    }

    public abstract class PropertyInstance
    {
        protected PropertyInstance(DriverEntityPropertyDefinition definition, DriverEntityPropertyMetadata metadata)
        {
            Definition = definition;
            Metadata = metadata;
        }

        public DriverEntityPropertyDefinition Definition { get; private set; }
        public DriverEntityPropertyMetadata Metadata { get; private set; }

        public abstract DriverEntityValue? GetValue(object instance, EntityTypeLookup typeLookup);
    }

    /// <summary>
    /// A property whose value is whatever was last stored in Value.
    /// </summary>
    public sealed class CachedPropertyInstance : PropertyInstance
    {
        public CachedPropertyInstance(DriverEntityPropertyDefinition definition, DriverEntityPropertyMetadata metadata)
            : base(definition, metadata)
        {
        }

        public DriverEntityValue? Value { get; set; }

        public override DriverEntityValue? GetValue(object instance, EntityTypeLookup typeLookup)
        {
            return Value;
        }
    }

    public abstract class CommandInstance
    {
        protected CommandInstance(DriverEntityCommandDefinition definition)
        {
            Definition = definition;
        }

        /// <summary>
        /// Null for commands that carry no friendly name.
        /// </summary>
        public DriverEntityCommandDefinition Definition { get; private set; }

        public abstract void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup typeLookup, Action<DriverEntityCommandResult> resultCallback);
    }

    /// <summary>
    /// A command that runs the delegate it was made with.
    /// </summary>
    public sealed class DelegateCommandInstance : CommandInstance
    {
        public delegate void ExecuteMethod(string commandId, object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup typeLookup, Action<DriverEntityCommandResult> resultCallback);

        private readonly string _id;
        private readonly ExecuteMethod _method;

        public DelegateCommandInstance(string id, DriverEntityCommandDefinition definition, DriverEntityCommandMetadata metadata, ExecuteMethod method, string[] sendsEvents)
            : base(definition)
        {
            _id = id;
            _method = method;
        }

        public override void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup typeLookup, Action<DriverEntityCommandResult> resultCallback)
        {
            _method(_id, instance, args, typeLookup, resultCallback);
        }
    }

    public abstract class EventInstance
    {
        protected EventInstance(DriverEntityEventDefinition definition)
        {
            Definition = definition;
        }

        public DriverEntityEventDefinition Definition { get; private set; }
    }

    /// <summary>
    /// An event that the entity raises itself through RaiseEntityEvent.
    /// </summary>
    public sealed class ManuallyRaisedEventInstance : EventInstance
    {
        public ManuallyRaisedEventInstance(string id, DriverEntityEventDefinition definition, DriverEntityEventMetadata metadata)
            : base(definition)
        {
        }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    using Crestron.DeviceDrivers.EntityModel;

    /// <summary>
    /// The tile UI definition read from the driver's data folder.
    /// </summary>
    public sealed class UiDefinitionProperty : PropertyInstance
    {
        public const string FileName = "UiDefinition.xml";

        private readonly string _xml;

        private UiDefinitionProperty(string xml)
            : base(new DriverEntityPropertyDefinition(), new DriverEntityPropertyMetadata())
        {
            _xml = xml;
        }

        /// <summary>
        /// Null when the folder holds no UI definition file.
        /// </summary>
        public static UiDefinitionProperty LoadFromDirectoryIfExists(string directory, DriverLogger logger, LogEntryLevel level)
        {
            string path = string.IsNullOrEmpty(directory) ? null : Path.Combine(directory, FileName);
            if (path == null || !File.Exists(path))
            {
                return null;
            }
            logger.Log(level, "UI definition loaded from " + path);
            return new UiDefinitionProperty(File.ReadAllText(path));
        }

        public override DriverEntityValue? GetValue(object instance, EntityTypeLookup typeLookup)
        {
            return new DriverEntityValue(_xml);
        }
    }

    /// <summary>
    /// The extension commands' common route: find an entity command by the id one argument holds
    /// and run it.
    /// </summary>
    public abstract class ExtensionLookupExecutor : CommandInstance
    {
        private readonly Func<string, BoundItem<CommandInstance>> _lookup;
        private readonly DriverLogger _logger;

        protected ExtensionLookupExecutor(Func<string, BoundItem<CommandInstance>> lookup, DriverLogger logger)
            : base(null)
        {
            _lookup = lookup;
            _logger = logger;
        }

        /// <summary>
        /// Looks up the id held in args[idArgument] and runs what it finds with runArgs; a missing
        /// or unknown id is logged and reported as an error result.
        /// </summary>
        protected void RunNamed(IDictionary<string, DriverEntityValue> args, string idArgument, IDictionary<string, DriverEntityValue> runArgs, EntityTypeLookup typeLookup, Action<DriverEntityCommandResult> resultCallback)
        {
            DriverEntityValue idValue;
            string id = (args != null && args.TryGetValue(idArgument, out idValue)) ? idValue.GetValue<string>() : null;
            BoundItem<CommandInstance> found = string.IsNullOrEmpty(id) ? null : _lookup(id);
            if (found == null)
            {
                string message = "Unknown " + idArgument + ": " + (id ?? "<none>");
                _logger.Log(LogEntryLevel.Error, message);
                if (resultCallback != null)
                {
                    resultCallback(new DriverEntityCommandResult(true, new DriverEntityValue(message)));
                }
                return;
            }
            found.Item.Execute(found.Target, runArgs, typeLookup, resultCallback);
        }
    }

    /// <summary>
    /// extension:doCommand: runs the entity command named by the commandId argument, with the
    /// same arguments.
    /// </summary>
    public sealed class ExtensionDoCommandExecutor : ExtensionLookupExecutor
    {
        public ExtensionDoCommandExecutor(Func<string, BoundItem<CommandInstance>> lookup, DriverLogger logger)
            : base(lookup, logger)
        {
        }

        public override void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup typeLookup, Action<DriverEntityCommandResult> resultCallback)
        {
            RunNamed(args, "commandId", args, typeLookup, resultCallback);
        }
    }

    /// <summary>
    /// extension:setPropertyValue: the same route as doCommand for a propertyId and a value; the
    /// item the lookup finds for the id is run with the value as its one argument.
    /// </summary>
    public sealed class ExtensionSetPropertyValueExecutor : ExtensionLookupExecutor
    {
        public ExtensionSetPropertyValueExecutor(Func<string, BoundItem<CommandInstance>> lookup, DriverLogger logger)
            : base(lookup, logger)
        {
        }

        public override void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup typeLookup, Action<DriverEntityCommandResult> resultCallback)
        {
            Dictionary<string, DriverEntityValue> valueArgs = new Dictionary<string, DriverEntityValue>();
            DriverEntityValue value;
            if (args != null && args.TryGetValue("value", out value))
            {
                valueArgs["value"] = value;
            }
            RunNamed(args, "propertyId", valueArgs, typeLookup, resultCallback);
        }
    }
}
