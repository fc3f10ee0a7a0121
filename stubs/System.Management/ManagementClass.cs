// Stand-in for System.Management (WMI), whose Mono build throws NotImplementedException.
// Only what Login.Begin calls: the Win32_NetworkAdapterConfiguration instances with their
// IPEnabled and MacAddress values, read from this machine's network interfaces.
using System.Collections;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace System.Management
{
    public class ManagementClass
    {
        private readonly string _path;

        public ManagementClass(string path)
        {
            _path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            if (_path != "Win32_NetworkAdapterConfiguration")
                throw new NotSupportedException(_path);
            var list = new List<ManagementObject>();
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                var values = new Dictionary<string, object>();
                // Here IPEnabled means the interface is up and not loopback; WMI instead reports
                // whether TCP/IP is bound and enabled on the adapter, whatever its link state.
                values["IPEnabled"] = adapter.OperationalStatus == OperationalStatus.Up
                    && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback;
                byte[] mac = adapter.GetPhysicalAddress().GetAddressBytes();
                values["MacAddress"] = mac.Length == 0 ? null : BitConverter.ToString(mac).Replace('-', ':');
                list.Add(new ManagementObject(values));
            }
            return new ManagementObjectCollection(list);
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _values;

        internal ManagementObject(Dictionary<string, object> values)
        {
            _values = values;
        }

        public object this[string propertyName]
        {
            get { return _values[propertyName]; }
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            _items = items;
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }
}
