/*
 * Console tool that scans for the dongle, asks its DMX line for the devices on it and prints one
 * line per device. It exits with 1 when either step finds nothing and 0 otherwise.
 */
using System;
using Connect;
using Director;

namespace ScanLine
{
    /// <summary>
    /// Finds the Director Connect dongle, detects the DMX devices on its line and lists them.
    /// </summary>
    class Program
    {
        static int Main()
        {
            DirectorConnect dc = new DirectorConnect();
            if (!dc.Scan())
            {
                Console.WriteLine("No Director Connect dongle found.");
                return 1;
            }

            BriretixDMX dmx = new BriretixDMX(dc);
            // Blocking on Result keeps Main synchronous; detection is only attempted after Scan
            // has succeeded.
            BriretixDMX.DEVICE_SCAN_RESPONSE found = dmx.DetectBriretixDmxDevices().Result;
            if (found.Status != DirectorConnect.RESPONSE_STATUS.OK)
            {
                Console.WriteLine("No devices detected.");
                return 1;
            }

            foreach (BriretixDmxDeviceInfo di in found.Devices)
            {
                Console.WriteLine("Serial {0}  model {1}  DMX address {2}  firmware {3}", di.BriretixSN, di.Model, di.DMXAddress, di.FirmwareVersionString);
            }
            return 0;
        }
    }
}
