// Stand-in for the driver host's SDK: the entity base that finds the attribute properties and
// commands, keeps the ones added at run time, and tells the host of events, property changes and
// definition changes. Not the host's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>
    /// Registers an entity's members by id and passes its notices on to subscribers. The
    /// constructor scans the runtime type's public instance properties marked
    /// EntityPropertyAttribute and its public parameterless instance methods marked
    /// EntityCommandAttribute, and the Add methods store each under its id, so a repeated id makes
    /// Dictionary.Add throw ArgumentException. A reflected property reads its value from the target
    /// and wraps a bool as a boolean value and anything else as a string; a reflected command
    /// invokes its method with no arguments and then reports a result built from false and null.
    /// Property changes go through PropertyChangeTracker, which delivers a change made outside a
    /// batch at once as a one-entry dictionary. Batches nest by a depth count kept under a lock;
    /// within them only the last value per id is kept, and disposing the outermost batch delivers
    /// the collected changes if there are any.
    /// </summary>
    public abstract class ReflectedAttributeDriverEntity : IDisposable
    {
        private readonly Dictionary<string, BoundItem<PropertyInstance>> _properties = new Dictionary<string, BoundItem<PropertyInstance>>();
        private readonly Dictionary<string, BoundItem<CommandInstance>> _commands = new Dictionary<string, BoundItem<CommandInstance>>();
        private readonly Dictionary<string, BoundItem<EventInstance>> _events = new Dictionary<string, BoundItem<EventInstance>>();

        protected ReflectedAttributeDriverEntity(string id)
        {
            ControllerId = id;
            PropertyChangeTracker = new PropertyChangeTracker(DeliverPropertyChanges);

            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                EntityPropertyAttribute attribute = property.GetCustomAttribute<EntityPropertyAttribute>();
                if (attribute != null)
                {
                    AddProperty(this, attribute.Id, new ReflectedPropertyInstance(property));
                }
            }
            foreach (MethodInfo method in GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                EntityCommandAttribute attribute = method.GetCustomAttribute<EntityCommandAttribute>();
                if (attribute != null && method.GetParameters().Length == 0)
                {
                    AddCommand(this, attribute.Id, new ReflectedCommandInstance(method));
                }
            }
        }

        public string ControllerId { get; private set; }

        public PropertyChangeTracker PropertyChangeTracker { get; private set; }

        /// <summary>
        /// Host notices: a raised event, a batch of property changes (id to new value), and a
        /// change of the set of events and commands.
        /// </summary>
        public event Action<DriverEntityEvent> EntityEventRaised;
        public event Action<IReadOnlyDictionary<string, DriverEntityValue>> PropertiesChanged;
        public event Action DefinitionChanged;

        public void AddProperty(object target, string id, PropertyInstance property)
        {
            _properties.Add(id, new BoundItem<PropertyInstance>(target, property));
        }

        public void AddCommand(object target, string id, CommandInstance command)
        {
            _commands.Add(id, new BoundItem<CommandInstance>(target, command));
        }

        public void AddEvent(object target, string id, EventInstance entityEvent)
        {
            _events.Add(id, new BoundItem<EventInstance>(target, entityEvent));
        }

        public void RemoveCommand(string id)
        {
            _commands.Remove(id);
        }

        public void RemoveEvent(string id)
        {
            _events.Remove(id);
        }

        /// <summary>
        /// Null when nothing of that kind has that id.
        /// </summary>
        public BoundItem<PropertyInstance> GetProperty(string id)
        {
            BoundItem<PropertyInstance> found;
            return _properties.TryGetValue(id, out found) ? found : null;
        }

        public BoundItem<CommandInstance> GetCommand(string id)
        {
            BoundItem<CommandInstance> found;
            return _commands.TryGetValue(id, out found) ? found : null;
        }

        /// <summary>
        /// Every command id with its friendly name (null where it has none).
        /// </summary>
        public IDictionary<string, string> GetCommandNames()
        {
            return _commands.ToDictionary(c => c.Key, c => FriendlyText(c.Value.Item.Definition == null ? null : c.Value.Item.Definition.FriendlyName));
        }

        public IDictionary<string, string> GetEventNames()
        {
            return _events.ToDictionary(e => e.Key, e => FriendlyText(e.Value.Item.Definition == null ? null : e.Value.Item.Definition.FriendlyName));
        }

        private static string FriendlyText(DriverEntityLocalizedString friendlyName)
        {
            return friendlyName == null ? null : friendlyName.Text;
        }

        /// <summary>
        /// Passes on any event id, registered or not.
        /// </summary>
        public void RaiseEntityEvent(DriverEntityEvent entityEvent)
        {
            Action<DriverEntityEvent> handler = EntityEventRaised;
            if (handler != null)
            {
                handler(entityEvent);
            }
        }

        public void RaiseDefinitionChangedEvent()
        {
            Action handler = DefinitionChanged;
            if (handler != null)
            {
                handler();
            }
        }

        /// <summary>
        /// Delivered at once, or with its batch when one is open.
        /// </summary>
        public void NotifyPropertyChanged(string id, DriverEntityValue value)
        {
            PropertyChangeTracker.Add(id, value);
        }

        private void DeliverPropertyChanges(IReadOnlyDictionary<string, DriverEntityValue> changes)
        {
            Action<IReadOnlyDictionary<string, DriverEntityValue>> handler = PropertiesChanged;
            if (handler != null)
            {
                handler(changes);
            }
        }

        /// <summary>
        /// The stand-in holds nothing that needs releasing; derived entities release their own.
        /// </summary>
        public virtual void Dispose()
        {
        }

        private sealed class ReflectedPropertyInstance : PropertyInstance
        {
            private readonly PropertyInfo _property;

            public ReflectedPropertyInstance(PropertyInfo property)
                : base(new DriverEntityPropertyDefinition(), new DriverEntityPropertyMetadata())
            {
                _property = property;
            }

            public override DriverEntityValue? GetValue(object instance, EntityTypeLookup typeLookup)
            {
                // The driver's attribute properties are strings and booleans.
                object value = _property.GetValue(instance);
                if (value is bool)
                {
                    return new DriverEntityValue((bool)value);
                }
                return new DriverEntityValue((string)value);
            }
        }

        private sealed class ReflectedCommandInstance : CommandInstance
        {
            private readonly MethodInfo _method;

            public ReflectedCommandInstance(MethodInfo method)
                : base(null)
            {
                _method = method;
            }

            public override void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup typeLookup, Action<DriverEntityCommandResult> resultCallback)
            {
                _method.Invoke(instance, null);
                if (resultCallback != null)
                {
                    resultCallback(new DriverEntityCommandResult(false, null));
                }
            }
        }
    }

    /// <summary>
    /// Collects the property changes made while a batch is open and delivers them together when
    /// the outermost batch closes.
    /// </summary>
    public sealed class PropertyChangeTracker
    {
        private readonly Action<IReadOnlyDictionary<string, DriverEntityValue>> _deliver;
        private readonly object _lock = new object();
        private Dictionary<string, DriverEntityValue> _batch;
        private int _depth;

        internal PropertyChangeTracker(Action<IReadOnlyDictionary<string, DriverEntityValue>> deliver)
        {
            _deliver = deliver;
        }

        /// <param name="notUsed">Always false from the driver.</param>
        public IDisposable StartBatchedUpdate(bool notUsed)
        {
            lock (_lock)
            {
                if (_depth++ == 0)
                {
                    _batch = new Dictionary<string, DriverEntityValue>();
                }
            }
            return new Batch(this);
        }

        internal void Add(string id, DriverEntityValue value)
        {
            lock (_lock)
            {
                if (_depth > 0)
                {
                    // A later change of the same property within the batch replaces the earlier.
                    _batch[id] = value;
                    return;
                }
            }
            _deliver(new Dictionary<string, DriverEntityValue> { { id, value } });
        }

        private void End()
        {
            Dictionary<string, DriverEntityValue> finished = null;
            lock (_lock)
            {
                if (--_depth == 0)
                {
                    finished = _batch;
                    _batch = null;
                }
            }
            if (finished != null && finished.Count > 0)
            {
                _deliver(finished);
            }
        }

        private sealed class Batch : IDisposable
        {
            private readonly PropertyChangeTracker _tracker;

            public Batch(PropertyChangeTracker tracker)
            {
                _tracker = tracker;
            }

            public void Dispose()
            {
                _tracker.End();
            }
        }
    }
}
