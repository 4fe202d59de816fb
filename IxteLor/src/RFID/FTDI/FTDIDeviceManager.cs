/*
 * Discovers FTDI USB devices through FTD2XX_NET and keeps a list of those currently seen.
 * FindDevices asks for the device count and then for the list, and returns an empty array if
 * either call fails. RefreshDeviceList compares a fresh scan with the tracked list by LocId. It
 * reports new devices through FTDIDeviceFound and drops tracked devices that are gone. The devices
 * list is shared state: OnDeviceFound adds to it and RefreshDeviceList removes from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Common.Logging;

namespace IxteLor.RFID.FTDI
{
    using FTD2XX_NET;
    using FTDI = FTD2XX_NET.FTDI;

    public delegate void FTDIDeviceFoundEventHandler(FTDIDevNodeInfo devNodeInfo);

    public class FTDIDeviceManager : UsbDeviceManager
    {
        private readonly ILog log = LogManager.GetCurrentClassLogger();

        private readonly FTDI ftdi = new FTDI();
        private readonly IList<FTDIDevNodeInfo> devices = new List<FTDIDevNodeInfo>();
        private FTDIDeviceFoundEventHandler deviceFoundHandler;

        public override Guid Guid
        {
            get { return new Guid(0x36fc9e60, 0xc465, 0x11cf, 0x80, 0x56, 0x44, 0x45, 0x53, 0x54, 0x00, 0x00); }
        }

        public event FTDIDeviceFoundEventHandler FTDIDeviceFound
        {
            // Lock-free subscribe: if another thread changed the handler between the read and the
            // swap, CompareExchange returns that newer value and the loop combines again.
            add
            {
                FTDIDeviceFoundEventHandler current = deviceFoundHandler;
                FTDIDeviceFoundEventHandler comparand;
                do
                {
                    comparand = current;
                    FTDIDeviceFoundEventHandler combined = (FTDIDeviceFoundEventHandler) Delegate.Combine(comparand, value);
                    current = Interlocked.CompareExchange<FTDIDeviceFoundEventHandler>(ref deviceFoundHandler, combined, comparand);
                } while (current != comparand);
            }
            remove
            {
                FTDIDeviceFoundEventHandler current = deviceFoundHandler;
                FTDIDeviceFoundEventHandler comparand;
                do
                {
                    comparand = current;
                    FTDIDeviceFoundEventHandler remaining = (FTDIDeviceFoundEventHandler) Delegate.Remove(comparand, value);
                    current = Interlocked.CompareExchange<FTDIDeviceFoundEventHandler>(ref deviceFoundHandler, remaining, comparand);
                } while (current != comparand);
            }
        }

        public IList<FTDIDevNodeInfo> Devices
        {
            get { return devices; }
        }

        public IEnumerable<FTDIDevNodeInfo> FindDevices()
        {
            uint numberOfDevices = 0;
            FTDI.FT_STATUS ftStatus = ftdi.GetNumberOfDevices(ref numberOfDevices);

            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                log.ErrorFormat("Error getting number of devices - {0}", ftStatus);
                // An empty array on failure lets refresh treat the scan as no devices rather than
                // throw.
                return new FTDIDevNodeInfo[0];
            }

            // The array is sized from the count just read, and GetDeviceList fills it in place.
            var devList = new FTDIDevNodeInfo[numberOfDevices];
            ftStatus = ftdi.GetDeviceList(devList);

            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                log.ErrorFormat("Error getting device list - {0}", ftStatus);
                return new FTDIDevNodeInfo[0];
            }

            return devList;
        }

        public override void RefreshDeviceList()
        {
            List<FTDIDevNodeInfo> scannedDevices = FindDevices().ToList();
            var removed = new List<FTDIDevNodeInfo>();

            // Example: tracked LocIds {1,2} and scanned {2,3}. Device 2 matches and leaves the
            // scan, 1 is marked removed, and 3 remains in the scan to be reported as new.
            foreach (FTDIDevNodeInfo dev in devices)
            {
                FTDIDevNodeInfo dev1 = dev;
                FTDIDevNodeInfo tmp = scannedDevices.FirstOrDefault(devNode => devNode.LocId == dev1.LocId);

                if (tmp != null)
                {
                    scannedDevices.Remove(tmp);
                }
                else
                {
                    // Removals are collected and applied after the loop, because changing devices
                    // while enumerating it would throw InvalidOperationException.
                    removed.Add(dev);
                }
            }

            foreach (FTDIDevNodeInfo dev in scannedDevices)
            {
                OnDeviceFound(dev);
            }

            foreach (
                FTDIDevNodeInfo dev in removed
                )
            {
                devices.Remove(dev);
            }
        }

        private void OnDeviceFound(FTDIDevNodeInfo devNodeInfo)
        {
            log.InfoFormat("{0} OnDeviceFound {1}", DateTime.Now, devNodeInfo.Description);
            // Copying the handler to a local keeps a concurrent unsubscribe from nulling it
            // between the check and the call.
            FTDIDeviceFoundEventHandler eventHandler = deviceFoundHandler;

            if (eventHandler != null)
            {
                // A device is tracked only when a subscriber exists. With none, it is not added
                // and shows up as new again on the next refresh.
                devices.Add(devNodeInfo);
                eventHandler(devNodeInfo);
            }
        }
    }
}
