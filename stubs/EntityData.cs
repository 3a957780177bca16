// Stand-in for the driver host's SDK: the entity model's values, definitions, attributes and
// logging, with only the members the driver (and the example host) call. Not the host's code.
using System;
using System.Collections.Generic;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>
    /// A value of a property, argument or event: a string (null allowed), a bool or a long.
    /// </summary>
    public struct DriverEntityValue
    {
        private readonly object _value;
        private readonly Type _type;

        public DriverEntityValue(string value)
        {
            _value = value;
            _type = typeof(string);
        }

        public DriverEntityValue(bool value)
        {
            _value = value;
            _type = typeof(bool);
        }

        public DriverEntityValue(long value)
        {
            _value = value;
            _type = typeof(long);
        }

        /// <summary>
        /// Returns the held value; throws when it is of another type than T, so a caller can try
        /// one type after another.
        /// </summary>
        public T GetValue<T>()
        {
            if (_type != typeof(T))
            {
                throw new InvalidCastException("The value holds " + (_type == null ? "nothing" : _type.Name) + ", not " + typeof(T).Name);
            }
            return (T)_value;
        }

        public override string ToString()
        {
            // Booleans print as the configuration writes them.
            if (_value is bool)
            {
                return (bool)_value ? "true" : "false";
            }
            return _value == null ? "" : _value.ToString();
        }
    }

    public sealed class DriverEntityEvent
    {
        public DriverEntityEvent(string id, DriverEntityValue? value)
        {
            Id = id;
            Value = value;
        }

        public string Id { get; private set; }
        public DriverEntityValue? Value { get; private set; }
    }

    public sealed class DriverEntityLocalizedString
    {
        /// <param name="notUsed">Always null from the driver; the stand-in keeps one language.</param>
        public DriverEntityLocalizedString(string text, string notUsed)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }

    public sealed class DriverEntityEventDefinition
    {
        public DriverEntityEventDefinition(IDictionary<string, DriverEntityPropertyDefinition> properties, DriverEntityLocalizedString friendlyName)
        {
            FriendlyName = friendlyName;
        }

        public DriverEntityLocalizedString FriendlyName { get; private set; }
    }

    public sealed class DriverEntityCommandDefinition
    {
        /// <param name="notUsed">Always null from the driver.</param>
        public DriverEntityCommandDefinition(IDictionary<string, DriverEntityParameterDefinition> parameters, DriverEntityTypeDefinition returnType, string notUsed, DriverEntityLocalizedString friendlyName)
        {
            FriendlyName = friendlyName;
        }

        public DriverEntityLocalizedString FriendlyName { get; private set; }
    }

    /// <summary>
    /// The driver passes these metadata only through; the stand-in keeps nothing of them.
    /// </summary>
    public sealed class DriverEntityEventMetadata
    {
        public DriverEntityEventMetadata(bool programmable, object notUsed)
        {
        }
    }

    public sealed class DriverEntityCommandMetadata
    {
        public DriverEntityCommandMetadata(bool programmable, bool notUsed)
        {
        }
    }

    public sealed class DriverEntityPropertyMetadata
    {
    }

    // Types only: the driver names them but reads nothing from them.
    public sealed class DriverEntityPropertyDefinition
    {
    }

    public sealed class DriverEntityParameterDefinition
    {
    }

    public sealed class DriverEntityTypeDefinition
    {
    }

    public sealed class EntityTypeLookup
    {
    }

    public sealed class DriverEntityCommandResult
    {
        /// <param name="isError">False when the command ran without error.</param>
        public DriverEntityCommandResult(bool isError, DriverEntityValue? value)
        {
            IsError = isError;
            Value = value;
        }

        public bool IsError { get; private set; }
        public DriverEntityValue? Value { get; private set; }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    /// <summary>
    /// Marks a public property as an entity property under Id.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyAttribute : Attribute
    {
        public string Id { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyMetadataAttribute : Attribute
    {
        public bool ExtensionUiProperty { get; set; }
    }

    /// <summary>
    /// Marks a public parameterless method as an entity command under Id.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandAttribute : Attribute
    {
        public string Id { get; set; }
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Logging
{
    public enum LogEntryLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// The host's driver log; the stand-in writes each entry to standard error.
    /// </summary>
    public sealed class DriverLogger
    {
        private readonly string _source;

        public DriverLogger(string source)
        {
            _source = source;
        }

        public void Log(LogEntryLevel level, string message)
        {
            Console.Error.WriteLine(level + " [" + _source + "]: " + message);
        }
    }
}
