// Stand-in for WMI: answers "SELECT UUID FROM Win32_ComputerSystemProduct" with this machine's
// own UUID, read from DMI where the machine has it, else from its machine id.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public IEnumerable<ManagementObject> Get()
        {
            if (!query.Equals("SELECT UUID FROM Win32_ComputerSystemProduct", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("Unsupported query: " + query);
            }
            string path = File.Exists("/sys/class/dmi/id/product_uuid") ? "/sys/class/dmi/id/product_uuid" : "/etc/machine-id";
            yield return new ManagementObject("UUID", File.ReadAllText(path).Trim());
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementObject(string name, object value)
        {
            properties[name] = value;
        }

        public object this[string propertyName] => properties[propertyName];
    }
}
