// Stand-in for the driver host's SDK (the Crestron.SimplSharp part): the error log, the Ethernet
// helper and thin XML wrappers, with only the members the driver calls. Not the host's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace Crestron.SimplSharp
{
    /// <summary>
    /// The host's error log; the stand-in writes to standard error.
    /// </summary>
    public static class ErrorLog
    {
        public static void Error(string message)
        {
            Console.Error.WriteLine("Error: " + message);
        }
    }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET
        {
            GET_MAC_ADDRESS
        }

        /// <summary>
        /// Returns the MAC address of this machine's adapter number <paramref name="adapter"/>
        /// (loopback left out) as lowercase hex pairs joined by colons; empty where there is none.
        /// </summary>
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapter)
        {
            List<byte[]> addresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                .Where(bytes => bytes.Length > 0)
                .ToList();
            if (adapter < 0 || adapter >= addresses.Count)
            {
                return "";
            }
            return string.Join(":", addresses[adapter].Select(b => b.ToString("x2")));
        }
    }
}

namespace Crestron.SimplSharp.CrestronXmlLinq
{
    /// <summary>
    /// Wraps System.Xml.Linq's document; the wrappers below hand every call on to it.
    /// </summary>
    public sealed class XDocument
    {
        private readonly System.Xml.Linq.XDocument _document;

        private XDocument(System.Xml.Linq.XDocument document)
        {
            _document = document;
        }

        public static XDocument Parse(string text)
        {
            return new XDocument(System.Xml.Linq.XDocument.Parse(text));
        }

        public IEnumerable<XElement> Descendants(string name)
        {
            return _document.Descendants(name).Select(e => new XElement(e));
        }

        public override string ToString()
        {
            return _document.ToString();
        }
    }

    public sealed class XElement
    {
        private readonly System.Xml.Linq.XElement _element;

        internal XElement(System.Xml.Linq.XElement element)
        {
            _element = element;
        }

        /// <summary>
        /// Null when the element has no attribute of that name.
        /// </summary>
        public XAttribute Attribute(string name)
        {
            System.Xml.Linq.XAttribute attribute = _element.Attribute(name);
            return attribute == null ? null : new XAttribute(attribute);
        }
    }

    public sealed class XAttribute
    {
        private readonly System.Xml.Linq.XAttribute _attribute;

        internal XAttribute(System.Xml.Linq.XAttribute attribute)
        {
            _attribute = attribute;
        }

        public void SetValue(object value)
        {
            _attribute.SetValue(value);
        }
    }
}
