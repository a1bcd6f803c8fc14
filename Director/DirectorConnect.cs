/*
 * Drives a USB serial adapter through the FTDI D2XX driver to talk to a BooBox controller, both as
 * a DMX512 transmitter and over a framed command link. Scan finds the adapter by its description
 * and stores its serial number, ConnectToDongle opens it and applies the line settings, and
 * ConnectToBooBox then exchanges an identify packet. SendPacket builds outgoing commands, while
 * ReceivePacket gathers reply bytes into the shared rxBuffer and GetPacketFromBuffer cuts them
 * into checked frames. The DTR line switches the BooBox's DMX slave mode, and the connection flags
 * are cleared, with events raised, when the adapter or BooBox goes away.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Director
{
    public class DirectorConnect
    {
        /// <summary>
        /// Used only by IsDriverInstalled, to probe whether the FTDI driver DLL can be loaded.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr LoadLibrary(string dllToLoad);

        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr hModule);

        #region Variables
        /// <summary>
        /// Created lazily by Scan once the driver DLL is found, so members other than Scan assume
        /// Scan has already run at least once.
        /// </summary>
        private FTD2XX_NET.FTDI myFtdiDevice = null;
        /// <summary>
        /// Set by Scan to the first matching adapter and used by ConnectToDongle to open that exact
        /// device. Reset to empty when no adapter is found.
        /// </summary>
        private string myFtdiSerialNumber = "";

        // Constants
        private const byte FL_SOH = 0x02;
        private const byte FL_EOT = 0x03;
        private const byte FL_STX = 0x02;
        private const byte FL_ETX = 0x03;
        private const byte FL_ACK = 0x06;
        private const byte FL_NAK = 0x15;
        /// <summary>
        /// First byte of every command-link frame. SendPacket writes it and GetPacketFromBuffer
        /// resynchronises on it, dropping any bytes that come before it.
        /// </summary>
        private const byte FL2_BYTE_STX = 0x01;

        // ADDRESSES
        private const byte FL_ADR_BOOSLAVE = 0xfb;	//The slave device
        private const byte FL_ADR_COMPUTER = 0xfc;	// The PC

        // COMMANDS
        private const byte FL_CMD_IDENTIFY = 0x0e;
        private const byte FL_CMD_RESET = 0x40;
        private const byte FL_CMD_DMX_SLAVE = 0x45;

        private const byte FL_CMD_GET_SCENE_INFO    = 0x65;

        private const byte FL_CMD_CLEAR_TOC = 0x61;
        private const byte FL_CMD_CLEAR_TOC_NOT_SOUNDS = 0x62;

        private const byte FL_CMD_WRITE_FILE    = 0x63;
        private const byte FL_CMD_READ_FILE     = 0x64;

        private const byte FL_CMD_GET_SECURE_INFO   = 0x66;
        private const byte FL_CMD_SECURE_UPGRADE    = 0x67;

        //DMX commands
        private const byte DMX_CMD_STOPSOUND    = 0x10;
        private const byte DMX_CMD_FL_SLAVE     = 0x70;
        private const byte DMX_CMD_PLAYSOUND    = 0x80;

        private const int FL_BUF_SIZE = 36;	//Command length  plus 1


        /// <summary>
        /// Receive bytes collected across ReceivePacket calls. A frame split over several USB reads
        /// stays here until GetPacketFromBuffer finds it complete and removes it.
        /// </summary>
        List<byte> rxBuffer = new List<byte>();


        /// <summary>
        /// True only after ConnectToDongle has opened the port and SetupPortForBooBox has
        /// succeeded. Cleared by DisconnectFromConnect and by Scan when the adapter disappears.
        /// </summary>
        private bool _ConnectedToDongle;
        /// <summary>
        /// Set by a successful ConnectToBooBox. Cleared, with DeviceDisconnected raised, by
        /// _DeviceDisconnected, DisableSlaveMode and DisableRealTime.
        /// </summary>
        private bool _ConnectedToBooBox;

        /// <summary>
        /// Set by Scan when a matching adapter is listed. ConnectToDongle refuses to open anything
        /// while this is false.
        /// </summary>
        bool _ConnectPresent = false;
        
        bool _RealTimeEnabled = false;

        private bool _BooBoxInDMX_SlaveMode = false;

        /// <summary>
        /// Written into byte 3 of each outgoing frame and then incremented. As a byte it wraps from
        /// 255 back to 0.
        /// </summary>
        private byte _SequenceNumber = 0;
        #endregion

        #region Properties
        public delegate void DirectorConnectGeneralEvent(object sender);
        /// <summary>
        /// Raised by Scan when an adapter that was open is no longer listed.
        /// </summary>
        public event DirectorConnectGeneralEvent ConnectDisconnected;
        public event DirectorConnectGeneralEvent DeviceDisconnected;
        /// <summary>
        /// Progress callback used by the upgrade methods, which report 0 before sending and 100
        /// once finished, whether the step succeeded or failed.
        /// </summary>
        public delegate void progressUpdate(int percent, string detail);

        /// <summary>
        /// ReceiveBytes is the only shown method that returns this type, and it returns only OK,
        /// TIMEOUT or ERROR.
        /// </summary>
        public enum RESPONSE_STATUS { OK, TIMEOUT, NO_ACK, UNDERFLOW, OVERFLOW, ERROR, BAD_INTEGRITY }

        public enum enumDeviceState 
        { 
            NONE    = 0, 
            LOADER  = 1, 
            PROGRAM = 2 
        }
        
        public enum enumShowStorage 
        { 
            NONE        = 0, 
            INTERNAL    = 1, 
            EXTERNAL    = 2 
        }
        
        public enum enumSoundSupport 
        { 
            NONE        = 0, 
            ISD2M       = 1, 
            ISD4M       = 2,
            MP3_INT     = 3,
            MP3_EXT     = 4 
        }

        /// <summary>
        /// Filled by ProcessPacket from BooBox replies: the identify reply sets the first five
        /// fields and the scene-info reply sets the rest.
        /// </summary>
        class DeviceInfo
        {
            public enumDeviceState DeviceState;
            public byte modelNumber;
            public byte VerHi;
            public byte VerLo;
            public byte DMX_Address;    //valid only for MX detBox. Will be set to 0 for old detBox.

            //Device Specific Commands
            public enumShowStorage ShowStorage;
            public uint ShowStorageSize;
            public byte MaxEntriesInTOC;

            public enumSoundSupport SoundSupport;
            public byte NumberOfInputs;
            public byte NumberOfOutputs;
            public byte NumberOfAnalogOutputs;
            public byte MaxDmxChannels;
            public byte DefaultDmxChannels;

            public byte LastScenePlayed;
            public byte LastSubScenePlayed;
        };

        private DeviceInfo DevInfo = new DeviceInfo();
      
        #endregion

        public DirectorConnect()
        {
           
        }

        /// <summary>
        /// Returns true when FTD2XX.DLL can be loaded. The handle is released at once, because the
        /// check is all that is needed here.
        /// </summary>
        public bool IsDriverInstalled()
        {
            IntPtr h = LoadLibrary("FTD2XX.DLL");
            FreeLibrary(h);
            if (h != IntPtr.Zero)
                return true;
            return false;
        }
        #region Private Functions

        /// <summary>
        /// Shared cleanup for a lost link. It raises DeviceDisconnected only if the BooBox was
        /// connected, so repeated calls fire the event once. It clears the slave flag itself
        /// because DisableRealTime(true) returns without touching DTR or that flag.
        /// </summary>
        private void _DeviceDisconnected()
        {
            if (_ConnectedToBooBox)
            {
                _ConnectedToBooBox = false;

                if (DeviceDisconnected != null)
                    DeviceDisconnected(this);
            }

            _BooBoxInDMX_SlaveMode = false;
            DisableRealTime(true);
        }

        #endregion

        #region Public Functions
        /// <summary>
        /// Returns true and records the serial number of the first listed device whose description
        /// starts with "Director Connect". Otherwise it tears down any open connection, raises the
        /// disconnect events and clears all link state. Calling it repeatedly therefore also
        /// detects removal of the adapter.
        /// </summary>
        public bool Scan()//Scans USB and searches for connect(dongle)
        {
            FTD2XX_NET.FTDI.FT_STATUS ftStatus = FTD2XX_NET.FTDI.FT_STATUS.FT_OK;
            UInt32 ftdiDeviceCount = 0;

            if (myFtdiDevice == null)
            {
                if (IsDriverInstalled())
                    myFtdiDevice = new FTD2XX_NET.FTDI();
                else
                    return false;
            }

            // Determine the number of FTDI devices connected to the machine
            ftStatus = myFtdiDevice.GetNumberOfDevices(ref ftdiDeviceCount);
            // Check status
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                MessageBox.Show("Failed to get number of devices (error " + ftStatus.ToString() + ")");
                return false;
            }

            // Allocate storage for device info list
            FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];

            // Populate our device list
            ftStatus = myFtdiDevice.GetDeviceList(ftdiDeviceList);
            if (ftStatus == FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                // With zero devices the empty list is skipped and control falls through to the
                // not-found path.
                if (ftdiDeviceCount > 0)
                {

                    for (int i = 0; i < ftdiDeviceCount; i++)
                    {
                        if (ftdiDeviceList[i].Description.StartsWith("Director Connect"))
                        {
                            myFtdiSerialNumber = ftdiDeviceList[i].SerialNumber.ToString();
                            _ConnectPresent = true;
                            return true;
                        }
                    }
                }
            }

            //If loop is exited Connect was not found 
            //Check if connected previously, if yes then raise disconnect event
            if (_ConnectedToDongle)
            {
                // Close happens before _DeviceDisconnected so handlers of DeviceDisconnected
                // already see the port closed.
                DisconnectFromConnect();
                _DeviceDisconnected();

                if (ConnectDisconnected != null)
                    ConnectDisconnected(this);

            }

            myFtdiSerialNumber = "";
            _ConnectedToDongle = false;
            _ConnectPresent = false;

            _BooBoxInDMX_SlaveMode = false;
            return false;
        }

        /// <summary>
        /// Closes the FTDI handle, and it must only be called once Scan has created myFtdiDevice.
        /// On a close failure it shows a message and leaves _ConnectedToDongle unchanged.
        /// </summary>
        public bool DisconnectFromConnect()
        {
            FTD2XX_NET.FTDI.FT_STATUS ftStatus = FTD2XX_NET.FTDI.FT_STATUS.FT_OK;

            ftStatus = myFtdiDevice.Close();
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                MessageBox.Show("Failed to disconnect. (error " + ftStatus.ToString() + ")");
                return false;
            }
            _ConnectedToDongle = false;
            return true;        
        }

        #endregion

        #region Properties
        public bool Connected       { get { return _ConnectedToDongle; } }
        public bool BooBoxConnected { get { return _ConnectedToBooBox; } }//Client Device
        /// <summary>
        /// Reading returns the cached flag. Writing calls ActivateSlaveMode or DisableSlaveMode and
        /// ignores their result, so the flag changes only if the DTR change succeeded.
        /// </summary>
        public bool DMX_SlaveMode
        {
            get
            {
                return _BooBoxInDMX_SlaveMode;
            }
            set
            {
                if (value == true)
                    ActivateSlaveMode();
                else
                    DisableSlaveMode();
            }
        }

        public bool RealTimeEnabled { get { return _RealTimeEnabled; } }


        #endregion


        /// <summary>
        /// Second step after Scan: opens the adapter found by Scan and configures it for the
        /// BooBox. The connected flag follows the setup result, so a port that opens but cannot be
        /// configured still reports not connected.
        /// </summary>
        public bool ConnectToDongle()
        {
            FTD2XX_NET.FTDI.FT_STATUS ftStatus = FTD2XX_NET.FTDI.FT_STATUS.FT_OK;

            if (!_ConnectPresent)
                return false;
            // Open port by serial number
            ftStatus = myFtdiDevice.OpenBySerialNumber(myFtdiSerialNumber);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                MessageBox.Show("Failed to open device (error " + ftStatus.ToString() + ")");
                return false;
            }
            
            _ConnectedToDongle = SetupPortForBooBox();
            return _ConnectedToDongle;
        }

        /// <summary>
        /// Configures the DMX512 line format of 250000 baud, 8 data bits, 2 stop bits and no
        /// parity. It raises DTR, which takes the BooBox out of slave mode, and empties both driver
        /// buffers so no stale bytes reach the next exchange. Any failing step shows a message and
        /// returns false, leaving the later steps unapplied.
        /// </summary>
        public bool SetupPortForBooBox()
        {
            FTD2XX_NET.FTDI.FT_STATUS ftStatus = FTD2XX_NET.FTDI.FT_STATUS.FT_OK;
            
            // Set Baud rate
            ftStatus = myFtdiDevice.SetBaudRate(250000);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                MessageBox.Show("Failed to set Baud rate (error " + ftStatus.ToString() + ")");
                return false;
            }

            // Set data characteristics - Data bits, Stop bits, Parity
            ftStatus = myFtdiDevice.SetDataCharacteristics(8, 2, FTD2XX_NET.FTDI.FT_PARITY.FT_PARITY_NONE);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                MessageBox.Show("Failed to set data characteristics (error " + ftStatus.ToString() + ")");
                return false;
            }

            // Set flow control - no flow control
            ftStatus = myFtdiDevice.SetFlowControl(FTD2XX_NET.FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0x0, 0x0);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                MessageBox.Show("Failed to set flow control (error " + ftStatus.ToString() + ")");
                return false;
            }
            
            // Clear RTS
            ftStatus = myFtdiDevice.SetRTS(false);

            // Set DTR
            ftStatus = myFtdiDevice.SetDTR(true);
             
            // Purge transmit and receive buffers
            myFtdiDevice.Purge(FTD2XX_NET.FTDI.FT_PURGE.FT_PURGE_RX);
            myFtdiDevice.Purge(FTD2XX_NET.FTDI.FT_PURGE.FT_PURGE_TX);

            // Set read timeout of 5 seconds, zero write timeout
            ftStatus = myFtdiDevice.SetTimeouts(5000, 0);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                MessageBox.Show("Failed to set timeouts (error " + ftStatus.ToString() + ")");
                return false;
            }

            // Set the latency timer 
            ftStatus = myFtdiDevice.SetLatency(2);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                MessageBox.Show("Failed to set latency (error " + ftStatus.ToString() + ")");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same sequence as SetupPortForBooBox but at 9600 baud. Nothing shown calls it, so a
        /// caller must invoke it after opening the port instead of the BooBox setup.
        /// </summary>
        public bool SetupPortForPicoBoo()
        {
            FTD2XX_NET.FTDI.FT_STATUS ftStatus = FTD2XX_NET.FTDI.FT_STATUS.FT_OK;
            
            // Set Baud rate
            ftStatus = myFtdiDevice.SetBaudRate(9600);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                MessageBox.Show("Failed to set Baud rate (error " + ftStatus.ToString() + ")");
                return false;
            }

            // Set data characteristics - Data bits, Stop bits, Parity
            ftStatus = myFtdiDevice.SetDataCharacteristics(8, 2, FTD2XX_NET.FTDI.FT_PARITY.FT_PARITY_NONE);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                MessageBox.Show("Failed to set data characteristics (error " + ftStatus.ToString() + ")");
                return false;
            }

            // Set flow control - no flow control
            ftStatus = myFtdiDevice.SetFlowControl(FTD2XX_NET.FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0x0, 0x0);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                MessageBox.Show("Failed to set flow control (error " + ftStatus.ToString() + ")");
                return false;
            }
            
            // Clear RTS
            ftStatus = myFtdiDevice.SetRTS(false);

            // Set DTR
            ftStatus = myFtdiDevice.SetDTR(true);
             
            // Purge transmit and receive buffers
            myFtdiDevice.Purge(FTD2XX_NET.FTDI.FT_PURGE.FT_PURGE_RX);
            myFtdiDevice.Purge(FTD2XX_NET.FTDI.FT_PURGE.FT_PURGE_TX);

            // Set read timeout of 5 seconds, zero write timeout
            ftStatus = myFtdiDevice.SetTimeouts(5000, 0);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                MessageBox.Show("Failed to set timeouts (error " + ftStatus.ToString() + ")");
                return false;
            }

            // Set the latency timer 
            ftStatus = myFtdiDevice.SetLatency(2);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                MessageBox.Show("Failed to set latency (error " + ftStatus.ToString() + ")");
                return false;
            }
            return true;
        }

        #region Specific Commands
        /// <summary>
        /// The slave flag is cleared before DTR is changed, so a failed DTR call leaves it reading
        /// false rather than keeping an old true.
        /// </summary>
        public bool ActivateSlaveMode()
        {
            _BooBoxInDMX_SlaveMode = false;            // SET DTR OFF --> Setting BooBox to DMX Receiving Slave mode
            if (myFtdiDevice.SetDTR(false) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                return false;
            _BooBoxInDMX_SlaveMode = true;

            return true;
        }

        /// <summary>
        /// Leaving slave mode also ends real-time use and marks the BooBox disconnected, raising
        /// DeviceDisconnected if it was connected. The slave flag stays true if raising DTR fails.
        /// </summary>
        public bool DisableSlaveMode()
        {
            _RealTimeEnabled = false;

            //When not in slave mode BooBox is not connected          
            if (_ConnectedToBooBox)
            {
                _ConnectedToBooBox = false;
                if (DeviceDisconnected != null)
                    DeviceDisconnected(this);
            }
            
            if (myFtdiDevice.SetDTR(true) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                return false;
            _BooBoxInDMX_SlaveMode = false;

            return true;
        }

        /// <summary>
        /// With RemainInSlaveMode true, only the real-time and BooBox flags are cleared and DTR is
        /// left as it is. With false, it goes on to DisableSlaveMode and returns that result.
        /// </summary>
        public bool DisableRealTime(bool RemainInSlaveMode)
        {
            _RealTimeEnabled = false;

            //When not in slave mode BooBox is not connected          
            if (_ConnectedToBooBox)
            {
                _ConnectedToBooBox = false;
                if (DeviceDisconnected != null)
                    DeviceDisconnected(this);
            }

            if(RemainInSlaveMode)
                return true;

           return DisableSlaveMode();
        }

        /// <summary>
        /// Sends a 10-byte DMX frame whose channel 1 carries cmd and all other slots are zero.
        /// SendDMXFrame overwrites index 0 with the zero start code.
        /// </summary>
        public bool SendDMXCommand(byte cmd)
        {
            byte[] buffer = new byte[10];

            buffer[1] = cmd;
            return SendDMXFrame(ref buffer);
        }

        public void SendDMXAllOff()
        {
            // 513 zero bytes make a zero start code followed by 512 channels at level 0.
            byte[] buffer = new byte[513];
            SendDMXFrame(ref buffer);
        }


        /// <summary>
        /// Sends a break as the DMX start-of-frame marker, then writes the whole array with byte 0
        /// forced to the standard zero start code. The caller's array is modified.
        /// </summary>
        public bool SendDMXFrame(ref byte[] dataToWrite)
        {
            FTD2XX_NET.FTDI.FT_STATUS ftStatus = FTD2XX_NET.FTDI.FT_STATUS.FT_OK;
            uint numBytesWritten = 0;

            //Start signal
            myFtdiDevice.SetBreak(true);
            myFtdiDevice.SetBreak(false);

            dataToWrite[0] = 0x00; // There is a need to prefix the DMX data array with a 0 element

            // Write data to device
            ftStatus = myFtdiDevice.Write(dataToWrite, dataToWrite.Length, ref numBytesWritten);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                MessageBox.Show("Failed to write to device (error " + ftStatus.ToString() + ")");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Byte 0 becomes the start code, then the frame goes out as SendDMXBytes sends it.
        /// </summary>
        public bool SendDMXFrame(byte[] dataToWrite, int bytesToSend, byte startCode)
        {
            dataToWrite[0] = startCode;
            return SendDMXBytes(ref dataToWrite, bytesToSend);
        }

        /// <summary>
        /// Sends the whole array with a leading break, exactly as SendDMXBytes does.
        /// </summary>
        public bool Write(ref byte[] data)
        {
            return SendDMXBytes(ref data, data.Length);
        }

        /// <summary>
        /// Both stores are emptied: clearing only the driver queue would leave a partial frame in
        /// rxBuffer to merge with the next reply.
        /// </summary>
        public void ClearReceiveBuffer()
        {
            myFtdiDevice.Purge(FTD2XX_NET.FTDI.FT_PURGE.FT_PURGE_RX);
            rxBuffer.Clear();
        }

        /// <summary>
        /// Polls every 1 ms for up to timeout ms and returns the bytes of the first read.
        /// </summary>
        public RESPONSE_STATUS ReceiveBytes(out byte[] rx, int timeout)
        {
            uint numBytesInQueue = 0;
            uint numBytesRead = 0;
            rx = null;

            for (int i = 0; i < timeout; i++)
            {
                if (myFtdiDevice.GetRxBytesAvailable(ref numBytesInQueue) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                    return RESPONSE_STATUS.ERROR;
                if (numBytesInQueue > 0)
                {
                    rx = new byte[numBytesInQueue];
                    if (myFtdiDevice.Read(rx, numBytesInQueue, ref numBytesRead) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        return RESPONSE_STATUS.ERROR;
                    return RESPONSE_STATUS.OK;
                }
                //check every 1 ms
                System.Threading.Thread.Sleep(1);
            }
            return RESPONSE_STATUS.TIMEOUT;
        }

        /// <summary>
        /// Succeeds when the first received byte is ACK; any bytes after it are ignored. The
        /// &amp;&amp; order keeps rx[0] from being read when rx is null.
        /// </summary>
        public bool WaitForAck()
        {
            byte[] rx;
            return ReceiveBytes(out rx, 500) == RESPONSE_STATUS.OK && rx[0] == FL_ACK;
        }

        /// <summary>
        /// Plain write with no leading break, used by SendPacket for command frames.
        /// </summary>
        public bool SendBytes( byte[] data, int count)
        {
            FTD2XX_NET.FTDI.FT_STATUS ftStatus = FTD2XX_NET.FTDI.FT_STATUS.FT_OK;
            uint numBytesWritten = 0;

            ftStatus = myFtdiDevice.Write(data, count, ref numBytesWritten);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes the first numOfBytes bytes after a break. Unlike SendDMXFrame it leaves byte 0 as
        /// given, which lets SendDMXFrame(byte[], int, byte) supply its own start code.
        /// </summary>
        public bool SendDMXBytes(ref byte[] dataArray, int numOfBytes)
        {
            FTD2XX_NET.FTDI.FT_STATUS ftStatus = FTD2XX_NET.FTDI.FT_STATUS.FT_OK;
            uint numBytesWritten = 0;

            myFtdiDevice.SetBreak(true);
            myFtdiDevice.SetBreak(false);
            // Write data to device
            ftStatus = myFtdiDevice.Write(dataArray, numOfBytes, ref numBytesWritten);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Polls up to 500 times, about half a second, appending each chunk to rxBuffer and trying
        /// to cut a frame after each one. Bytes left over after a frame stay in rxBuffer for the
        /// next call. rxPkt stays empty when the frame carries no payload.
        /// </summary>
        public bool ReceivePacket(out byte cmd, out List<byte> rxPkt)
        {
            FTD2XX_NET.FTDI.FT_STATUS ftStatus = FTD2XX_NET.FTDI.FT_STATUS.FT_OK;
            uint numBytesInQueue = 0;
            uint numBytesRead = 0;
            rxPkt = new List<byte>();
            cmd = 0;


            byte[] readDataBuffer;
            int i = 500;
            do
            {
                // Check the receive buffer - wait for the number of bytes expected
                // or the whole packet might not be captured.
                ftStatus = myFtdiDevice.GetRxBytesAvailable(ref numBytesInQueue);
                if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                {
                    MessageBox.Show("Failed to get number of bytes available to read (error " + ftStatus.ToString() + ")");
                    return false;
                }
                if (numBytesInQueue > 0)
                {
                    readDataBuffer = new byte[numBytesInQueue];

                    ftStatus = myFtdiDevice.Read(readDataBuffer, numBytesInQueue, ref numBytesRead);
                    if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                    {
                        MessageBox.Show("Failed to read data (error " + ftStatus.ToString() + ")");
                        return false;
                    }
                    rxBuffer.AddRange(readDataBuffer);
                    if (GetPacketFromBuffer(ref cmd, ref rxPkt))
                        return true;
                }
                //check every 1 ms
                System.Threading.Thread.Sleep(1);
            }
            while (--i > 0);

            return false;
        }

        /// <summary>
        /// Frame layout, by index: 0 sync, 1 to-address, 2 from-address, 3 sequence, 4 packet
        /// count, 5 command, 6-7 payload length (little-endian), then the payload, a 2-byte CRC and
        /// one trailing byte. The whole frame is 11 + length bytes. For example, length 4 puts the
        /// payload at 8-11, the CRC at 12-13 and the trailing byte at 14, and 15 bytes are removed.
        /// </summary>
        private bool GetPacketFromBuffer(ref byte cmd, ref List<byte> goodPacket)
        {
            ushort crc;
            ushort crc_calc;
            
            ushort dataLen;
            

            while (true)
            {
                // Ten bytes are the least needed before the length field can be read and a
                // zero-length frame judged. Returning false keeps the bytes for the next read.
                if (rxBuffer.Count < 10)
                    return false;

                if (rxBuffer[0] != FL2_BYTE_STX)
                {
                    rxBuffer.RemoveAt(0);
                    continue;
                }

                dataLen = (ushort)(rxBuffer[6] + (rxBuffer[7] << 8));
                
                // The header is valid but the rest of the frame has not arrived yet, so nothing is
                // discarded.
                if(rxBuffer.Count < 11 + dataLen)
                    return false;

                // Start 1 and count dataLen + 7 cover everything from the to-address through the
                // last payload byte, leaving out the sync byte, the CRC and the trailing byte.
                crc_calc = CRC.CRC.CalculateCrc(ref rxBuffer, 1, dataLen + 7);     //frame size after sync to crc-2: 7 bytes + datalen
                crc = (ushort)(rxBuffer[8 + dataLen] + (rxBuffer[9 + dataLen] << 8));

                if(crc == crc_calc)
                    break;
                // On a CRC mismatch only the sync byte is dropped, so a real frame starting inside
                // the rejected bytes can still be found on the next pass.
                rxBuffer.RemoveAt(0);
            }
            cmd = rxBuffer[5];
            if (dataLen > 0)
                goodPacket = rxBuffer.GetRange(8, dataLen);

            // Removes the whole frame, including the trailing byte, even though that byte's value
            // is not inspected.
            rxBuffer.RemoveRange(0, dataLen + 11);

            return true;
        }



        /// <summary>
        /// Sends one Director frame to the BooBox, the mirror of GetPacketFromBuffer: sync byte,
        /// to, from, sequence number, packet count, command, payload length (LE), payload, CRC (LE)
        /// and ETX.
        /// </summary>
        private bool SendPacket(byte cmd, List<byte> payload)
        {
            // Header in the same order GetPacketFromBuffer reads it, with the BooBox as
            // destination, the PC as source and a packet count of 1. The length goes low byte
            // first, so 300 payload bytes give 0x2C, 0x01.
            List<byte> frame = new List<byte> { FL2_BYTE_STX, FL_ADR_BOOSLAVE, FL_ADR_COMPUTER, _SequenceNumber++, 1, cmd, (byte)(payload.Count & 0xff), (byte)(payload.Count >> 8) };
            frame.AddRange(payload);

            // The same start and count as on receive, so the BooBox can check the frame the way
            // GetPacketFromBuffer checks replies.
            ushort crc = CRC.CRC.CalculateCrc(ref frame, 1, payload.Count + 7);
            frame.Add((byte)(crc & 0xff));
            frame.Add((byte)(crc >> 8));
            frame.Add(FL_ETX);

            return SendBytes(frame.ToArray(), frame.Count);
        }

        /// <summary>
        /// False when the BooBox does not answer the command.
        /// </summary>
        private bool SendPacketGetResponse(byte cmd, List<byte> payload, out List<byte> rxPkt)
        {
            byte rxCmd;

            SendPacket(cmd, payload);
            return ReceivePacket(out rxCmd, out rxPkt) && rxCmd == cmd;
        }

        /// <summary>
        /// Optionally switches DTR to slave mode first, then sends an empty identify packet. On a
        /// matching reply it stores the device details in DevInfo. The BooBox counts as connected
        /// only after that reply, and real-time use is recorded at the same moment.
        /// </summary>
        public bool ConnectToBooBox(bool DMX_SlaveMode, bool RealTime)
        {
            List<byte> pkt;

            if (DMX_SlaveMode)
                ActivateSlaveMode();

            if (!SendPacketGetResponse(FL_CMD_IDENTIFY, new List<byte>(), out pkt))
                return false;
            ProcessPacket(FL_CMD_IDENTIFY, ref pkt);

            _ConnectedToBooBox = true;
            _RealTimeEnabled = RealTime;
            return true;
        }

        /// <summary>
        /// The reply payload replaces info as is, so an empty reply yields an empty array and still
        /// returns true.
        /// </summary>
        public bool GetSecureUpgradeInfo(progressUpdate progress, ref byte[] info)
        {
            List<byte> pkt;

            progress(0, "Reading the features from the controller ...");
            if (!SendPacketGetResponse(FL_CMD_GET_SECURE_INFO, new List<byte>(), out pkt))
            {
                progress(100, "No response from the controller.");
                return false;
            }
            info = pkt.ToArray();
            progress(100, "Features read from the controller.");
            return true;
        }

        /// <summary>
        /// The bytes are copied into a new list for SendPacket. Success needs a reply with exactly
        /// one payload byte equal to ACK; any other reply counts as a refusal.
        /// </summary>
        public bool SendUpgradePacket(progressUpdate progress, ref byte[] pkt)
        {
            List<byte> resp;

            progress(0, "Sending the upgrade to the controller ...");
            if (!SendPacketGetResponse(FL_CMD_SECURE_UPGRADE, new List<byte>(pkt), out resp))
            {
                progress(100, "No response from the controller.");
                return false;
            }
            if (resp.Count != 1 || resp[0] != FL_ACK)
            {
                progress(100, "The controller refused the upgrade.");
                return false;
            }
            progress(100, "Upgrade sent to the controller.");
            return true;
        }

        /// <summary>
        /// Decodes known reply payloads into DevInfo and ignores other commands.
        /// </summary>
        private void ProcessPacket(byte cmd, ref List<byte> pkt)
        {

            switch (cmd)
            {
                // The identify reply needs at least 4 bytes. A fifth byte, when present, is the
                // DMX address; otherwise the address is stored as 0.
                case FL_CMD_IDENTIFY:
                    DevInfo.DeviceState = (enumDeviceState)pkt[0];
                    DevInfo.modelNumber = (pkt[1]);
                    DevInfo.VerHi = (pkt[2]);
                    DevInfo.VerLo = (pkt[3]);
                    if (pkt.Count > 4)
                        DevInfo.DMX_Address = (pkt[4]);
                    else
                        DevInfo.DMX_Address = 0;
                    break;
                // This reply needs at least 14 payload bytes. A shorter one throws when one of the
                // indexes below is past its end.
                case FL_CMD_GET_SCENE_INFO:
                    DevInfo.ShowStorage = (enumShowStorage)pkt[0];
                    // Four bytes little-endian: for example 0x00, 0x00, 0x10, 0x00 give
                    // 0x00100000, which is 1048576.
                    DevInfo.ShowStorageSize = (uint)pkt[1] + ((uint)(pkt[2]) << 8) + ((uint)(pkt[3]) << 16) + ((uint)(pkt[4]) << 24);
                    DevInfo.MaxEntriesInTOC = pkt[5];
                    DevInfo.SoundSupport = (enumSoundSupport)pkt[6];
                    DevInfo.NumberOfInputs = pkt[7];
                    DevInfo.NumberOfOutputs = pkt[8];
                    DevInfo.NumberOfAnalogOutputs = pkt[9];
                    DevInfo.MaxDmxChannels = pkt[10];
                    DevInfo.DefaultDmxChannels = pkt[11];
                    DevInfo.LastScenePlayed = pkt[12];
                    DevInfo.LastSubScenePlayed = pkt[13];
                    break;
            }
        }
       
        #endregion


    }
}
