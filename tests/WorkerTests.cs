/*
 * Tests the worker program against a device list file named by DEVICE_LIST, rewritten for each
 * test. Worker runs the program's entry point through reflection and returns its console output as
 * non-empty lines.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Tests
{
    public class WorkerTests
    {
        /// <summary>
        /// This is the tab plus USB device interface GUID field that ends a line of the device
        /// list.
        /// </summary>
        const string Usb = "\tA5DCBF10-6530-11D2-901F-00C04FB951ED";
        string file = Path.GetTempFileName();

        public WorkerTests()
        {
            // Device 1 is a present USBPRINT printer, 2 is a USB hub that is not present, 3 has
            // empty fields and another class, and 4 is present but has no hardware ids.
            File.WriteAllLines(file, new[]
            {
                "1\tPrinter\tUSBPRINT\tUSBPRINT\\P1;USB\\P1\t1" + Usb,
                "2\tHub\tUSB\tUSB\\HUB\t0" + Usb,
                "3\t\t\t\t1\t00000000-0000-0000-0000-000000000000",
                "4\tMouse\tHID\t\t1" + Usb,
            });
            Environment.SetEnvironmentVariable("DEVICE_LIST", file);
        }

        static string[] Worker(params string[] args)
        {
            StringWriter output = new StringWriter();
            TextWriter old = Console.Out;
            Console.SetOut(output);
            try
            {
                Assembly.Load("worker").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(old);
            }
            return output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void PrintersAreOnlyTheUsbPrintDevices()
        {
            // Only the device whose enumerator is USBPRINT is a printer; the hub is left out.
            Assert.Equal(new[] { "1\tPrinter\tUSBPRINT\\P1;USB\\P1" }, Worker("printers"));
        }

        [Fact]
        public void DevicesListsTheUsbClassAllOrConnectedOnly()
        {
            // Device 3 is left out by its class; device 4 prints an empty hardware id field, and
            // --connected drops the absent hub.
            Assert.Equal(new[] { "1\tPrinter\tUSBPRINT\\P1;USB\\P1", "2\tHub\tUSB\\HUB", "4\tMouse\t" }, Worker("devices"));
            Assert.Equal(new[] { "1", "4" }, Worker("devices", "--connected").Select(line => line.Split('\t')[0]));
        }

        [Fact]
        public void UninstallRemovesExactlyTheListedIdsAndSkipsUnknownOnes()
        {
            // The unknown id 99 is skipped, and device 3 survives even though it is not a USB
            // device.
            Worker("uninstall", "2", "99", "4");
            Assert.Equal(new[] { "1", "3" }, File.ReadAllLines(file).Select(line => line.Split('\t')[0]));
        }
    }
}
