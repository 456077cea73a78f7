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
using System.Collections.ObjectModel;
using System.Linq;

using RegistryLibrary;
using DeviceManagement;

namespace worker
{
    class USBDevice
    {
        /// <summary>
        /// Device instance ID
        /// </summary>
        public uint DeviceInstanceId { get; private set; }

        /// <summary>
        /// Description
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// Hardware Ids
        /// </summary>
        public string[] HardwareIds { get; private set; }

        protected USBDevice(DeviceInfo info)
        {
            DeviceInstanceId = info.DeviceInstanceId;
            Description = info.Description;
            // Description is kept non-null so callers can print or compare it without checks.
            if (Description == null)
            {
                Description = "";
            }
            // The hardware ids property comes back as a read-only collection or null; it is copied
            // into an array so HardwareIds is never null, only empty.
            ReadOnlyCollection<string> hardwareIds = (ReadOnlyCollection<string>)info.GetProperty(DevicePropertyKeys.DEVPKEY_Device_HardwareIds).Value;
            if (hardwareIds != null)
            {
                HardwareIds = new string[hardwareIds.Count];
                hardwareIds.CopyTo(HardwareIds, 0);
            }
            else
            {
                HardwareIds = new string[0];
            }
        }

        /// <summary>
        /// Looks the device up again by instance id in a fresh set of all classes, since this
        /// object keeps no live handle; returns false when the id is no longer found.
        /// </summary>
        protected bool UnInstall()
        {
            using (DeviceInfoSet all = DeviceInfoSet.GetAllClasses())
            {
                foreach (DeviceInfo device in all.GetDevices())
                {
                    if (device.DeviceInstanceId == DeviceInstanceId)
                    {
                        return device.Uninstall();
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Each match is uninstalled and its result ignored, so one failure never stops the rest;
        /// ids not found are skipped silently. An empty list uninstalls nothing.
        /// </summary>
        public static void UnInstallDevices(List<uint> deviceIds)
        {
            using (DeviceInfoSet all = DeviceInfoSet.GetAllClasses())
            {
                foreach (DeviceInfo device in all.GetDevices())
                {
                    if (deviceIds.Contains(device.DeviceInstanceId))
                    {
                        device.Uninstall();
                    }
                }
            }
        }

        /// <summary>
        /// Get list of USB printers
        /// </summary>
        public static IEnumerable<USBDevice> GetPrinters()
        {
            List<USBDevice> result = new List<USBDevice>();

            using (DeviceInfoSet set = DeviceInfoSet.GetAllClasses())
            {
                foreach (DeviceInfo info in set.GetDevices())
                {
                    string enumeratorName = (string)info.GetProperty(DevicePropertyKeys.DEVPKEY_Device_EnumeratorName).Value;
                    // Only devices enumerated by the USBPRINT bus enumerator count as USB
                    // printers; devices with no enumerator name are skipped.
                    if (enumeratorName != null && enumeratorName == "USBPRINT")
                    {
                        result.Add(new USBDevice(info));
                    }
                }
            }
            // Both lists are returned read-only so callers cannot add or remove entries.
            return result.AsReadOnly();
        }

        /// <summary>
        /// Get list of USB devices
        /// </summary>
        /// <param name="onlyConnected">Only devices that are present</param>
        public static IEnumerable<USBDevice> GetDevices(bool onlyConnected = false)
        {
            List<USBDevice> result = new List<USBDevice>();
            DeviceInfoSet set = null;
            if (onlyConnected)
            {
                set = DeviceInfoSet.GetDevicesPresent(DeviceInterfacesClasses.GUID_DEVINTERFACE_USB_DEVICE);
            }
            else
            {
                set = DeviceInfoSet.GetDevices(DeviceInterfacesClasses.GUID_DEVINTERFACE_USB_DEVICE);
            }
            // The set is disposed here whichever branch created it.
            using (set)
            {
                foreach (DeviceInfo info in set.GetDevices())
                {
                    result.Add(new USBDevice(info));
                }
            }
            return result.AsReadOnly();
        }
    }
}
