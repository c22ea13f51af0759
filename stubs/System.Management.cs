// Stand-in for WMI (System.Management) on this Linux machine: the members RNFILauncher calls.
// Win32_Process is read from /proc, Win32_ComputerSystemProduct's UUID from the machine's DMI or machine-id.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Management
{
    public class PropertyData
    {
        public object Value { get; internal set; }
    }

    public class PropertyDataCollection
    {
        internal Dictionary<string, object> values = new Dictionary<string, object>();

        public PropertyData this[string propertyName]
        {
            // An unknown name throws KeyNotFoundException from the dictionary, where
            // System.Management throws ManagementException.
            get { return new PropertyData { Value = values[propertyName] }; }
        }
    }

    public class ManagementBaseObject
    {
        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(objects.GetEnumerator());
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private List<ManagementObject>.Enumerator inner;

            internal ManagementObjectEnumerator(List<ManagementObject>.Enumerator inner)
            {
                this.inner = inner;
            }

            public ManagementBaseObject Current
            {
                get { return inner.Current; }
            }

            object IEnumerator.Current
            {
                get { return inner.Current; }
            }

            public bool MoveNext()
            {
                return inner.MoveNext();
            }

            public void Reset()
            {
                throw new NotSupportedException();
            }

            public void Dispose()
            {
            }
        }
    }

    public class ManagementClass
    {
        private string path;

        public ManagementClass(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Instances are built from Linux files, not queried through WMI.
        /// </summary>
        public ManagementObjectCollection GetInstances()
        {
            List<ManagementObject> found = new List<ManagementObject>();
            if (path == "Win32_Process")
            {
                foreach (string dir in Directory.GetDirectories("/proc"))
                {
                    uint pid;
                    if (!uint.TryParse(Path.GetFileName(dir), out pid))
                    {
                        continue;
                    }
                    try
                    {
                        string cmdline = File.ReadAllText(dir + "/cmdline").Replace('\0', ' ').Trim();
                        ManagementObject mo = new ManagementObject();
                        // Name comes from comm, which the kernel cuts to 15 characters, so long
                        // executable names differ from the full file name that Win32_Process
                        // gives.
                        mo.Properties.values["Name"] = File.ReadAllText(dir + "/comm").TrimEnd('\n');
                        mo.Properties.values["CommandLine"] = cmdline == "" ? null : cmdline;
                        mo.Properties.values["ProcessId"] = pid;
                        found.Add(mo);
                    }
                    catch (IOException)
                    {
                        // the process ended while it was read
                    }
                }
            }
            else if (path == "Win32_ComputerSystemProduct")
            {
                string uuid;
                try
                {
                    uuid = File.ReadAllText("/sys/class/dmi/id/product_uuid").Trim().ToUpper();
                }
                catch (Exception)
                {
                    // When DMI cannot be read, the UUID is the machine-id's 32 hex digits
                    // formatted as an upper-case GUID, not the firmware's SMBIOS UUID that WMI
                    // gives.
                    uuid = new Guid(File.ReadAllText("/etc/machine-id").Trim()).ToString().ToUpper();
                }
                ManagementObject mo = new ManagementObject();
                mo.Properties.values["UUID"] = uuid;
                found.Add(mo);
            }
            else
            {
                throw new NotSupportedException("WMI class " + path + " is not in this stand-in");
            }
            return new ManagementObjectCollection(found);
        }
    }
}
