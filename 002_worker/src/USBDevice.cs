/*
 * Builds snapshots of devices holding each one's instance id, description and hardware ids. Each
 * static query opens a device info set, walks its devices, wraps every match and disposes the set
 * before returning a read-only list. Printers are picked from all device classes by the enumerator
 * name "USBPRINT"; the general listing uses the USB device interface class, either all or only
 * present. Uninstalling enumerates all classes again and matches by instance id, because a
 * snapshot keeps no link to its set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using RegistryLibrary;
using DeviceManagement;

namespace worker
{
    class USBDevice
    {
        public uint DeviceInstanceId { get; private set; }
        public string Description { get; private set; }

        public string[] HardwareIds { get; private set; }

        /// <summary>
        /// Protected, so instances come only from the static queries. A null description becomes ""
        /// and missing hardware ids become an empty array, so callers need no null checks.
        /// </summary>
        protected USBDevice(DeviceManagement.DeviceInfo info)
        {
            DeviceInstanceId = info.DeviceInstanceId;
            Description = info.Description;
            if (Description == null)
                Description = "";

            // The cast expects a ReadOnlyCollection<string> or null; any other value type throws
            // InvalidCastException.
            System.Collections.ObjectModel.ReadOnlyCollection<string> hardwareIds = (System.Collections.ObjectModel.ReadOnlyCollection<string>)info.GetProperty(DevicePropertyKeys.DEVPKEY_Device_HardwareIds).Value;

            if (hardwareIds != null)
            {
                this.HardwareIds = new string[hardwareIds.Count];
                hardwareIds.CopyTo(this.HardwareIds, 0);
            }
            else
                this.HardwareIds = new string[0];
        }

        /// <summary>
        /// Returns the Uninstall result of the first device whose id matches, or false if none
        /// does.
        /// </summary>
        protected bool UnInstall()
        {
            using (DeviceManagement.DeviceInfoSet infos = DeviceManagement.DeviceInfoSet.GetAllClasses())
            {
                foreach (DeviceManagement.DeviceInfo di in infos.GetDevices())
                {
                    if (di.DeviceInstanceId == this.DeviceInstanceId)
                    {
                        return di.Uninstall();
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Each matching device is uninstalled and its result ignored. Duplicate ids do no harm,
        /// and an empty list uninstalls nothing.
        /// </summary>
        public static void UnInstallDevices(List<uint> deviceIds)
        {
            using (DeviceManagement.DeviceInfoSet infos = DeviceManagement.DeviceInfoSet.GetAllClasses())
            {
                foreach (DeviceManagement.DeviceInfo di in infos.GetDevices())
                {
                    if (deviceIds.Contains((uint)di.DeviceInstanceId))
                        di.Uninstall();
                }
            }            
        }

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/windows/hardware/ff546069%28v=vs.85%29.aspx
        /// </summary>
        public static IEnumerable<USBDevice> GetPrinters()
        {
            List<USBDevice> result = new List<USBDevice>();
            using (DeviceManagement.DeviceInfoSet infos = DeviceManagement.DeviceInfoSet.GetAllClasses())
            {
                foreach (DeviceManagement.DeviceInfo di in infos.GetDevices())
                {
                    string enumName = (string)di.GetProperty(DevicePropertyKeys.DEVPKEY_Device_EnumeratorName).Value;
                    // The comparison is case-sensitive, so "usbprint" would not match.
                    if (enumName != null && enumName == "USBPRINT")
                    {
                        result.Add(new USBDevice(di));
                    }
                }
            }
            return result.AsReadOnly();
        }

        public static IEnumerable<USBDevice> GetDevices(bool onlyConnected = false)
        {
            List<USBDevice> result = new List<USBDevice>();            
            DeviceManagement.DeviceInfoSet infos = null;
            if (onlyConnected)
                infos = DeviceManagement.DeviceInfoSet.GetDevicesPresent(DeviceManagement.DeviceInterfacesClasses.GUID_DEVINTERFACE_USB_DEVICE);
            else
                infos = DeviceManagement.DeviceInfoSet.GetDevices(DeviceManagement.DeviceInterfacesClasses.GUID_DEVINTERFACE_USB_DEVICE);
            // Disposes whichever set the branch above chose.
            using (infos)
            {
                foreach (DeviceManagement.DeviceInfo di in infos.GetDevices())
                {
                    result.Add(new USBDevice(di));
                }
            }
            return result.AsReadOnly();
        }
    }
}
