/*
 * Sends diagnostic and flashing requests to vehicle modules through a J2534 pass-thru device over
 * two CAN channels, one labelled HS and one MS. Every request frame built here is 12 bytes long
 * and starts with 00 0F FF FE. Each request goes out through CAN_WriteMsg, and replies are read
 * into the shared rxMsg1 list. The DTC readers send one request, wait, read several frames and
 * unpack two-byte codes, carrying a code that is split across two frames. For flashing,
 * CAN_StartPGM repeats a frame on both buses for 13 seconds; ECU_SendSBL then sets an address,
 * streams data six bytes per frame, checks an 8-bit sum and starts the loader, once until
 * CAN_ResetPGM clears SBL_sent. Outcomes come back as bool results, the last driver status in
 * eStatus, text and progress in prgInfo, and failures in a time-stamped log file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using J2534Driver;
using System.Threading;
using System.IO;

namespace VolCAN
{
    ///<summary>
    ///Type class for VOLVO CAN HS/MS controls,
    ///Used as CAN Comm Interface betwen ECU and PassThru device
    ///</summary>
    public partial class VolCANClass
    {
        #region "Device and state"

        /// <summary>
        /// Driver handle used by every read, write, buffer clear and periodic-message call. The
        /// class itself sets it only in the constructor.
        /// </summary>
        public J2534 passThru;
        /// <summary>
        /// Status of the most recent driver call. Writes, reads and the flashing steps overwrite
        /// it, so it describes only the last step taken.
        /// </summary>
        public J2534Err eStatus = J2534Err.STATUS_NOERROR;
        /// <summary>
        /// Receive list shared by CAN_ReadMsgs and the flashing replies. Each read clears it first,
        /// so a later read discards whatever an earlier one left here.
        /// </summary>
        public List<PassThruMsg> rxMsg1 = new List<PassThruMsg>();
        /// <summary>
        /// Channel IDs as handed to the constructor. The MS one is used for the MS module list and
        /// for ECU_ReadDTC_ToString, the HS one for the HS list, and both for session start and
        /// reset.
        /// </summary>
        public int CANchannelID1HS;
        public int CANchannelID2MS;
        /// <summary>
        /// Set by CAN_StartPGM after its 13-second wait, even when a driver call failed. It is
        /// cleared only by a CAN_ResetPGM whose four writes all go through.
        /// </summary>
        public bool PGM_Set = false;
        /// <summary>
        /// Makes ECU_SendSBL return at once after a loader has been sent and started. CAN_ResetPGM
        /// clears it before its writes, so the next session sends the loader again.
        /// </summary>
        public bool SBL_sent = false;
        /// <summary>
        /// IDs the driver assigns to the periodic frames started in CAN_StartPGM. The same IDs are
        /// needed to stop those frames later in that method.
        /// </summary>
        public int PGMmsgID1;
        public int PGMmsgID2;
        /// <summary>
        /// Numeric J2534Err of the last failed write or read in CAN_WriteMsg or CAN_ReadMsgs.
        /// Successful calls leave it unchanged, so it can be older than eStatus.
        /// </summary>
        public int iLastError;
        /// <summary>
        /// Progress state that the session, erase, data and checksum steps fill with text, range,
        /// value and an active flag for whatever displays it.
        /// </summary>
        public ProgressInfo prgInfo = new ProgressInfo();
        /// <summary>
        /// A relative name, so SaveLog writes into the process's current working directory.
        /// </summary>
        public string LogFileName = "VolCAN.log";

        //MS-CAN and HS-CAN Modules/ECUs, as scanned by Read_DTCs
        public byte[] P2X_ECU_MS = { 0x29, 0x2E, 0x2F, 0x43, 0x45, 0x46, 0x47, 0x48, 0x51, 0x52, 0x54, 0x58, 0x60, 0x62, 0x64, 0x65, 0x66, 0x67, 0x68,
                                   0x69, 0x6A, 0x6D, 0x72 };
        /// <summary>
        /// Module bytes that Reset_DTCs walks with CAN_ClearDTC, the MS list on the MS channel and
        /// this list on the HS channel. Read_DTCs keeps its own copies with the same values, so a
        /// change here must be repeated there.
        /// </summary>
        public byte[] P2X_ECU_HS = { 0x01, 0x03, 0x11, 0x12, 0x18, 0x1A, 0x20, 0x28, 0x2B, 0x30, 0x49, 0x50, 0x6E, 0x7A, 0x70 };

        ///<summary>
        ///Opens the CAN interface on <paramref name="passThru" />, with its HS-CAN and MS-CAN channels
        ///</summary>
        public VolCANClass(J2534 passThru, int CANchannelID1HS, int CANchannelID2MS)
        {
            // Only stores the device and the channel IDs. Nothing is connected or configured here,
            // so the channels must be usable before the first request.
            this.passThru = passThru;
            this.CANchannelID1HS = CANchannelID1HS;
            this.CANchannelID2MS = CANchannelID2MS;
        }

        ///<summary>
        ///Appends <paramref name="sMessage" /> with a time stamp to the log file
        ///</summary>
        public void SaveLog(string sMessage)
        {
            // AppendAllText creates the file if needed and opens and closes it on every call. The
            // local-time stamp resolves to milliseconds.
            File.AppendAllText(LogFileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + sMessage + Environment.NewLine);
        }

        /// <summary>
        /// Turns a stored status number such as iLastError back into its J2534Err name. A number
        /// that matches no member comes back as plain digits, as Enum.ToString does.
        /// </summary>
        public string ParseLastError(int iError)
        {
            return ((J2534Err)iError).ToString();
        }

        /// <summary>
        /// Empties the receive queues of both channels, so a following read sees only replies to
        /// the request sent after it. It is called before DTC requests and before the address
        /// frame.
        /// </summary>
        public void CAN_ClearBuffers()
        {
            passThru.ClearRxBuffer(CANchannelID1HS);
            passThru.ClearRxBuffer(CANchannelID2MS);
        }

        ///<summary>
        ///Writes <paramref name="CANMsg" />, leaves the status in eStatus
        ///</summary>
        public bool CAN_WriteMsg(int CANchannelID, PassThruMsg CANMsg, int MsgNumber)
        {
            // WriteMsgs takes a list, so the single frame is wrapped in one. MsgNumber arrives by
            // value, so any count the driver writes back never reaches the caller.
            List<PassThruMsg> txMsgs = new List<PassThruMsg> { CANMsg };
            // Waits at most 100 ms for the transmit.
            eStatus = passThru.WriteMsgs(CANchannelID, ref txMsgs, ref MsgNumber, 100);
            if (eStatus != J2534Err.STATUS_NOERROR)
            {
                // Only failures reach the log. Callers test the bool result and can read eStatus
                // for the reason.
                iLastError = (int)eStatus;
                SaveLog(string.Format("CAN_WriteMsg() {0}", eStatus));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends the data as a plain CAN frame with a 29-bit ID rather than through ISO15765, as
        /// ECU_ReadDTC_ToString does for its start frame.
        /// </summary>
        public bool CAN_WriteMsg_29bit(int CANchannelID, byte[] data)
        {
            PassThruMsg CANMsg = new PassThruMsg(ProtocolID.CAN, TxFlag.CAN_29BIT_ID, data) { RxStatus = RxStatus.TX_MSG_TYPE, ExtraDataIndex = 0 };
            return CAN_WriteMsg(CANchannelID, CANMsg, 1);
        }

        ///<summary>
        ///Reads up to <paramref name="MsgCount" /> frames into <paramref name="buff" />, false when none
        ///</summary>
        public bool CAN_ReadMsgs(int CANchannelID, List<byte[]> buff, int MsgCount)
        {
            // rxMsg1 is a field, so this read discards whatever an earlier call left there.
            rxMsg1.Clear();
            // MsgCount caps the frames taken in one call, and the driver waits at most 100 ms. Any
            // other status than no error, including an empty buffer, returns false without a log
            // entry.
            eStatus = passThru.ReadMsgs(CANchannelID, ref rxMsg1, ref MsgCount, 100);
            if (eStatus != J2534Err.STATUS_NOERROR)
            {
                iLastError = (int)eStatus;
                return false;
            }
            // Frames are appended to buff, which is not cleared here. Callers clear it first,
            // because a buff that already held entries would make the result true with nothing
            // new.
            foreach (PassThruMsg msg in rxMsg1)
            {
                buff.Add(msg.Data);
            }
            return buff.Count > 0;
        }

        ///<summary>
        ///8-bit sum of <paramref name="length" /> bytes of <paramref name="data" /> from <paramref name="start" />
        ///</summary>
        public byte CAN_CalcChecksum(ref byte[] data, int start, int length)
        {
            // The byte sum wraps modulo 256 in the default unchecked context. For example, bytes
            // F0 and 20 sum to 110 hex and yield 10 hex.
            byte bChecksum = 0;
            for (int i = start; i < start + length; i++)
            {
                bChecksum += data[i];
            }
            return bChecksum;
        }

        ///<summary>
        ///Loads the secondary boot loader <paramref name="binSBL" /> at MH ML LH LL of <paramref name="ECU" /> and starts it, once
        ///</summary>
        public bool ECU_SendSBL(int CANchannelID, byte ECU, byte MH, byte ML, byte LH, byte LL, byte[] binSBL)
        {
            // Once the loader has been started, a second call skips the transfer and reports
            // success until CAN_ResetPGM clears the flag.
            if (SBL_sent)
            {
                return true;
            }
            prgInfo.Text = "Send SBL...";
            // The checksum covers the whole loader. Execution is requested only after address,
            // data and checksum all succeed, and the flag is set only when the start is
            // acknowledged too.
            if (CAN_SendBlock(CANchannelID, ECU, MH, ML, LH, LL, binSBL, CAN_CalcChecksum(ref binSBL, 0, binSBL.Length)))
                if (CAN_SendExec(CANchannelID, ECU))
                {
                    SBL_sent = true;
                    return true;
                }
            // Any failed step ends here, and that step has already set prgInfo.Text.
            SaveLog(string.Format("ECU_SendSBL() Fail ECU {0:x2}", ECU));
            return false;
        }

        ///<summary>
        ///Writes <paramref name="data" /> at MH ML LH LL of <paramref name="ECU" /> and checks it against <paramref name="bChecksum" />
        ///</summary>
        public bool CAN_SendBlock(int CANchannelID, byte ECU, byte MH, byte ML, byte LH, byte LL, byte[] data, byte bChecksum)
        {
            // The && chain keeps the order address, data, checksum and stops at the first failure.
            // A transfer therefore never starts without an acknowledged address, and no checksum
            // is requested after a failed transfer.
            return CAN_SendORG(CANchannelID, ECU, MH, ML, LH, LL)
                && CAN_SendData(CANchannelID, ECU, data)
                && CAN_Checksum(CANchannelID, ECU, MH, ML, LH, LL, bChecksum);
        }

        #endregion

        #region "ECU CAN Interface / OBD"

        ///<summary>
        ///Sends a read DTC request for <paramref name="ECU" /> on <paramref name="CANchannelID" />.
        ///Adds the DTC's found to <paramref name="DTCs" />.
        /// </summary>
        public bool CAN_ReadDTC(int CANchannelID, byte ECU, List<string> DTCs)
        {
            // The module byte sits at index 5, after the fixed prefix and CB. CAN_ClearDTC sends
            // this same frame first.
            PassThruMsg CANMsg = new PassThruMsg
            {
                ProtocolID = ProtocolID.ISO15765,
                TxFlags = TxFlag.CAN_29BIT_ID,
                RxStatus = RxStatus.TX_MSG_TYPE,
                ExtraDataIndex = 0,
                Data = new byte[] { 0x00, 0x0F, 0xFF, 0xFE, 0xCB, ECU, 0xAE, 0x11, 0x00, 0x00, 0x00, 0x00 }
            };

            int MsgNumber = 1;
            // Holds the high byte of a code whose low byte arrives at index 5 of the next frame.
            // Zero means no code is pending.
            byte old = 0;
            List<byte[]> buff = new List<byte[]>();

            // Clearing first keeps earlier replies from being taken as the answer to this request.
            CAN_ClearBuffers();

            //Send the physical CAN message
            if (!CAN_WriteMsg(CANchannelID, CANMsg, MsgNumber))
            {
                return false;
            }

            // The 100 ms pause gives the module time to answer before up to five frames are read.
            // A slower module returns nothing here, and the method returns false.
            Thread.Sleep(100);
            buff.Clear();
            //Analyse the response
            if (CAN_ReadMsgs(CANchannelID, buff, 5))
            {
                if (buff.Count > 0)
                {
                    // The first frame counts as this module's answer when it echoes the module at
                    // index 5 and EE 11 (238, 17) at indexes 6 and 7. Otherwise nothing is added
                    // for it, but later frames are still parsed. Every frame is indexed up to 11,
                    // so each must hold at least 12 bytes.
                    if (buff[0][5] == ECU && buff[0][6] == 238 && buff[0][7] == 17)
                    {
                        // Index 4 of the first frame decides how many two-byte codes at indexes 8
                        // to 11 are taken. CF and 8F both take two.
                        switch (buff[0][4])
                        {
                            case 0xCB:
                                DTCs.Add("No DTC set");
                                break;
                            //1 DTC
                            case 0xCD: //205
                                DTCs.Add(string.Format("{0:X2}{1:X2}", buff[0][8], buff[0][9]));
                                break;
                            //2 DTC
                            case 0xCF:      //207
                                DTCs.Add(string.Format("{0:X2}{1:X2}", buff[0][8], buff[0][9]));
                                DTCs.Add(string.Format("{0:X2}{1:X2}", buff[0][10], buff[0][11]));
                                break;
                            //2 DTC
                            case 0x8F:      //143
                                DTCs.Add(string.Format("{0:X2}{1:X2}", buff[0][8], buff[0][9]));
                                DTCs.Add(string.Format("{0:X2}{1:X2}", buff[0][10], buff[0][11]));
                                break;
                            default:
                                // An unrecognised answer adds one placeholder entry and logs all
                                // 12 bytes in hex.
                                DTCs.Add("Unknown");
                                SaveLog(string.Format("Unknown DTC response -> {0:x2}{1:x2}{2:x2}{3:x2}:{4:x2}.{5:x2}.{6:x2}.{7:x2}.{8:x2}.{9:x2}.{10:x2}.{11:x2}",
                                buff[0][0], buff[0][1], buff[0][2], buff[0][3],
                                buff[0][4], buff[0][5], buff[0][6], buff[0][7],
                                buff[0][8], buff[0][9], buff[0][10], buff[0][11]));
                                break;
                        }
                    }

                    //Save additional messages, indicates ECU history fields: E0, E1 or E2 ...
                    if (buff.Count > 1)
                    {
                        // Later frames hold codes as byte pairs, and a pair of two zero bytes is
                        // skipped. With nothing pending, a frame gives pairs 5-6, 7-8 and 9-10,
                        // and index 11 becomes the pending high byte unless index 4 is 4A. With a
                        // byte pending, it pairs with index 5, followed by pairs 6-7, 8-9 and
                        // 10-11.
                        for (int i = 1; i < buff.Count; i++)
                        {
                            if (old > 0)
                            {
                                DTCs.Add(string.Format("{0:X2}{1:X2}", old, buff[i][5]));
                                if ((buff[i][6] > 0) || (buff[i][7] > 0))
                                {
                                    DTCs.Add(string.Format("{0:X2}{1:X2}", buff[i][6], buff[i][7]));
                                }
                                if ((buff[i][8] > 0) || (buff[i][9] > 0))
                                {
                                    DTCs.Add(string.Format("{0:X2}{1:X2}", buff[i][8], buff[i][9]));
                                }
                                if ((buff[i][10] > 0) || (buff[i][11] > 0))
                                {
                                    DTCs.Add(string.Format("{0:X2}{1:X2}", buff[i][10], buff[i][11]));
                                }
                                old = 0;
                            }
                            else
                            {
                                if ((buff[i][5] > 0) || (buff[i][6] > 0))
                                {
                                    DTCs.Add(string.Format("{0:X2}{1:X2}", buff[i][5], buff[i][6]));
                                }
                                if ((buff[i][7] > 0) || (buff[i][8] > 0))
                                {
                                    DTCs.Add(string.Format("{0:X2}{1:X2}", buff[i][7], buff[i][8]));
                                }
                                if ((buff[i][9] > 0) || (buff[i][10] > 0))
                                {
                                    DTCs.Add(string.Format("{0:X2}{1:X2}", buff[i][9], buff[i][10]));
                                }

                                //In last byte, if second part is omitted, that indicates E0 or E1 or E2
                                if (buff[i][4] == 0x4A)
                                {
                                    old = 0;
                                }
                                else
                                {
                                    // Example: indexes 5 to 11 reading 12 34 56 78 9A BC DE add
                                    // 1234, 5678 and 9ABC and keep DE. If the next frame has F0 at
                                    // index 5, DEF0 is added first. A zero kept here counts as
                                    // nothing pending.
                                    old = buff[i][11];
                                }
                            }
                        }
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // No frame within the 100 ms read, or a driver error, is treated as no answer from
                // this module.
                return false;
            }

            // True means frames arrived, not that the first one matched the module or held codes.
            return true;

        }

        ///<summary>
        ///Reads the DTC's of all known MS-CAN and HS-CAN modules
        /// </summary>
        public bool Read_DTCs(List<string> DTCs)
        {
            int i = 0;

            //First MS-CAN Modules/ECUs
            byte[] Modules_MS = { 0x29, 0x2E, 0x2F, 0x43, 0x45, 0x46, 0x47, 0x48, 0x51, 0x52, 0x54, 0x58, 0x60, 0x62, 0x64, 0x65, 0x66, 0x67, 0x68,
                                0x69, 0x6A, 0x6D, 0x72 };

            //MS description
            string[] Modules_MS_text = { "CCM", "PSM(L)", "PSM(R)", "DDM", "PDM", "REM", "UEM", "SWM", "DIM", "AEM", "ICM", "SRS", "AUM", "RTI", "PHM", "ATM", "MMM", "0x67", "SUB",
                                        "MP1", "MP2", "AUD", "GPS" };

            //Then HS-CAN modules
            byte[] Modules_HS = { 0x01, 0x03, 0x11, 0x12, 0x18, 0x1A, 0x20, 0x28, 0x2B, 0x30, 0x49, 0x50, 0x6E, 0x7A, 0x70 };
            // Each name array is parallel to its module array by index, so both must keep the same
            // length and order. Entries such as 0x67 are just the module byte written as text.
            string[] Modules_HS_text = { "BCM", "0x03", "ECM", "ETM", "CPM", "DEM", "SUM", "SAS", "0x2B", "EPS", "SWM", "CEM", "TCM", "ECM", "HCM" };

            // One scratch list is reused per module, so each code can be prefixed with that
            // module's name, as in ECM-1234.
            List<string> tempDTCs = new List<string>();
            //Scan first MS_CAN:
            for (i = 0; i < Modules_MS.Count(); i++)
            {
                // The 88 ms pause before each module adds to the 100 ms wait inside CAN_ReadDTC.
                // The 23 MS and 15 HS modules therefore take at least 38 × 188 ms, about 7.1 s.
                Thread.Sleep(88);
                tempDTCs.Clear();
                // The result is ignored. A silent or failed module simply adds nothing, and the
                // scan moves on.
                CAN_ReadDTC(CANchannelID2MS, Modules_MS[i], tempDTCs);
                foreach (string DTC in tempDTCs)
                {
                    DTCs.Add(Modules_MS_text[i] + "-" + DTC);
                }
            }
            //Then HS_CAN:
            for (i = 0; i < Modules_HS.Count(); i++)
            {
                Thread.Sleep(88);
                tempDTCs.Clear();
                CAN_ReadDTC(CANchannelID1HS, Modules_HS[i], tempDTCs);
                foreach (string DTC in tempDTCs)
                {
                    DTCs.Add(Modules_HS_text[i] + "-" + DTC);
                }
            }
            // Always returns true. Callers learn about modules only through the codes added.
            return true;
        }

        ///<summary>
        ///Sends a read DTC request for <paramref name="ECU" /> on <paramref name="CANchannelID" />.
        ///Updates listbox with new DTC's
        /// </summary>
        public bool ECU_ReadDTC(int CANchannelID, byte ECU, string ECUtext, ListBox listbox)
        {
            // Same request frame as CAN_ReadDTC; only the output goes to a list box instead.
            PassThruMsg CANMsg = new PassThruMsg
            {
                ProtocolID = ProtocolID.ISO15765,
                TxFlags = TxFlag.CAN_29BIT_ID,
                RxStatus = RxStatus.TX_MSG_TYPE,
                ExtraDataIndex = 0,
                Data = new byte[] { 0x00, 0x0F, 0xFF, 0xFE, 0xCB, ECU, 0xAE, 0x11, 0x00, 0x00, 0x00, 0x00 }
            };

            int MsgNumber = 1;
            byte old = 0;
            List<byte[]> buff = new List<byte[]>();

            // The list box is emptied before sending, so it shows only this module's answer, or
            // nothing if the request fails.
            listbox.Items.Clear();
            CAN_ClearBuffers();

            //Send the physical CAN message
            if (!CAN_WriteMsg(CANchannelID, CANMsg, MsgNumber))
            {
                return false;
            }

            // Same 100 ms wait and five-frame read as CAN_ReadDTC.
            Thread.Sleep(100);
            buff.Clear();
            //Analyse the response
            if (CAN_ReadMsgs(CANchannelID, buff, 5))
            {
                if (buff.Count > 0)
                {
                    if (buff[0][5] == ECU && buff[0][6] == 238 && buff[0][7] == 17)
                    {
                        switch (buff[0][4])
                        {
                            case 0xCB:                       
                                // Items are inserted at the top, so the list box shows them in
                                // reverse order of arrival. The no-code and unknown entries carry
                                // no module prefix.
                                listbox.Items.Insert(0, "No DTC set");
                                break;
                            //1 DTC
                            case 0xCD: //205
                                listbox.Items.Insert(0, ECUtext + "-" + buff[0][8].ToString("X2") + buff[0][9].ToString("X2"));
                                break;
                            //2 DTC
                            case 0xCF:      //207
                                listbox.Items.Insert(0, ECUtext + "-" + buff[0][8].ToString("X2") + buff[0][9].ToString("X2"));
                                listbox.Items.Insert(0, ECUtext + "-" + buff[0][10].ToString("X2") + buff[0][11].ToString("X2"));
                                break;
                            //2 DTC
                            case 0x8F:      //143
                                listbox.Items.Insert(0, ECUtext + "-" + buff[0][8].ToString("X2") + buff[0][9].ToString("X2"));
                                listbox.Items.Insert(0, ECUtext + "-" + buff[0][10].ToString("X2") + buff[0][11].ToString("X2"));
                                break;
                            default:                               
                                listbox.Items.Insert(0, "Unknown answer!");
                                SaveLog(string.Format("Unknown DTC response -> Return {0:x2}{1:x2}{2:x2}{3:x2}:{4:x2}.{5:x2}.{6:x2}.{7:x2}.{8:x2}.{9:x2}.{10:x2}.{11:x2}",
                                buff[0][0], buff[0][1], buff[0][2], buff[0][3],
                                buff[0][4], buff[0][5], buff[0][6], buff[0][7],
                                buff[0][8], buff[0][9], buff[0][10], buff[0][11]));
                                break;
                        }
                    }

                    //Save additional messages, indicates ECU history fields: E0, E1 or E2 ...
                    if (buff.Count > 1)
                    {
                        // Same split-code rules as CAN_ReadDTC. Index 11 is kept as a pending high
                        // byte unless index 4 is 4A, and a zero pending byte counts as nothing
                        // pending.
                        for (int i = 1; i < buff.Count; i++)
                        {
                            if (old > 0)
                            {
                                listbox.Items.Insert(0, ECUtext + "-" + old.ToString("X2") + buff[i][5].ToString("X2"));
                                if ((buff[i][6] > 0) || (buff[i][7] > 0))
                                {
                                    listbox.Items.Insert(0, ECUtext + "-" + buff[i][6].ToString("X2") + buff[i][7].ToString("X2"));    //DTC second part
                                }
                                if ((buff[i][8] > 0) || (buff[i][9] > 0))
                                {
                                    listbox.Items.Insert(0, ECUtext + "-" + buff[i][8].ToString("X2") + buff[i][9].ToString("X2"));
                                }
                                if ((buff[i][10] > 0) || (buff[i][11] > 0))
                                {
                                    listbox.Items.Insert(0, ECUtext + "-" + buff[i][10].ToString("X2") + buff[i][11].ToString("X2"));
                                }
                                old = 0;
                            }
                            else
                            {
                                if ((buff[i][5] > 0) || (buff[i][6] > 0))
                                {
                                    listbox.Items.Insert(0, ECUtext + "-" + buff[i][5].ToString("X2") + buff[i][6].ToString("X2"));
                                }
                                if ((buff[i][7] > 0) || (buff[i][8] > 0))
                                {
                                    listbox.Items.Insert(0, ECUtext + "-" + buff[i][7].ToString("X2") + buff[i][8].ToString("X2"));    //DTC second part
                                }
                                if ((buff[i][9] > 0) || (buff[i][10] > 0))
                                {
                                    listbox.Items.Insert(0, ECUtext + "-" + buff[i][9].ToString("X2") + buff[i][10].ToString("X2"));
                                }

                                //In last byte, if second part is omitted, that indicates E0 or E1 or E2
                                if (buff[i][4] == 0x4A)
                                {
                                    old = 0;
                                }
                                else
                                {
                                    old = buff[i][11];
                                }
                            }
                        }
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        ///<summary>
        ///Sends a read DTC request for <paramref name="ECU" /> on the MS-CAN channel.
        ///Returns the DTC's in <paramref name="DTCs" />
        /// </summary>
        public bool ECU_ReadDTC_ToString(byte ECU, ref List<string> DTCs)
        {
            // Same request frame as the other readers. It is always sent on the MS channel,
            // whichever module is asked.
            PassThruMsg CANMsg = new PassThruMsg
            {
                ProtocolID = ProtocolID.ISO15765,
                TxFlags = TxFlag.CAN_29BIT_ID,
                RxStatus = RxStatus.TX_MSG_TYPE,
                ExtraDataIndex = 0,
                Data = new byte[] { 0x00, 0x0F, 0xFF, 0xFE, 0xCB, ECU, 0xAE, 0x11, 0x00, 0x00, 0x00, 0x00 }
            };

            int MsgNumber = 1;
            byte old = 0;
            // Marks that the next frame starts with the low byte of a split code. Unlike old in
            // CAN_ReadDTC, this holds even when the kept high byte is zero.
            bool update = false;

            List<byte[]> buff = new List<byte[]>();

            // The caller's list is emptied first, so it holds only this module's answer.
            DTCs.Clear();
            CAN_ClearBuffers();

            // Sent as a plain CAN frame before the request, and its result is not checked. The 40
            // ms pause separates it from the request.
            byte[] Start0x10 = { 0x00, 0x0F, 0xFF, 0xFE, 0xD8, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            //Send start0x10
            CAN_WriteMsg_29bit(CANchannelID2MS, Start0x10);
            Thread.Sleep(40);


            //Send the physical CAN message
            if (!CAN_WriteMsg(CANchannelID2MS, CANMsg, MsgNumber))
            {
                return false;
            }

            // The wait of 200 ms and the read of up to 50 frames are longer than in CAN_ReadDTC.
            // The read's own result is ignored, and only buff.Count decides success.
            Thread.Sleep(200);
            buff.Clear();
            //Analyse the response
            CAN_ReadMsgs(CANchannelID2MS, buff, 50);

            // A failed read adds no frames to buff, so it ends here with false.
            if (buff.Count > 0)
            {
                // Same header test as the other readers: the module echoed at index 5 and EE 11 at
                // indexes 6 and 7.
                if (buff[0][5] == ECU && buff[0][6] == 238 && buff[0][7] == 17)
                {
                    switch (buff[0][4])
                    {
                        case 0xCB:
                            // Insert at index 0 leaves entries in reverse arrival order, with no
                            // module prefix.
                            DTCs.Insert(0, "No DTC set");
                            break;

                        case 0xCD: //205
                            //1 DTC
                            DTCs.Insert(0, buff[0][8].ToString("X2") + buff[0][9].ToString("X2"));
                            break;
                        case 0xCF:      //207
                            //2 DTC
                            DTCs.Insert(0, buff[0][8].ToString("X2") + buff[0][9].ToString("X2"));
                            DTCs.Insert(0, buff[0][10].ToString("X2") + buff[0][11].ToString("X2"));
                            break;

                        case 0x8F:      //143
                            //2 DTC
                            DTCs.Insert(0, buff[0][8].ToString("X2") + buff[0][9].ToString("X2"));
                            DTCs.Insert(0, buff[0][10].ToString("X2") + buff[0][11].ToString("X2"));
                            break;

                        default:
                            //Unknown answer
                            DTCs.Insert(0, "Unknown answer!");  
                            SaveLog(string.Format("Unknown DTC response -> Return {0:x2}{1:x2}{2:x2}{3:x2}:{4:x2}.{5:x2}.{6:x2}.{7:x2}.{8:x2}.{9:x2}.{10:x2}.{11:x2}",
                            buff[0][0], buff[0][1], buff[0][2], buff[0][3],
                            buff[0][4], buff[0][5], buff[0][6], buff[0][7],
                            buff[0][8], buff[0][9], buff[0][10], buff[0][11]));
                            break;

                    }
                }
                
                //Save additional messages, indicates ECU history fields: E0, E1 or E2 ...
                for (int i = 1; i < buff.Count; i++)
                {
                    // Pairs are read as in CAN_ReadDTC, with all-zero pairs skipped. Here update,
                    // not old, decides whether index 5 completes a kept code.
                    if (update)
                    {
                        DTCs.Insert(0, string.Format("{0:X2}{1:X2}", old, buff[i][5]));
                        if ((buff[i][6] > 0) || (buff[i][7] > 0))
                        {
                            DTCs.Insert(0, string.Format("{0:X2}{1:X2}", buff[i][6], buff[i][7]));    //DTC second part
                        }
                        if ((buff[i][8] > 0) || (buff[i][9] > 0))
                        {
                            DTCs.Insert(0, string.Format("{0:X2}{1:X2}", buff[i][8], buff[i][9]));
                        }
                        if ((buff[i][10] > 0) || (buff[i][11] > 0))
                        {
                            DTCs.Insert(0, string.Format("{0:X2}{1:X2}", buff[i][10], buff[i][11]));
                        }
                        update = false;
                    }
                    else
                    {
                        if ((buff[i][5] > 0) || (buff[i][6] > 0))
                        {
                            DTCs.Insert(0, string.Format("{0:X2}{1:X2}", buff[i][5], buff[i][6]));
                        }
                        if ((buff[i][7] > 0) || (buff[i][8] > 0))
                        {
                            DTCs.Insert(0, string.Format("{0:X2}{1:X2}", buff[i][7], buff[i][8]));    //DTC second part
                        }
                        if ((buff[i][9] > 0) || (buff[i][10] > 0))
                        {
                            DTCs.Insert(0, string.Format("{0:X2}{1:X2}", buff[i][9], buff[i][10]));
                        }

                        //In last byte, if second part is omitted, that indicates E0 or E1 or E2
                        if ((buff[i][4] >= 0x49) && (buff[i][4] <= 0x4f))
                        {
                            // Any index-4 value from 49 to 4F ends the frame with nothing kept, a
                            // wider range than the single 4A in the other two readers. With 4C,
                            // update is cleared; with 21, index 11 is kept and update is set.
                            old = 0;
                            update = false;
                        }
                        else
                        {
                            // The kept byte pairs with index 5 of the next frame even when it is
                            // zero, giving an entry such as 00F0.
                            old = buff[i][11];
                            update = true;
                        }
                    }
                }
            }
            else
            {
                // With the longer wait and the 50-frame read, receiving no frame at all is the
                // only failure after the request is written.
                return false;
            }

            return true;
        }

        ///<summary>
        ///Sends a CAN Clear DTC message to <paramref name="CANchannelID" />.
        /// </summary>
        public bool CAN_ClearDTC(int CANchannelID, byte ECU)
        {
            // The first frame equals the read request. The second differs only at index 6, AF
            // instead of AE.
            PassThruMsg CANMsg = new PassThruMsg
            {
                ProtocolID = ProtocolID.ISO15765,
                TxFlags = TxFlag.CAN_29BIT_ID,
                RxStatus = RxStatus.TX_MSG_TYPE,
                ExtraDataIndex = 0,
                Data = new byte[] { 0x00, 0x0F, 0xFF, 0xFE, 0xCB, ECU, 0xAE, 0x11, 0x00, 0x00, 0x00, 0x00 }
            };

            PassThruMsg CANMsg2 = new PassThruMsg
            {
                ProtocolID = ProtocolID.ISO15765,
                TxFlags = TxFlag.CAN_29BIT_ID,
                Data = new byte[] { 0x00, 0x0F, 0xFF, 0xFE, 0xCB, ECU, 0xAF, 0x11, 0x00, 0x00, 0x00, 0x00 }
            };

            int MsgNumber = 1;

            // Clearing here keeps stale frames out of later reads on these channels.
            CAN_ClearBuffers();

            //Send the physical CAN message
            if (!CAN_WriteMsg(CANchannelID, CANMsg, MsgNumber))
            {
                return false;
            }
            // An 88 ms gap between the two frames. No reply is read afterwards, so true means both
            // frames were written, not that codes were cleared.
            Thread.Sleep(88);

            if (!CAN_WriteMsg(CANchannelID, CANMsg2, MsgNumber))
            {
                return false;
            }

            return true;
        }

        ///<summary>
        ///Clears the DTC's of all known MS-CAN and HS-CAN modules.
        ///</summary>
        public bool Reset_DTCs()
        {
            //Reset MS-CAN Modules/ECU's  
            for (int i = 0; i < P2X_ECU_MS.Count(); i++)            
            {
                // Each module gets this 88 ms pause plus the 88 ms inside CAN_ClearDTC, about 38 ×
                // 176 ms, or 6.7 s, in all. Results are ignored, so a failing module does not stop
                // the rest, and the method returns true.
                Thread.Sleep(88);
                CAN_ClearDTC(CANchannelID2MS, P2X_ECU_MS[i]);
            }

            //Reset HS-CAN Modules/ECU's  
            for (int i = 0; i < P2X_ECU_HS.Count(); i++)
            {
                Thread.Sleep(88);
                CAN_ClearDTC(CANchannelID1HS, P2X_ECU_HS[i]);
            }
            return true;
        }

        /// <summary>
        /// Adds an 88 ms pause before one CAN_ClearDTC on the MS channel and passes its result
        /// through.
        /// </summary>
        public bool CAN_Clear_MS_DTC(byte id)
        {
            Thread.Sleep(88);

            if (CAN_ClearDTC(CANchannelID2MS, id))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Starts the same frame repeating every 5 ms on HS and, 500 ms later, on MS. Both run for
        /// 13 seconds and are then stopped with the IDs the driver returned. Errors are collected
        /// instead of returned at once, so the periodic frames are still stopped after a failed
        /// start.
        /// </summary>
        public bool CAN_StartPGM()
        {
            bool error = false;

            PassThruMsg PGMmsg1 = new PassThruMsg
            {
                ProtocolID = ProtocolID.ISO15765,
                TxFlags = TxFlag.CAN_29BIT_ID,
                ExtraDataIndex = 0,
                Data = new byte[] { 0x00, 0x0F, 0xFF, 0xFE, 0xFF, 0x86, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 },
                RxStatus = RxStatus.TX_MSG_TYPE
            };

            prgInfo.Text = "Start program session...";
            prgInfo.Minimum = 0;
            // The progress range covers the one-second steps of the wait below.
            prgInfo.Maximum = 13;
            prgInfo.Value = 1;
            prgInfo.Active = true;

            Thread.Sleep(100);

            eStatus = J2534Err.STATUS_NOERROR;
            // The driver fills PGMmsgID1 with the ID needed to stop this frame; 5 is the repeat
            // interval in milliseconds.
            eStatus = passThru.StartPeriodicMsg(CANchannelID1HS, ref PGMmsg1, ref PGMmsgID1, 5);
            if (eStatus != J2534Err.STATUS_NOERROR)
            {
                error = true;
            }

            // The 500 ms gap separates the HS start from the MS start.
            Thread.Sleep(500);

            eStatus = J2534Err.STATUS_NOERROR;
            eStatus = passThru.StartPeriodicMsg(CANchannelID2MS, ref PGMmsg1, ref PGMmsgID2, 5);
            if (eStatus != J2534Err.STATUS_NOERROR)
            {
                error = true;
            }

            //Wait 13 seconds
            for (int i = 0; i < 13; i++)
            {
                // The progress value follows the loop index after each second, so it ends at 12 of
                // 13 before Active is cleared.
                Thread.Sleep(1000);
                prgInfo.Value = i;
            }
            prgInfo.Active = false;

            eStatus = J2534Err.STATUS_NOERROR;
            // Both stops are attempted even if a start failed, since error only records the
            // failure.
            eStatus = passThru.StopPeriodicMsg(CANchannelID1HS, PGMmsgID1);
            if (eStatus != J2534Err.STATUS_NOERROR)
            {
                error = true;
            }

            eStatus = J2534Err.STATUS_NOERROR;
            eStatus = passThru.StopPeriodicMsg(CANchannelID2MS, PGMmsgID2);
            if (eStatus != J2534Err.STATUS_NOERROR)
            {
                error = true;
            }

            // Set regardless of errors. The return value tells the caller whether all four driver
            // calls succeeded.
            PGM_Set = true;

            if (error)
            {
                prgInfo.Text = "Session error";
                return false;
            }
            prgInfo.Text = "Session started";
            return true;
        }

        /// <summary>
        /// Ends the programming session by writing the same frame twice on HS and twice on MS, with
        /// 100 ms gaps between writes.
        /// </summary>
        public bool CAN_ResetPGM()
        {
            PassThruMsg CANMsg = new PassThruMsg
            {
                ProtocolID = ProtocolID.ISO15765,
                TxFlags = TxFlag.CAN_29BIT_ID,
                ExtraDataIndex = 0,
                Data = new byte[] { 0x00, 0x0F, 0xFF, 0xFE, 0xFF, 0xC8, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 },
                RxStatus = RxStatus.TX_MSG_TYPE
            };

            int MsgNumber = 1;
            // Cleared before any write, so even a failed reset makes ECU_SendSBL send the loader
            // again.
            SBL_sent = false;

            // CAN_WriteMsg returns false only with an error status, so any failed write logs its
            // bus and returns false at once, leaving PGM_Set true.
            if (!CAN_WriteMsg(CANchannelID1HS, CANMsg, MsgNumber))
            {
                if (eStatus != J2534Err.STATUS_NOERROR)
                {
                    SaveLog(string.Format("CAN_ResetPGM().Reset_HS {0}", eStatus));
                    return false;
                }
            }
            Thread.Sleep(100);

            if (!CAN_WriteMsg(CANchannelID1HS, CANMsg, MsgNumber))
            {
                if (eStatus != J2534Err.STATUS_NOERROR)
                {
                    SaveLog(string.Format("CAN_ResetPGM().Reset_HS {0}", eStatus));
                    return false;
                }
            }            
            Thread.Sleep(100);


            if (!CAN_WriteMsg(CANchannelID2MS, CANMsg, MsgNumber))
            {
                if (eStatus != J2534Err.STATUS_NOERROR)
                {
                    SaveLog(string.Format("CAN_ResetPGM().Reset_MS {0}", eStatus));
                    return false;
                }
            }
            Thread.Sleep(100);

            if (!CAN_WriteMsg(CANchannelID2MS, CANMsg, MsgNumber))
            {
                if (eStatus != J2534Err.STATUS_NOERROR)
                {
                    SaveLog(string.Format("CAN_ResetPGM().Reset_MS {0}", eStatus));
                    return false;
                }
            }

            prgInfo.Text = "Reset sent!";
            PGM_Set = false;
            return true;
        }

        /// <summary>
        /// Writes the module at index 4 and the four address bytes at indexes 6 to 9, then waits up
        /// to 5 s for one reply that echoes the address.
        /// </summary>
        public bool CAN_SendORG(int CANchannelID, byte ECU, byte MH, byte ML, byte LH, byte LL)
        {
            PassThruMsg CANMsg = new PassThruMsg
            {
                ProtocolID = ProtocolID.ISO15765,
                TxFlags = TxFlag.CAN_29BIT_ID,
                ExtraDataIndex = 0,
                Data = new byte[12],
                RxStatus = RxStatus.TX_MSG_TYPE
            };

            int MsgNumber = 1;

            // Clears both queues so the reply read below cannot be an older frame.
            CAN_ClearBuffers();
            Thread.Sleep(1);

            CANMsg.Data = new byte[] { 0x00, 0x0F, 0xFF, 0xFE, ECU, 0x9C, MH, ML, LH, LL, 0x00, 0x00 };
            if (!CAN_WriteMsg(CANchannelID, CANMsg, MsgNumber))
            {
                return false;
            }

            rxMsg1.Clear();
            eStatus = J2534Err.STATUS_NOERROR;
            // MsgNumber is still 1 because CAN_WriteMsg took it by value, so at most one frame is
            // read. Any status other than no error is logged and fails.
            eStatus = passThru.ReadMsgs(CANchannelID, ref rxMsg1, ref MsgNumber, 5000);
            if (eStatus != J2534Err.STATUS_NOERROR)
            {
                SaveLog(string.Format("CAN_SendORG() ReadMsgs {0}", eStatus));
                return false;
            }
            if (rxMsg1.Count > 0)
            {
                // Success needs the reply's indexes 6 to 9 to equal MH, ML, LH and LL. For
                // example, address 00 01 80 00 must come back as those four bytes at those
                // positions.
                if ((rxMsg1[0].Data[6] == MH) && (rxMsg1[0].Data[7] == ML) && (rxMsg1[0].Data[8] == LH) && (rxMsg1[0].Data[9] == LL))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Sends the erase frame, with the module at index 4 and param at index 6, twice 100 ms
        /// apart. It then waits 500 ms and reads for up to 13 s.
        /// </summary>
        public bool CAN_EraseBlock(int CANchannelID, byte ECU, byte param)
        {
            PassThruMsg CANMsg = new PassThruMsg
            {
                ProtocolID = ProtocolID.ISO15765,
                TxFlags = TxFlag.CAN_29BIT_ID,
                ExtraDataIndex = 0,
                Data = new byte[] { 0x00, 0x0F, 0xFF, 0xFE, ECU, 0xF8, param, 0x00, 0x00, 0x00, 0x00, 0x00 },
                RxStatus = RxStatus.TX_MSG_TYPE
            };

            prgInfo.Text = "Erase...";
            int MsgNumber = 1;

            if (!CAN_WriteMsg(CANchannelID, CANMsg, MsgNumber))
            {
                prgInfo.Text = "CAN error!";
                return false;
            }
            Thread.Sleep(100);

            if (!CAN_WriteMsg(CANchannelID, CANMsg, MsgNumber))
            {
                prgInfo.Text = "CAN error!";
                return false;
            }

            // The 500 ms pause comes before a read that may wait 13 s for the module's answer.
            Thread.Sleep(500);

            MsgNumber = 1;

            rxMsg1.Clear();
            eStatus = J2534Err.STATUS_NOERROR;
            // Reads at most one frame. An empty buffer is let through so the count check below
            // reports it as a timeout, while other statuses fail at once.
            eStatus = passThru.ReadMsgs(CANchannelID, ref rxMsg1, ref MsgNumber, 13000);
            if (eStatus == J2534Err.STATUS_BUFFER_EMPTY)
            {
                //An empty buffer is not an error
            }
            else if (eStatus != J2534Err.STATUS_NOERROR)
            {
                prgInfo.Text = "Erase error";
                return false;
            }

            if (rxMsg1.Count > 0)
            {
                // The reply is accepted on index 5 being F9; the module byte is not compared.
                if (rxMsg1[0].Data[5] == 0xF9)
                {
                    prgInfo.Text = "Erase OK";
                    return true;
                }
                else
                {
                    SaveLog(string.Format("CAN_EraseBlock() Error. Expected 0xF9 got 0x{0:x2}", rxMsg1[0].Data[5]));
                    prgInfo.Text = "Erase error";
                    return false;
                }
            }
            else
            {
                SaveLog("CAN_EraseBlock() Timeout");
                // After a timeout, the text set by the next line, "Erase false", is what remains.
                prgInfo.Text = "Erase timeout";
            }
            prgInfo.Text = "Erase false";
            return false;
        }

        /// <summary>
        /// Streams data in frames of up to six bytes, with the module at index 4 and the bytes at
        /// indexes 6 to 11. Index 5 goes from A9 to AE as one to six bytes are filled. The loop
        /// sends full frames while more than six bytes remain after them, and the tail frame sends
        /// whatever is left.
        /// </summary>
        public bool CAN_SendData(int CANchannelID, byte ECU, byte[] data)
        {
            //Transfer data, 6 bytes per message
            PassThruMsg CANMsg = new PassThruMsg
            {
                ProtocolID = ProtocolID.ISO15765,
                TxFlags = TxFlag.CAN_29BIT_ID,
                ExtraDataIndex = 0,
                Data = new byte[12],
                RxStatus = RxStatus.TX_MSG_TYPE
            };

            int MsgNumber = 1;
            // size stays the full length throughout the loop, so for data of at least six bytes
            // every loop frame carries six bytes with AE.
            int size = data.Length;
            int pos = 0;

            // Progress is shown only for data longer than 64 bytes, so short transfers leave
            // prgInfo as it was.
            if (data.Length > 64)
            {
                prgInfo.Minimum = 0;
                prgInfo.Maximum = data.Length + 6;
                prgInfo.Value = pos;
                prgInfo.Active = true;
                prgInfo.Text = "Send data...";
            }

            // This array is reused by every loop frame. Each frame overwrites all six data bytes
            // once size is at least six.
            CANMsg.Data = new byte[] { 0x00, 0x0F, 0xFF, 0xFE, ECU, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};

            do
            {
                // Trace for 14 bytes: frames carry bytes 0-5 and 6-11, pos becomes 12, 12+6 < 14
                // fails, and the tail sends 12-13 with AA. For 12 bytes, the loop stops at pos 6
                // and the tail sends 6-11 with AE. For exactly 6 bytes, nothing is left for the
                // tail. Data shorter than six bytes goes out entirely in the first loop frame.
                if (size > 0)
                {
                    CANMsg.Data[6] = data[pos];
                    CANMsg.Data[5] = 0xA9;
                }
                if (size > 1)
                {
                    CANMsg.Data[7] = data[pos + 1];
                    CANMsg.Data[5] = 0xAA;
                }
                if (size > 2)
                {
                    CANMsg.Data[8] = data[pos + 2];
                    CANMsg.Data[5] = 0xAB;
                }
                if (size > 3)
                {
                    CANMsg.Data[9] = data[pos + 3];
                    CANMsg.Data[5] = 0xAC;
                }
                if (size > 4)
                {
                    CANMsg.Data[10] = data[pos + 4];
                    CANMsg.Data[5] = 0xAD;
                }
                if (size > 5)
                {
                    CANMsg.Data[11] = data[pos + 5];
                    CANMsg.Data[5] = 0xAE;
                }
                if (!CAN_WriteMsg(CANchannelID, CANMsg, MsgNumber))
                {
                    return false;
                }

                pos = pos + 6;

                if (data.Length > 64)
                {
                    prgInfo.Value = pos;
                }

            } while ((pos + 6) < size);

            // Bytes left after the loop; zero or negative means nothing remains.
            size = size - pos;

            //Rest of data
            CANMsg.Data = new byte[] { 0x00, 0x0F, 0xFF, 0xFE, ECU, 0xAE, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

            // The fresh array zeroes the unused trailing bytes of the tail frame. Index 5 then
            // takes the count code for the bytes actually placed.
            if (size > 0)
            {
                CANMsg.Data[6] = data[pos];
                CANMsg.Data[5] = 0xA9;
            }
            if (size > 1)
            {
                CANMsg.Data[7] = data[pos + 1];
                CANMsg.Data[5] = 0xAA;
            }
            if (size > 2)
            {
                CANMsg.Data[8] = data[pos + 2];
                CANMsg.Data[5] = 0xAB;
            }
            if (size > 3)
            {
                CANMsg.Data[9] = data[pos + 3];
                CANMsg.Data[5] = 0xAC;
            }
            if (size > 4)
            {
                CANMsg.Data[10] = data[pos + 4];
                CANMsg.Data[5] = 0xAD;
            }
            if (size > 5)
            {
                CANMsg.Data[11] = data[pos + 5];
                CANMsg.Data[5] = 0xAE;
            }
            // The tail frame is written only when bytes remain.
            if (size > 0 && !CAN_WriteMsg(CANchannelID, CANMsg, MsgNumber))
            {
                prgInfo.Active = false;
                return false;
            }

            if (data.Length > 64)
            {
                prgInfo.Active = false;
                prgInfo.Text = "Sent OK!";
            }
            return true;
        }

        /// <summary>
        /// Sends B4 with the address, then waits up to 10 s for one reply. Success needs the module
        /// at index 4, B1 at index 5 and bChecksum at index 6.
        /// </summary>
        public bool CAN_Checksum(int CANchannelID, byte ECU, byte MH, byte ML, byte LH, byte LL, byte bChecksum)
        {
            prgInfo.Text = "Checksum...";

            PassThruMsg CANMsg = new PassThruMsg
            {
                ProtocolID = ProtocolID.ISO15765,
                TxFlags = TxFlag.CAN_29BIT_ID,
                ExtraDataIndex = 0,
                Data = new byte[] { 0x00, 0x0F, 0xFF, 0xFE, ECU, 0xB4, MH, ML, LH, LL, 0x00, 0x00 },
                RxStatus = RxStatus.TX_MSG_TYPE
            };

            int MsgNumber = 1;

            if (!CAN_WriteMsg(CANchannelID, CANMsg, MsgNumber))
            {
                prgInfo.Text = "Checksum.WriteMsg Error";
                return false;
            }

            MsgNumber = 1;
            rxMsg1.Clear();
            eStatus = J2534Err.STATUS_NOERROR;
            // Reads one frame within 10 s. Any status other than no error is logged and fails.
            eStatus = passThru.ReadMsgs(CANchannelID, ref rxMsg1, ref MsgNumber, 10000);
            if (eStatus != J2534Err.STATUS_NOERROR)
            {
                SaveLog(string.Format("CAN_Checksum().ReadMsgs {0}", eStatus));

                prgInfo.Text = "Checksum.ReadMsgs Error";
                return false;
            }
            if (rxMsg1.Count > 0)
            {
                if ((rxMsg1[0].Data[4] == ECU) && (rxMsg1[0].Data[5] == 0xB1) && (rxMsg1[0].Data[6] == bChecksum))
                {
                    prgInfo.Text = "Checksum OK";
                    return true;
                }
                else
                {
                    // On a mismatch, the whole reply and the expected sum are both logged for
                    // comparison.
                    SaveLog(string.Format("CAN_Checksum() Error: {0:x2}{1:x2}{2:x2}{3:x2}:{4:x2}.{5:x2}.{6:x2}.{7:x2}.{8:x2}.{9:x2}.{10:x2}.{11:x2}",
                    rxMsg1[0].Data[0], rxMsg1[0].Data[1], rxMsg1[0].Data[2], rxMsg1[0].Data[3],
                    rxMsg1[0].Data[4], rxMsg1[0].Data[5], rxMsg1[0].Data[6], rxMsg1[0].Data[7],
                    rxMsg1[0].Data[8], rxMsg1[0].Data[9], rxMsg1[0].Data[10], rxMsg1[0].Data[11]));

                    SaveLog(string.Format("CAN_Checksum() Expected: {0:x2}", bChecksum));
                    prgInfo.Text = "Incorrect checksum!";
                    return false;
                }
            }
            else
            {
                SaveLog("CAN_Checksum() Timeout");
                prgInfo.Text = "Checksum timeout";
                return false;
            }
        }

        /// <summary>
        /// Sends A0 to the module at index 4 and waits up to 1 s for one reply that echoes the
        /// module at index 4 and A0 at index 5.
        /// </summary>
        public bool CAN_SendExec(int CANchannelID, byte ECU)
        {
             PassThruMsg CANMsg = new PassThruMsg
            {
                ProtocolID = ProtocolID.ISO15765,
                TxFlags = TxFlag.CAN_29BIT_ID,
                ExtraDataIndex = 0,
                Data = new byte[] { 0x00, 0x0F, 0xFF, 0xFE, ECU, 0xA0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 },
                RxStatus = RxStatus.TX_MSG_TYPE
            };

            int MsgNumber = 1;


            if (!CAN_WriteMsg(CANchannelID, CANMsg, MsgNumber))
            {
                
                return false;
            }

            // Reset to request one frame, as in the other flashing steps.
            MsgNumber = 1;            
            rxMsg1.Clear();
            eStatus = J2534Err.STATUS_NOERROR;
            eStatus = passThru.ReadMsgs(CANchannelID, ref rxMsg1, ref MsgNumber, 1000);
            if (eStatus != J2534Err.STATUS_NOERROR)
            {
                SaveLog(string.Format("CAN_SendExec().ReadMsgs {0}", eStatus));

                prgInfo.Text = "CAN error!";
                return false;
            }

            if ((rxMsg1[0].Data[4] == ECU) && (rxMsg1[0].Data[5] == 0xA0))
            {
                prgInfo.Text = "Exec OK";
                return true;
            }
            else
            {
                //Invalid response
                SaveLog(string.Format("CAN_SendExec() EXEC Fail: {0:x2}{1:x2}{2:x2}{3:x2}:{4:x2}.{5:x2}.{6:x2}.{7:x2}.{8:x2}.{9:x2}.{10:x2}.{11:x2}",
                rxMsg1[0].Data[0], rxMsg1[0].Data[1], rxMsg1[0].Data[2], rxMsg1[0].Data[3],
                rxMsg1[0].Data[4], rxMsg1[0].Data[5], rxMsg1[0].Data[6], rxMsg1[0].Data[7],
                rxMsg1[0].Data[8], rxMsg1[0].Data[9], rxMsg1[0].Data[10], rxMsg1[0].Data[11]));

                prgInfo.Text = "CAN error!";
                return false;
            }
        }
        #endregion
    }
}
