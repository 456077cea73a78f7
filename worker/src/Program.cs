/*
 * Lists USB printers or USB devices as id, description and semicolon-joined hardware ids, or
 * uninstalls devices by numeric instance id; the first argument picks the command.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace worker
{
    class Program
    {
        /// <summary>
        /// worker printers | worker devices [--connected] | worker uninstall id...
        /// </summary>
        static void Main(string[] args)
        {
            if (args[0] == "uninstall")
            {
                // Every id is parsed before any uninstall, so a non-numeric id throws before
                // anything is removed.
                USBDevice.UnInstallDevices(args.Skip(1).Select(uint.Parse).ToList());
                return;
            }

            // Any first argument other than "uninstall" or "printers" lists devices, and
            // "--connected" may appear anywhere.
            IEnumerable<USBDevice> devices = args[0] == "printers" ? USBDevice.GetPrinters() : USBDevice.GetDevices(args.Contains("--connected"));
            foreach (USBDevice device in devices)
            {
                Console.WriteLine("{0}\t{1}\t{2}", device.DeviceInstanceId, device.Description, string.Join(";", device.HardwareIds));
            }
        }
    }
}
