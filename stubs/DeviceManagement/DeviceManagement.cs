/*
 * Stand-in for the Windows device manager, which this machine lacks. It holds only the members
 * that worker calls. The devices come from the text file that the environment variable
 * DEVICE_LIST names, one device a line, its fields split by tabs: instance id, description,
 * enumerator name, hardware ids split by ';', present (1 or 0), interface class GUID. An empty
 * field stands for a missing property.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace DeviceManagement
{
    public static class DevicePropertyKeys
    {
        public const string DEVPKEY_Device_HardwareIds = "HardwareIds";
        public const string DEVPKEY_Device_EnumeratorName = "EnumeratorName";
    }

    public static class DeviceInterfacesClasses
    {
        public static readonly Guid GUID_DEVINTERFACE_USB_DEVICE = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");
    }

    public class DeviceProperty
    {
        public object Value { get; set; }
    }

    public class DeviceInfo
    {
        private string[] fields;

        public DeviceInfo(string line)
        {
            fields = line.Split('\t');
        }

        public uint DeviceInstanceId { get { return uint.Parse(fields[0]); } }

        public string Description { get { return Field(1); } }

        public bool Present { get { return fields[4] == "1"; } }

        public Guid InterfaceClass { get { return new Guid(fields[5]); } }

        public DeviceProperty GetProperty(string key)
        {
            DeviceProperty property = new DeviceProperty();
            if (key == DevicePropertyKeys.DEVPKEY_Device_EnumeratorName)
            {
                property.Value = Field(2);
            }
            else if (key == DevicePropertyKeys.DEVPKEY_Device_HardwareIds && Field(3) != null)
            {
                property.Value = new ReadOnlyCollection<string>(Field(3).Split(';'));
            }
            return property;
        }

        /// <summary>
        /// Removes this device's line from the device file.
        /// </summary>
        public bool Uninstall()
        {
            string file = Environment.GetEnvironmentVariable("DEVICE_LIST");
            File.WriteAllLines(file, File.ReadAllLines(file).Where(line => line.Split('\t')[0] != fields[0]));
            return true;
        }

        private string Field(int index)
        {
            return fields[index] == "" ? null : fields[index];
        }
    }

    public class DeviceInfoSet : IDisposable
    {
        private List<DeviceInfo> devices;

        private DeviceInfoSet(Func<DeviceInfo, bool> filter)
        {
            devices = File.ReadAllLines(Environment.GetEnvironmentVariable("DEVICE_LIST"))
                .Where(line => line.Trim() != "")
                .Select(line => new DeviceInfo(line))
                .Where(filter)
                .ToList();
        }

        public static DeviceInfoSet GetAllClasses()
        {
            return new DeviceInfoSet(device => true);
        }

        public static DeviceInfoSet GetDevices(Guid interfaceClass)
        {
            return new DeviceInfoSet(device => device.InterfaceClass == interfaceClass);
        }

        public static DeviceInfoSet GetDevicesPresent(Guid interfaceClass)
        {
            return new DeviceInfoSet(device => device.InterfaceClass == interfaceClass && device.Present);
        }

        public IEnumerable<DeviceInfo> GetDevices()
        {
            return devices;
        }

        public void Dispose()
        {
        }
    }
}
