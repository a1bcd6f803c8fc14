// Stand-in for FTDI's .NET wrapper FTD2XX_NET, which NuGet does not serve and which needs the
// Windows driver and the Director Connect dongle. It lists the one dongle named in the line file
// that the environment variable DIRECTOR_CONNECT_LINE points at, and hands what is written to the
// equipment of that file (Line.cs); the equipment's answers are read back one answer per Read.
using System;
using System.IO;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS { FT_OK, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED }
        public enum FT_PARITY { FT_PARITY_NONE }
        public enum FT_FLOW_CONTROL { FT_FLOW_NONE }
        public enum FT_PURGE { FT_PURGE_RX = 1, FT_PURGE_TX = 2 }

        public class FT_DEVICE_INFO_NODE
        {
            public string Description;
            public string SerialNumber;
        }

        /// <summary>
        /// The equipment behind the dongle opened last, so a test can look at its state.
        /// </summary>
        public static Line Equipment { get; private set; }

        private Line line;
        private bool breakSent;

        private static Line ReadLineFile()
        {
            string path = Environment.GetEnvironmentVariable("DIRECTOR_CONNECT_LINE");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;
            Line l = new Line(File.ReadAllLines(path));
            return l.DongleSerial == null ? null : l;
        }

        public FT_STATUS GetNumberOfDevices(ref uint count)
        {
            count = (uint)(ReadLineFile() == null ? 0 : 1);
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] list)
        {
            Line l = ReadLineFile();
            if (l != null && list.Length > 0)
                list[0] = new FT_DEVICE_INFO_NODE { Description = "Director Connect", SerialNumber = l.DongleSerial };
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serial)
        {
            Line l = ReadLineFile();
            if (l == null || l.DongleSerial != serial)
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            line = l;
            Equipment = l;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            FT_STATUS s = Opened();
            line = null;
            return s;
        }

        private FT_STATUS Opened()
        {
            return line == null ? FT_STATUS.FT_DEVICE_NOT_OPENED : FT_STATUS.FT_OK;
        }

        public FT_STATUS SetBaudRate(uint baud) { return Opened(); }
        public FT_STATUS SetDataCharacteristics(byte bits, byte stopBits, FT_PARITY parity) { return Opened(); }
        public FT_STATUS SetFlowControl(FT_FLOW_CONTROL flow, byte xon, byte xoff) { return Opened(); }
        public FT_STATUS SetRTS(bool on) { return Opened(); }
        public FT_STATUS SetDTR(bool on) { return Opened(); }
        public FT_STATUS SetTimeouts(uint readMs, uint writeMs) { return Opened(); }
        public FT_STATUS SetLatency(byte ms) { return Opened(); }

        public FT_STATUS Purge(FT_PURGE what)
        {
            if (line != null && what == FT_PURGE.FT_PURGE_RX)
                lock (line.Rx) line.Rx.Clear();
            return Opened();
        }

        /// <summary>
        /// A break marks the start of a DMX frame; bytes written without one go to the BooBox.
        /// </summary>
        public FT_STATUS SetBreak(bool on)
        {
            if (on)
                breakSent = true;
            return Opened();
        }

        public FT_STATUS Write(byte[] data, int count, ref uint written)
        {
            if (line == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            byte[] bytes = new byte[count];
            Array.Copy(data, bytes, count);
            if (breakSent)
                line.DmxFrame(bytes);
            else
                line.SerialBytes(bytes);
            breakSent = false;
            written = (uint)count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetRxBytesAvailable(ref uint count)
        {
            if (line == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            lock (line.Rx) count = (uint)(line.Rx.Count > 0 ? line.Rx[0].Length : 0);
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Read(byte[] buffer, uint count, ref uint read)
        {
            if (line == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            read = 0;
            lock (line.Rx)
            {
                if (line.Rx.Count > 0)
                {
                    byte[] answer = line.Rx[0];
                    line.Rx.RemoveAt(0);
                    read = (uint)Math.Min(count, answer.Length);
                    Array.Copy(answer, buffer, read);
                }
            }
            return FT_STATUS.FT_OK;
        }
    }
}
