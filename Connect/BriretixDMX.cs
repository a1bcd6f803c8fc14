/*
 * Speaks a command protocol over DMX frames through the DirectorConnect in gDI to find devices,
 * set their DMX addresses, move data blocks and load bootloader firmware. CreateBriretixDmxPacket
 * frames each request, and SendPacketGetResponse clears the receive buffer, sends, and checks the
 * reply in ReceivePacket, up to three times. A scan resets devices to detect state and collects
 * them one at a time, masking or muting each before asking again. Firmware updates take model data
 * from a BriretixFirmwareFile, activate the bootloader, then stream the file in blocks on a worker
 * task that reports to a progress form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Management;
using System.ComponentModel;
using static Director.DirectorConnect;


namespace Connect
{
    /// <summary>
    /// Talks to devices over the DMX line through a DirectorConnect, framing every request with
    /// CreateBriretixDmxPacket and checking replies in ReceivePacket.
    /// </summary>
    public class BriretixDMX
    {

        /// <summary>
        /// Manufacturer bytes follow the start code in every outgoing header, MSB first, and are
        /// left out of the checksum.
        /// </summary>
        public const byte MFR_ID_MSB = 8;
        public const byte MFR_ID_LSB = 58;

        public delegate void DeviceInfoReceivedEvent(object sender, DeviceInfoReceivedEventArgs e);
        public enum UPDATE_STATUS { DONE, IN_PROGRESS, CANCELLED }

        #region packetConstants

        /// <summary>
        /// Sits at byte 0 of every request and is also passed to SendDMXFrame on each send.
        /// </summary>
        public const Byte PKT_START_CODE = 0x91;

    /// <summary>
    /// ReceivePacket requires replies to begin with this byte and end with PKT_ETX.
    /// </summary>
    private const byte PKT_RESPONSE_STX = 0x02;
    public const byte PKT_ETX = 0x03;
    
        public const byte PKT_REV = 0x04;

        /// <summary>
        /// The identify, set-address, send-block and secure-upgrade calls count a reply as success
        /// only when its whole payload is this one byte.
        /// </summary>
        private const byte PKT_ACK = 0x06;
        private const byte PKT_NAK = 0x07;
        public const byte PKT_BOOBOX_STATUS_STX = 0x09;
        /// <summary>
        /// Below 0x70, so it is sent without a length field; GetInputStateFromDMXAddress reads its
        /// reply raw, without the framing checks.
        /// </summary>
        public const byte PKT_BOOBOX_INPUT_REQUEST = 0x0a;

        private const byte PKT_CMD_SIT_IDLE_AFTER_ACTIVATION = 0x00;    // Useful to make a special cable for updating that can hold the device in the bootloader after programming.

        private const byte PKT_CMD_RESPOND_WITH_INFO = 0x10;
        private const byte PKT_CMD_ACTIVATE_MODEL_REV = 0x20;

        private const byte PKT_CMD_GET_INFO_FOR_DMX_ADR = 0x30;
        private const byte PKT_CMD_SET_DMX_ADDRESS_FOR_MODEL = 0x31;
        
        private const byte PKT_CMD_DETECT_RESET = 0x40;
        private const byte PKT_CMD_DETECT_AFTER_SELECT = 0x42;
        private const byte PKT_CMD_DETECT_AFTER_DELAY = 0x44;
        private const byte PKT_CMD_UPLOAD_FIRMWARE_BLOCK = 0x60;

        /// <summary>
        /// Commands at or above this value get a two-byte little-endian payload length after the
        /// command byte. Several commands are also sent as their value plus one: the upload block
        /// in ACK mode, and mute and reboot, for which ReceivePacket accepts a bare ACK.
        /// </summary>
        private const byte PKT_CMDS_ABOVE_OR_EQUAL_TO_THIS_NEED_LENGTH = 0x70;

        private const byte PKT_CMD_IDENTIFY_BRIRETIX_SN = 0x70;
        private const byte PKT_CMD_SET_DMX_ADDRESS_FOR_BRIRETIX_SN = 0x72;
        private const byte PKT_CMD_SEND_BLOCK_TO_BRIRETIX_SN = 0x74;
        private const byte PKT_CMD_GET_BLOCK_FROM_BRIRETIX_SN = 0x76;
        private const byte PKT_CMD_GET_SECURE_UPGRADE_INFO_FROM_BRIRETIX_SN = 0x78;
        private const byte PKT_CMD_SEND_SECURE_UPGRADE_PKT_TO_BRIRETIX_SN = 0x80;
        private const byte PKT_CMD_GET_INFO_FROM_BRIRETIX_SN = 0x82;
        private const byte PKT_CMD_DETECT_MUTE = 0x84;
        private const byte PKT_CMD_REBOOT_BRIRETIX_SN_IF_IN_APP = 0x86;
        private const byte PKT_CMD_ACTIVATE_OUTPUT_SELECT = 0x88;
        #endregion


        // This is the class that IO's bytes 
        public Director.DirectorConnect gDI;

        /// <summary>
        /// Calls ConnectToDongle at construction; no other method here calls it.
        /// </summary>
        public BriretixDMX(Director.DirectorConnect di)
        {
            gDI = di;
            gDI.ConnectToDongle();
        }

        /// <summary>
        /// Packs ModelNumber then ModelRevision, each low byte first; model 0x0203 with revision 1
        /// gives 03 02 01 00.
        /// </summary>
        private List<byte> CreateV3BootloaderActivationPayload(BriretixFirmwareFile part)
        {
            List<byte> payload = new List<byte>
            {
                 ((byte)(part.ModelNumber & 0xff)),
                 ((byte)((part.ModelNumber >> 8) & 0xff)),
                 ((byte)(part.ModelRevision & 0xff)),
                 ((byte)((part.ModelRevision >> 8) & 0xff)),
            };

            return payload;
        }

        /// <summary>
        /// Lays out the start code, two manufacturer bytes, command, optional length, payload,
        /// checksum and PKT_ETX. For command 0x31 with payload 01 00 02 00 the result is 91 08 3A
        /// 31 01 00 02 00 34 03, because the checksum is 0x31+1+2 = 0x34.
        /// </summary>
        private byte[] CreateBriretixDmxPacket(byte cmd, List<byte> payload)
        {
            var hdr = new List<byte>
            {
                 PKT_START_CODE,
                 MFR_ID_MSB,
                 MFR_ID_LSB,
                 cmd
            };

            // A null payload becomes four zero bytes, so every short command still carries a
            // 4-byte body.
            if (payload == null)
            {
                payload = new List<byte> { 0, 0, 0, 0 };
            }

            if (cmd >= PKT_CMDS_ABOVE_OR_EQUAL_TO_THIS_NEED_LENGTH)
            {           // commands >= PKT_CMDS_ABOVE_OR_EQUAL_TO_THIS_NEED_LENGTH need length
                // Payload count goes low byte first, so a 300-byte payload gives 2C 01; counts
                // above 65535 lose their upper bits.
                hdr.AddRange(new byte[]
                {   (byte)(payload.Count & 0xff)
                    , 
                    (byte)((payload.Count >> 8))
                });
              }

            hdr.AddRange(payload);

            byte hash = 0;
            // Sums from the command byte on, length bytes included, wrapping modulo 256 through
            // the byte cast; the start code and manufacturer bytes are not counted.
            for (int i = 3; i < hdr.Count; i++)
            {
                hash = (byte)(hash + hdr[i]);
            }
            hdr.Add(hash);
            hdr.Add(PKT_ETX);
            return hdr.ToArray<byte>();
        }

        #region service_emulators
        /// <summary>
        /// Fire-and-forget: the payload is the model then the DMX address, each low byte first, so
        /// model 0x0123 and address 10 give 23 01 0A 00. No reply is read, and the call then blocks
        /// for 10 ms.
        /// </summary>
        public void SetDMXAddressForModel(UInt16 ModelNumber, UInt16 DmxAddress)
        {
            List<byte> pkt = new List<byte>();

            pkt.Add((byte)(ModelNumber & 0xff));
            pkt.Add((byte)((ModelNumber >> 8) & 0xff));
            pkt.Add((byte)(DmxAddress & 0xff));
            pkt.Add((byte)((DmxAddress >> 8) & 0xff));

            SendPacket(CreateBriretixDmxPacket(PKT_CMD_SET_DMX_ADDRESS_FOR_MODEL, pkt));
            Thread.Sleep(10);
        }

        /// <summary>
        /// Sends a detect reset, waits 100 ms, then addresses the device by its serial-number bytes
        /// with up to three tries. Only a reply of exactly one ACK byte yields OK; any other
        /// outcome, errors and timeouts included, becomes NO_ACK.
        /// </summary>
        public async Task<RESPONSE_STATUS> IdentifyBriretixDevice(BriretixDmxDeviceInfo di)
        {
            List<byte> payload = new List<byte>();
            var pkt = CreateBriretixDmxPacket(PKT_CMD_DETECT_RESET, null);
            SendPacket(pkt);

            await Task.Delay(100);

            payload.AddRange(di.BriretixSN_Bytes);

            pkt = CreateBriretixDmxPacket(PKT_CMD_IDENTIFY_BRIRETIX_SN, payload);

            byte[] resp;
            if (SendPacketGetResponse(ref pkt, out resp) == RESPONSE_STATUS.OK)
            {
                if (resp.Length == 1 && resp[0] == PKT_ACK)
                {
                    return RESPONSE_STATUS.OK;
                }

            }

            return RESPONSE_STATUS.NO_ACK;
        }

        /// <summary>
        /// The payload is the serial-number bytes, then the address low byte first, and because the
        /// command is at or above 0x70 a length field precedes it. Only a one-byte ACK reply
        /// returns OK; anything else is NO_ACK.
        /// </summary>
        public RESPONSE_STATUS SetDMXAddressForBriretixDevice(BriretixDmxDeviceInfo di, UInt16 DmxAddress)
        {
            List<byte> payload = new List<byte>();

            payload.AddRange(di.BriretixSN_Bytes);
            payload.Add((byte)(DmxAddress & 0xff));
            payload.Add((byte)((DmxAddress >> 8) & 0xff));

            var pkt = CreateBriretixDmxPacket(PKT_CMD_SET_DMX_ADDRESS_FOR_BRIRETIX_SN, payload);

            byte[] resp;
            if (SendPacketGetResponse(ref pkt, out resp) == RESPONSE_STATUS.OK)
            {
                if (resp.Length == 1 && resp[0] == PKT_ACK)
                {
                    return RESPONSE_STATUS.OK;
                }
            }

            return RESPONSE_STATUS.NO_ACK;
        }
        #endregion

        /// <summary>
        /// Sends the same command and 4-byte layout as SetDMXAddressForModel, with ModelNumber in
        /// the first two bytes, and likewise reads no reply.
        /// </summary>
        public void SetDMXAddressForBriretixSn(UInt16 ModelNumber, UInt16 DmxAddress)
        {
            List<byte> pkt = new List<byte>();

            pkt.Add((byte)(ModelNumber & 0xff));
            pkt.Add((byte)((ModelNumber >>8) & 0xff));
            pkt.Add((byte)(DmxAddress & 0xff));
            pkt.Add((byte)((DmxAddress >> 8) & 0xff));

            SendPacket(CreateBriretixDmxPacket(PKT_CMD_SET_DMX_ADDRESS_FOR_MODEL, pkt));
            Thread.Sleep(10);
        }
        /// <summary>
        /// Reads one reply and checks its frame: STX, echoed command, 16-bit length, payload,
        /// checksum, ETX. For example 02 31 01 00 06 38 03 passes (length 1 = 7 - 6, checksum
        /// 0x31+1+6 = 0x38) and leaves response = {06}. On any non-OK result response stays null.
        /// </summary>
        private RESPONSE_STATUS ReceivePacket(out byte[] response, byte forCommand)
        {
            Byte[] frame = null;
            response = null;
            int timeout = 50;

            if (forCommand == PKT_CMD_DETECT_AFTER_DELAY)
            {
                timeout = 150;       // allow enough time for the response
            }

            var status = gDI.ReceiveBytes(out frame, timeout);
            if (status != RESPONSE_STATUS.OK)
            {
                return status;
            }

            if ((forCommand == PKT_CMD_DETECT_MUTE + 1) ||      // firmware likely in serial TX packet mode, so mute or reboot can be ack/nak
                (forCommand == PKT_CMD_REBOOT_BRIRETIX_SN_IF_IN_APP + 1)
                )
            {
                // This bare one-byte ACK is accepted only for these two commands, and it returns
                // OK with response still null. For any other command a one-byte frame fails the
                // length check below as UNDERFLOW.
                if ((frame.Length == 1) && (frame[0] == PKT_ACK))
                {
                    return RESPONSE_STATUS.OK;
                }
            }

            // Seven bytes is the shortest full frame: STX, command, two length bytes, one payload
            // byte, checksum, ETX.
            if (frame.Length < 7) return RESPONSE_STATUS.UNDERFLOW;

            if ((frame[0] != PKT_RESPONSE_STX) || (frame[frame.Length - 1] != PKT_ETX)) return RESPONSE_STATUS.ERROR;

            // The reply must echo the command byte that was sent, which SendPacketGetResponse
            // passes as tx[3].
            if (frame[1] != forCommand) return RESPONSE_STATUS.ERROR;

            // BitConverter reads bytes 2 and 3 in the machine's byte order, which is low byte
            // first on little-endian hosts.
            UInt16 rxLen = BitConverter.ToUInt16(frame, 2);

            // A declared length below the received payload size gives UNDERFLOW, and one above it
            // gives OVERFLOW, so only an exact match passes.
            if (rxLen < (frame.Length - 6)) return RESPONSE_STATUS.UNDERFLOW;

            if (rxLen > (frame.Length - 6)) return RESPONSE_STATUS.OVERFLOW;

            byte cs = 0;

            // Covers the command, length and payload and stops before the checksum byte, the same
            // span CreateBriretixDmxPacket sums.
            for (int i = 1; i < frame.Length - 2; i++)
            {
                cs = (byte)(cs + frame[i]);
            }

            if (frame[frame.Length - 2] != cs) return RESPONSE_STATUS.BAD_INTEGRITY;

            // The payload begins after STX, the command and the two length bytes.
            response = frame.Skip(4).Take(rxLen).ToArray();
            return RESPONSE_STATUS.OK;
        }

        private void SendBriretixDMXFrame(Byte[] dataToWrite, int bytesToSend)
        {
            gDI.SendDMXFrame(dataToWrite, bytesToSend, PKT_START_CODE);
        }

        /// <summary>
        /// Sends the whole array under PKT_START_CODE and returns SendDMXFrame's result.
        /// </summary>
        public bool SendPacket(Byte[] tx)
        {
            return gDI.SendDMXFrame(tx, tx.Length, PKT_START_CODE);
        }

        /// <summary>
        /// Clears the receive buffer, sends and reads one reply, for up to three attempts in all,
        /// stopping at the first OK; otherwise the last attempt's status is returned. tx is not
        /// changed here despite the ref.
        /// </summary>
        public RESPONSE_STATUS SendPacketGetResponse(ref byte[] tx, out byte[] rx)
        {
            int retries = 0;
            RESPONSE_STATUS rs;
            do
            {
                // Clearing first keeps bytes left over from earlier frames from being parsed as
                // this reply.
                gDI.ClearReceiveBuffer();
                SendPacket(tx);

                // In CreateBriretixDmxPacket's layout tx[3] is the command byte, which the reply
                // must echo.
                rs = ReceivePacket(out rx, tx[3]);
                if (rs == RESPONSE_STATUS.OK)
                {
                    return rs;
                }
                retries++;
            } while (retries < 3);

            return rs;
        }

        /// <summary>
        /// The payload is the address low byte first plus two zero bytes, and it has no length
        /// field because the command is below 0x70. Address bits above 16 are dropped by the byte
        /// casts. On OK the reply payload fills di through LoadBytes; otherwise di is left as
        /// passed in.
        /// </summary>
        public RESPONSE_STATUS GetDeviceInfoForDMXAddress(int address, ref BriretixDmxDeviceInfo di)
        {
            List<byte> pl = new List<byte>();
            pl.Add((byte)(address & 0xff));
            pl.Add((byte)(address >> 8));
            pl.Add(0);
            pl.Add(0);

            byte[] pkt = CreateBriretixDmxPacket(PKT_CMD_GET_INFO_FOR_DMX_ADR, pl);
            byte[] resp;
            RESPONSE_STATUS rs = SendPacketGetResponse(ref pkt, out resp);
            if (rs == RESPONSE_STATUS.OK)
            {
                di.LoadBytes(resp);
            }

            return rs;
        }

        /// <summary>
        /// di is always a new object, so it is non-null even on failure, but LoadBytes fills it
        /// only when the exchange returns OK.
        /// </summary>
        public RESPONSE_STATUS GetDeviceInfoFromBriretixDevice(BriretixDmxDeviceInfo diToAsk, out BriretixDmxDeviceInfo di)
        {
            List<byte> payload = new List<byte>();

            payload.AddRange(diToAsk.BriretixSN_Bytes);

            byte[] pkt = CreateBriretixDmxPacket(PKT_CMD_GET_INFO_FROM_BRIRETIX_SN, payload);
            byte[] resp;
            RESPONSE_STATUS rs = SendPacketGetResponse(ref pkt, out resp);
            di = new BriretixDmxDeviceInfo();
            if (rs == RESPONSE_STATUS.OK)
            {
                di.LoadBytes(resp);
            }

            return rs;
        }

        /// <summary>
        /// Works outside ReceivePacket: one send, one raw 50 ms read, no retries and no frame
        /// checks, and the first raw byte is returned as inputs.
        /// </summary>
        public RESPONSE_STATUS GetInputStateFromDMXAddress(int address, out byte inputs)
        {
            // Callers pass a 1-based address and the payload carries it 0-based, so address 1 is
            // sent as 00 00.
            address--;
            List<byte> pl = new List<byte>();
            pl.Add((byte)(address & 0xff));
            pl.Add((byte)(address >> 8));

            byte[] pkt = CreateBriretixDmxPacket(PKT_BOOBOX_INPUT_REQUEST, pl);
            inputs = 0;

            gDI.ClearReceiveBuffer();
            SendPacket(pkt);

            RESPONSE_STATUS rs = gDI.ReceiveBytes(out byte[] response, 50);
            if (rs != RESPONSE_STATUS.OK)
            {
                return rs;
            }

            inputs = response[0];

            return rs;
        }

        /// <summary>
        /// Sends the serial-number bytes behind a length field and hands back the checked reply
        /// payload through rxBytes, which is null after a failure.
        /// </summary>
        public RESPONSE_STATUS GetSecureUpgradeInfoFromBriretixDevice(BriretixDmxDeviceInfo di, ref byte[] rxBytes)
        {
            List<byte> payload = new List<byte>();

            payload.AddRange(di.BriretixSN_Bytes);

            byte[] pkt = CreateBriretixDmxPacket(PKT_CMD_GET_SECURE_UPGRADE_INFO_FROM_BRIRETIX_SN, payload);

            return SendPacketGetResponse(ref pkt, out rxBytes);
        }

        /// <summary>
        /// The payload is the serial-number bytes followed by txBytes, behind a length field. OK
        /// needs a one-byte ACK reply; any other valid reply gives NO_ACK, and transport failures
        /// are passed through.
        /// </summary>
        public RESPONSE_STATUS SendSecureUpgradePacketToBriretixDevice(BriretixDmxDeviceInfo di, ref byte[] txBytes)
        {
            List<byte> payload = new List<byte>();

            byte[] resp = null;

            payload.AddRange(di.BriretixSN_Bytes);
            payload.AddRange(txBytes);

            byte[] pkt = CreateBriretixDmxPacket(PKT_CMD_SEND_SECURE_UPGRADE_PKT_TO_BRIRETIX_SN, payload);
            RESPONSE_STATUS rs = SendPacketGetResponse(ref pkt, out resp);

            if (rs != RESPONSE_STATUS.OK)
            {
                return rs;
            }

            if (resp.Length == 1 && resp[0] == PKT_ACK)
            {
                return RESPONSE_STATUS.OK;
            }

            return RESPONSE_STATUS.NO_ACK;
        }

        /// <summary>
        /// The payload is the serial-number bytes and one block number; rxBytes receives the
        /// checked reply payload, or null on failure.
        /// </summary>
        public RESPONSE_STATUS GetBlockFromBriretixDevice(BriretixDmxDeviceInfo di, byte blockNumber, ref byte[] rxBytes)
        {
            List<byte> payload = new List<byte>();

            payload.AddRange(di.BriretixSN_Bytes);
            payload.Add(blockNumber);

            byte[] pkt = CreateBriretixDmxPacket(PKT_CMD_GET_BLOCK_FROM_BRIRETIX_SN, payload);

            return SendPacketGetResponse(ref pkt, out rxBytes);
        }

        /// <summary>
        /// The payload is the serial-number bytes, the block number, then txBytes, behind a length
        /// field; status handling matches SendSecureUpgradePacketToBriretixDevice.
        /// </summary>
        public RESPONSE_STATUS SendBlockToBriretixDevice(BriretixDmxDeviceInfo di, byte blockNumber, ref byte[] txBytes)
        {
            List<byte> payload = new List<byte>();

            byte[] resp = null;

            payload.AddRange(di.BriretixSN_Bytes);
            payload.Add(blockNumber);
            payload.AddRange(txBytes);

            byte[] pkt = CreateBriretixDmxPacket(PKT_CMD_SEND_BLOCK_TO_BRIRETIX_SN, payload);
            RESPONSE_STATUS rs = SendPacketGetResponse(ref pkt, out resp);

            if (rs != RESPONSE_STATUS.OK)
            {
                return rs;
            }

            if (resp.Length == 1 && resp[0] == PKT_ACK)
            {
                return RESPONSE_STATUS.OK;
            }

            return RESPONSE_STATUS.NO_ACK;
        }

        /// <summary>
        /// Shows nothing for OK, a specific message for NO_ACK or TIMEOUT, and the same generic
        /// message for any other status.
        /// </summary>
        public static void ShowGenericErrorMessage(RESPONSE_STATUS rs)
        {
            if (rs == RESPONSE_STATUS.OK)
            {
                return;
            }

            if (rs == RESPONSE_STATUS.NO_ACK)
            {
                MessageBox.Show("The device did not acknowlege our request.");
                return;
            }
            if (rs == RESPONSE_STATUS.TIMEOUT)
            {
                MessageBox.Show("Our request timed out.  Are you sure you have the right address?");
                return;
            }

            MessageBox.Show("There was an error communicating.  Do you have more than one device on this channel?");
        }

        /// <summary>
        /// A Windows Forms timer, so its Tick runs through the message loop and resends gActPkt
        /// every 100 ms until BootloaderV3ActivateModelStop.
        /// </summary>
        private System.Windows.Forms.Timer gTimer;
        /// <summary>
        /// The activation packet is built once from the firmware file and resent unchanged on each
        /// tick.
        /// </summary>
        private byte[] gActPkt;

        /// <summary>
        /// Stops the timer but keeps both it and gActPkt.
        /// </summary>
        public void BootloaderV3ActivateModelStop()
        {
            if (gTimer != null)
            {
                gTimer.Stop();
            }
        }

        /// <summary>
        /// Returns false without creating a timer when the file cannot be read or lacks its
        /// signature. Otherwise each call builds a new timer into gTimer, and Stop reaches only the
        /// one assigned last.
        /// </summary>
        public bool BootloaderV3ActivateModelStart(string file)
        {
            BriretixFirmwareFile part = new BriretixFirmwareFile();
            if (!part.ReadFirmwareFile(file))
            {
                return false;
            }

            var pl = CreateV3BootloaderActivationPayload(part);

            gActPkt = CreateBriretixDmxPacket(PKT_CMD_ACTIVATE_MODEL_REV, pl);
            gTimer = new System.Windows.Forms.Timer();
            gTimer.Interval = 100;
            gTimer.Tick += ActivateTimer_Tick;
            gTimer.Start();

            return true;
        }

        private void ActivateTimer_Tick(object sender, EventArgs e)
        {
            gDI.SendDMXFrame(gActPkt, gActPkt.Length, PKT_START_CODE);
        }

        /// <summary>
        /// Runs BootloaderV3UpdateTask on a pool thread while a progress form stays up, and both
        /// form buttons cancel the same token. Returns true once 100 or 101 has been reported, so a
        /// run that ends in timeout or cancel returns false.
        /// </summary>
        public async Task<bool> BootloaderV3Update(string file, BriretixDmxDeviceInfo devInfo = null)
        {
            BriretixFirmwareFile part = new BriretixFirmwareFile();
            if (!part.ReadFirmwareFile(file))
            {
                return false;
            }
            CancellationTokenSource cts = new CancellationTokenSource();
            CancellationToken token = cts.Token;

            bool updateComplete = false;

            frmProgress fp = new frmProgress();

            fp.btnCancel.Click += (sender, e) => { cts.Cancel(); };
            fp.btnOK.Click += (sender, e) => { cts.Cancel(); };

            // Progress is created on the calling thread, so its callback runs through that
            // thread's context and may touch fp.
            var progressIndicator = new Progress<ProgressType>(prog =>
            {
                // 101 marks completion in ACK mode and needs no OK message; 100 asks the user to
                // press OK so the devices can boot.
                if (prog.Value == 101)
                {
                    updateComplete = true;
                }
                else if (prog.Value == 100)
                {
                    updateComplete = true;
                    fp.UpdateComplete("The update is complete.  The STATUS light should be flashing green 3 times.  Press OK to allow them to boot.");
                }
                else if (prog.Value > 0)
                {
                    fp.UpdateProgress(prog.Value, "Updating firmware ...");
                }

                // A Timeout report closes the form; the task returns right after sending it,
                // because the success branch is skipped.
                if (prog.Result == ProgressResultType.Timeout)
                {
                    fp.Close();
                    MessageBox.Show("There was no response from the device.  If you can also update this model via SD card do that this time.  Going forward it should work.", "Packet Timeout", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            });

            fp.Show();




            // The token passed to Task.Run matters only before the delegate starts; after that the
            // upload loop polls it.
            await Task.Run(() =>
            {
                BootloaderV3UpdateTask(file, part, progressIndicator, token, devInfo);
            }, token);

            // Closing here covers the cancel and ACK-mode paths, where the callback leaves the
            // form open.
            fp.Close();
            return updateComplete;
        }

        /// <summary>
        /// Picks the plain or ACK upload command, reboots a known device out of its app when its
        /// loader is new enough, and sends the activation packet 20 times. It then streams the
        /// whole file, trailing 16-byte signature included, as address-tagged blocks of PacketSize
        /// bytes. Reports go out as 1, then a percent per block, then the result, then 100 or 101
        /// on success.
        /// </summary>
        public void BootloaderV3UpdateTask(string file, BriretixFirmwareFile part, IProgress<ProgressType> progress, CancellationToken token, BriretixDmxDeviceInfo devInfo = null)
        {
            byte[] pkt;
            List<byte> pl;

            bool ackMode = false;
            byte cmd = PKT_CMD_UPLOAD_FIRMWARE_BLOCK;
            ProgressResultType prt = ProgressResultType.Success;

            // The ACK (+1) upload command is used only when a target device is known and the
            // loader supports serial TX; then each block waits for an ACK.
            if (part.SupportsSerialTx && (devInfo != null))
            {

                // 0x60 becomes 0x61, the form whose blocks are each followed by WaitForAck.
                cmd++;
                ackMode = true;
            }

            // The reboot command is sent only when LoaderVersion is 0x310 or more; older devices
            // and those already in the bootloader go straight to activation.
            if (devInfo != null)
            {
                if (((devInfo.InBootLoader) == false) && (devInfo.LoaderVersion >= 0x310))
                {       // device in APP mode, reboot it before proceeding
                    pl = new List<byte>();
                    pl.AddRange(devInfo.BriretixSN_Bytes);

                    pkt = CreateBriretixDmxPacket((byte)(PKT_CMD_REBOOT_BRIRETIX_SN_IF_IN_APP + 1), pl);
                    SendPacketGetResponse(ref pkt, out byte[] resp);         // dont care about response because ext tx serial packet comms may be select
                }
            }

            pkt = CreateBriretixDmxPacket(PKT_CMD_ACTIVATE_MODEL_REV, CreateV3BootloaderActivationPayload(part));

            // Activate the bootloader
            progress.Report(new ProgressType(1));
            // Twenty sends 50 ms apart hold the activation command on the line for about one
            // second before the first block.
            for (int i = 0; i < 20; i++)
            {
                gDI.SendDMXFrame(pkt, pkt.Length, PKT_START_CODE);
                Thread.Sleep(50);
            }

            // The firmware file is opened again here, apart from the signature read in
            // ReadFirmwareFile, and its length sets where the loop stops.
            FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read);
            int addr = 0;
            int retries = 5;
            bool firstpacket = true;
            // firstpacket true means the last block was accepted, or none has been sent yet, so a
            // new one is built; false means the same pkt is resent. Each new block resets retries
            // to 5, so a block is written at most five times (one send plus four resends) before
            // the fifth decrement reaches 0 and gives Timeout.
            do
            {
                if (firstpacket)
                {
                    retries = 5;
                    pl = new List<byte>();

                    int addressToSend = addr;

                    if (part.PlatformIsPCM)
                    {        // PCMs expect the address halved
                        // With PacketSize 64, for example, the second block has addr 64 and sends
                        // 32, so the payload starts 20 00 00 00 ahead of the data.
                        addressToSend = addr / 2;
                    }

                    pl.Add((byte)((addressToSend) & 0xff));
                    pl.Add((byte)((addressToSend >> 8) & 0xff));
                    pl.Add((byte)((addressToSend >> 16) & 0xff));
                    pl.Add((byte)((addressToSend >> 24) & 0xff));

                    // A fresh zeroed buffer, so a short final read leaves the rest of the block as
                    // zeros. 0x60 and 0x61 are below 0x70, so no length field is added.
                    Byte[] data = new Byte[part.PacketSize];
                    fs.Read(data, 0, part.PacketSize);
                    pl.AddRange(data);
                    pkt = CreateBriretixDmxPacket(cmd, pl);
                }
                else
                {     // not firstpacket
                    retries--;
                    if (retries == 0)
                    {
                        prt = ProgressResultType.Timeout;
                        break;
                    }
                }

                if (ackMode)
                {
                    gDI.ClearReceiveBuffer();
                }

                // Blocks go out through Write, not through SendDMXFrame as the activation packets
                // do.
                gDI.Write(ref pkt);

                // Percent of the file already accepted before this block; for example addr 512 of
                // a 2048-byte file reports 25. A value of 0 shows nothing, since the callback
                // ignores values below 1.
                progress.Report(new ProgressType((int)(((float)addr / (float)fs.Length) * 100)));

                if (addr == 0)
                {     // initial delay after starting the write
                    Thread.Sleep(100);
                }

                // Cancellation is checked after each write, before waiting for an ACK or the
                // packet delay.
                if (token.IsCancellationRequested)
                {
                    prt = ProgressResultType.Cancelled;
                    break;
                }

                if (ackMode)
                {
                    // A missing ACK clears firstpacket, so the next pass resends this pkt instead
                    // of reading on.
                    if (gDI.WaitForAck() == false)
                    {
                        firstpacket = false;
                    }
                    else
                    {
                        firstpacket = true;
                    }
                }
                else
                {
                    // Without ACKs every block counts as delivered once PacketDelayMs has passed.
                    Thread.Sleep(part.PacketDelayMs);
                }

                if (firstpacket)
                {       // if a good frame was sent
                    addr = addr + part.PacketSize;
                }
            } while (addr < fs.Length);

            fs.Close();

            // Reports Success, Timeout or Cancelled before the final 100 or 101 value.
            progress.Report(new ProgressType(prt));

            if (prt == ProgressResultType.Success)
            {
                if (!ackMode)
                {
                    progress.Report(new ProgressType(100));
                    // After a non-ACK success the idle command is sent every 100 ms until the
                    // token is cancelled, which the progress form's buttons do. Until then neither
                    // this task nor BootloaderV3Update finishes.
                    pkt = CreateBriretixDmxPacket(PKT_CMD_SIT_IDLE_AFTER_ACTIVATION, null);
                    do
                    {
                        Thread.Sleep(100);
                        gDI.Write(ref pkt);
                    } while (token.IsCancellationRequested == false);
                }
                else
                {
                    progress.Report(new ProgressType(101));
                }
            }
        }

        public class DeviceInfoReceivedEventArgs : EventArgs
        {
            public DeviceInfoReceivedEventArgs(RESPONSE_STATUS status, BriretixDmxDeviceInfo info)
            {
                this.Status = status;
                this.Info = info;
            }

            public RESPONSE_STATUS Status { get; set; }
            public BriretixDmxDeviceInfo Info { get; set; }
        }

        #region detectDevices

        public delegate void deviceFoundDelegate(BriretixDmxDeviceInfo devInfo);
        /// <summary>
        /// Status is OK when at least one device answered and TIMEOUT otherwise; Devices lists them
        /// in the order found.
        /// </summary>
        public class DEVICE_SCAN_RESPONSE
        {
            public RESPONSE_STATUS Status;
            public List<BriretixDmxDeviceInfo> Devices;
        }

        /// <summary>
        /// Phase one reads the device answering detect-after-select, masks it with the
        /// output-select command and listens again until a read fails. Phase two sends delay-detect
        /// with a random temporary address and mutes each responder until an attempt fails. With
        /// DetectMasterOnly the first phase-one reply ends the scan. Only phase-one devices get a
        /// Position.
        /// </summary>
        public async Task<DEVICE_SCAN_RESPONSE> DetectBriretixDmxDevices(deviceFoundDelegate devFound = null, bool DetectMasterOnly = false)
        {
            // ConnectToBooBox and DisableRealTime each get a 50 ms pause before the reset.
            gDI.ConnectToBooBox(true, false);

            await Task.Delay(50);
            gDI.DisableRealTime(true);

            // Reset all devices to detect state
            await Task.Delay(50);
            // The reset is sent once and no reply is expected; 100 ms then pass before detection
            // starts.
            var pkt = CreateBriretixDmxPacket(PKT_CMD_DETECT_RESET, null);
            SendPacket(pkt);

            await Task.Delay(100);

            DEVICE_SCAN_RESPONSE response = new DEVICE_SCAN_RESPONSE();
            response.Devices = new List<BriretixDmxDeviceInfo>();

            int detected = 0;

            // Select first device in detect mode so its DMX address will be known to host
            pkt = CreateBriretixDmxPacket(PKT_CMD_DETECT_AFTER_SELECT, null);

            byte[] resp;
            RESPONSE_STATUS rs = SendPacketGetResponse(ref pkt, out resp);
            while (rs == RESPONSE_STATUS.OK)
            {
                // we got a response
                BriretixDmxDeviceInfo info = new BriretixDmxDeviceInfo();
                info.LoadBytes(resp);

                detected++;

                // Position is the 1-based order of phase-one detection.
                info.Position = detected;
                response.Devices.Add(info);
                if (devFound != null) devFound(info);

                if (DetectMasterOnly)
                {
                    response.Status = RESPONSE_STATUS.OK;
                    return response;
                }


                // mask this one
                List<byte> pl = new List<byte>();
                pl.AddRange(info.BriretixSN_Bytes);
                // The mask command goes out with the serial number; a TIMEOUT is tolerated, and
                // any other non-OK status aborts the scan with an exception.
                var mpkt = CreateBriretixDmxPacket((byte)(PKT_CMD_ACTIVATE_OUTPUT_SELECT + 1), pl);
                byte[] muteResp;

                rs = SendPacketGetResponse(ref mpkt, out muteResp);
                if (rs == RESPONSE_STATUS.TIMEOUT)
                {
                    // it can timeout as it will also select the device
                }
                else if (rs != RESPONSE_STATUS.OK)
                {
                    throw new Exception("Error activating select");
                }


                // Listens for the next DETECT_AFTER_SELECT reply without sending anything, with
                // one 50 ms read and no retries; a failure ends phase one.
                rs = ReceivePacket(out resp, PKT_CMD_DETECT_AFTER_SELECT);
            }
            // Reached only when no device answered in phase one.
            if (DetectMasterOnly)
            {
                response.Status = RESPONSE_STATUS.TIMEOUT;
                return response;
            }

            await Task.Delay(100);

            do
            {
                // generate a temp DMX address
                Random rnd = new Random();
                // Random.Next(1, 255) excludes 255, so the temporary address in the first payload
                // byte is 1 to 254; a new Random is made on each pass.
                byte da1 = (byte)rnd.Next(1, 255);

                List<byte> payload = new List<byte> { da1, 0, 0, 0 };

                pkt = CreateBriretixDmxPacket(PKT_CMD_DETECT_AFTER_DELAY, payload);

                // Three tries of 150 ms each; any non-OK result here ends phase two.
                rs = SendPacketGetResponse(ref pkt, out resp);

                if (rs == RESPONSE_STATUS.OK)
                {
                    BriretixDmxDeviceInfo info = new BriretixDmxDeviceInfo();
                    info.LoadBytes(resp);
                    detected++;

                    // Phase-two devices are added without a Position.
                    response.Devices.Add(info);

                    if (devFound != null) devFound(info);

                    List<byte> pl = new List<byte>();
                    pl.AddRange(info.BriretixSN_Bytes);
                    // Mute is sent in its +1 form, for which ReceivePacket takes a bare ACK as OK.
                    pkt = CreateBriretixDmxPacket((byte)(PKT_CMD_DETECT_MUTE + 1), pl);

                    rs = SendPacketGetResponse(ref pkt, out byte[] ignoreresp);
                    if (rs == RESPONSE_STATUS.TIMEOUT)
                    {
                        // a timeout is accepted here, and the search goes on.  The device may be in APP mode and ignore the mute command,
                        // the command may have been corrupted so it was not heard in full, or the device may have powered down
                        rs = RESPONSE_STATUS.OK;
                    }
                    else if (rs !=  RESPONSE_STATUS.OK)
                    {
                        throw new Exception("Error muting device");
                    }
                }

            } while (rs == RESPONSE_STATUS.OK);

            // detected counts devices from both phases, so a device from either phase gives OK.
            if (detected > 0)
            {
                response.Status = RESPONSE_STATUS.OK;
                return response;
            }

            response.Status = RESPONSE_STATUS.TIMEOUT;
            return response;
        }

        private class bgArgs
        {
            public string File;
            public BriretixFirmwareFile Part;
            public BackgroundWorker Worker;

            public bgArgs(string f, BriretixFirmwareFile p, BackgroundWorker w)
            {
                Worker = w;
                File = f;
                Part = p;
            }
        }

        /// <summary>
        /// Finds only the first device through a master-only scan, then runs the full update
        /// against it. The returned Status becomes TIMEOUT whenever the update returns false, a
        /// cancel included.
        /// </summary>
        public async Task<DEVICE_SCAN_RESPONSE> BootloaderV3UpdateMaster(string file)
        {
            DEVICE_SCAN_RESPONSE drp = await DetectBriretixDmxDevices(null, true);
            if (drp.Status != RESPONSE_STATUS.OK)
            {
                return drp;
            }

            bool updateResult = await BootloaderV3Update(file, drp.Devices[0]);

            drp.Status = updateResult ? RESPONSE_STATUS.OK : RESPONSE_STATUS.TIMEOUT;

            return drp;
        }

        #endregion
    }
}
