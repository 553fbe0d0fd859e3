/*
 * Reads and programs flash on several vehicle control modules over J2534 CAN channels, and reads
 * their identification numbers. Most operations follow one path: send a loader with ECU_SendSBL,
 * set an address with CAN_SendORG, erase with CAN_EraseBlock, then stream data with CAN_SendBlock
 * or CAN_SendData, or read rows back through CAN_ReadMsgs. Addresses live in FlashAddress values
 * that are advanced through value and read back through their four byte fields when messages are
 * built. The methods share the class's channel IDs, the PGM_Set and SBL_sent flags and the prgInfo
 * progress object, and mostly report failure by returning false after a SaveLog entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using J2534Driver;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace VolCAN
{
    public partial class VolCANClass
    {
        /// <summary>
        /// Erases seven sectors in a fixed order, with address bytes MH:ML:LH:LL of 00:00:00:00,
        /// 00:00:40:00, 00:00:60:00, 00:00:80:00, 00:01:00:00, 00:02:00:00 and 00:03:00:00. The
        /// nested ifs stop at the first sector that fails and return false. A failing sector is
        /// logged by P2_CCM_Erase_29F200BB, while only an initial loader failure is logged here.
        /// Each sector call sends the SBL again, so a full erase sends it eight times.
        /// </summary>
        public bool P2_CCM_Erase(ref byte[] binSBL)
        {   
            if (ECU_SendSBL(CANchannelID2MS, 0x29, 0x0, 0x04, 0x20, 0x00, binSBL))
            {
                System.Threading.Thread.Sleep(500);
                if (P2_CCM_Erase_29F200BB(0x00, 0x00, 0x00, 00, ref binSBL))
                    if (P2_CCM_Erase_29F200BB(0x00, 0x00, 0x40, 00, ref binSBL))
                        if (P2_CCM_Erase_29F200BB(0x00, 0x00, 0x60, 00, ref binSBL))
                            if (P2_CCM_Erase_29F200BB(0x00, 0x00, 0x80, 00, ref binSBL))
                                if (P2_CCM_Erase_29F200BB(0x00, 0x01, 0x00, 00, ref binSBL))
                                    if (P2_CCM_Erase_29F200BB(0x00, 0x02, 0x00, 00, ref binSBL))
                                        if (P2_CCM_Erase_29F200BB(0x00, 0x03, 0x00, 00, ref binSBL))
                                            return true;
            }
            else
                SaveLog("P2_CCM_Erase() SBL ERROR");
            return false;
        }

        /// <summary>
        /// Erases one sector by sending the SBL first and then calling P2_AUM_EraseBlock. That call
        /// gets the address as a single int through adress.value and splits it back into bytes for
        /// CAN_SendORG. A failure in either step falls through to the log line, which prints the
        /// four bytes in MH:ML:LH:LL order, for example 00:02:00:00 for the sixth sector.
        /// </summary>
        public bool P2_CCM_Erase_29F200BB(byte MH, byte ML, byte LH, byte LL, ref byte[] binSBL)
        {
            FlashAddress adress = new FlashAddress { MH = MH, ML = ML, LH = LH, LL = LL };
            if (ECU_SendSBL(CANchannelID2MS, 0x29, 0x0, 0x04, 0x20, 0x00, binSBL))
                if (P2_AUM_EraseBlock(0x29, adress.value, 0x00))
                    return true;
            SaveLog(String.Format("P2_CCM_Erase_29F200BB() Erase fail @ADR {0:x2}:{1:x2}:{2:x2}:{3:x2}", MH, ML, LH, LL));
            return false;
        }

        /// <summary>
        /// Only the type string "29F200BB" is handled; any other value logs and returns false
        /// without sending anything. The steps run in a fixed order: loader, full erase, then a
        /// 0x40000-byte write starting at address 0. A failed erase returns before any data is
        /// written.
        /// </summary>
        public bool P2_CCM_WriteFlash(ref byte[] binSBL, ref byte[] binFLASH, string sCCMType)
        {
            if (sCCMType == "29F200BB")
            {
                // A failed loader send is only logged here. P2_CCM_Erase sends the SBL again, and
                // its result decides whether the flow goes on.
                if (!ECU_SendSBL(CANchannelID2MS, 0x29, 0x0, 0x04, 0x20, 0x00, binSBL))
                    SaveLog("P2_CCM_WriteFlash() SBL Fail continue anyway...");
                if (!P2_CCM_Erase(ref binSBL))
                {
                    SaveLog("P2_CCM_WriteFlash() ERASE FAIL");
                    return false;
                }
                // binFLASH must hold at least 0x40000 bytes. A shorter image makes
                // P2_CCM_WriteArea log and return false before anything is sent. With blocksize
                // 128 the image goes out as 0x40000 / 128 = 2048 blocks.
                if (!P2_CCM_WriteArea(CANchannelID2MS, 0x0, 0, 0, 0, 0x40000, 128, ref binFLASH))
                {
                    SaveLog("P2_CCM_WriteFlash() Programming EEPROM Error!");
                    return false;
                }
                else
                    return true;
            }
            else
            {
                SaveLog(String.Format("P2_CCM_WriteFlash() Unkown CCM type {0}", sCCMType));
            }

            return false;
        }        

        ///<summary>
        ///Writes <paramref name="len" /> bytes of <paramref name="data" /> to the CCM from MH ML LH LL, in blocks of <paramref name="blocksize" />
        ///</summary>
        public bool P2_CCM_WriteArea(int CANchannelID, byte MH, byte ML, byte LH, byte LL, int len, int blocksize, ref byte[] data)
        {
            // The address starts from the four given bytes and is advanced through value after
            // each block. The next CAN_SendBlock is then built from the byte fields of the
            // following address.
            FlashAddress adress = new FlashAddress { MH = MH, ML = ML, LH = LH, LL = LL };
            if (len > data.Length)
            {
                SaveLog(String.Format("len > data.Length len={0:x2} data={1:x2}", len, data.Length));
                return false;
            }
            // Blocks are taken in order from data[0], and the last one is shortened by Math.Min.
            // Example: len 300 and blocksize 128 give blocks of 128, 128 and 44 bytes at offsets
            // 0, 128 and 256. Each block carries its own checksum, computed by CAN_CalcChecksum
            // over just that block. The first failed block stops the write and logs the address it
            // was sent to.
            for (int i = 0; i < len; i += blocksize)
            {
                byte[] block = new byte[Math.Min(blocksize, len - i)];
                Buffer.BlockCopy(data, i, block, 0, block.Length);
                if (!CAN_SendBlock(CANchannelID, 0x29, adress.MH, adress.ML, adress.LH, adress.LL, block, CAN_CalcChecksum(ref block, 0, block.Length)))
                {
                    SaveLog(String.Format("P2_CCM_WriteArea() Fail @ADR {0:x2}:{1:x2}:{2:x2}:{3:x2}", adress.MH, adress.ML, adress.LH, adress.LL));
                    return false;
                }
                adress.value += block.Length;
            }
            return true;
        }

        /// <summary>
        /// Starts the programming session if PGM_Set is false, then queries ECU 0x60 with one
        /// 29-bit message and reads one reply. Reply bytes 7 to 11 are compared with dataAZ60PBL. A
        /// match and a mismatch both set the result to "AZ60" and return true; the mismatch also
        /// logs reply bytes 6 to 11. False comes from a failed send, a timeout, or a successful
        /// read that returned an empty list.
        /// </summary>
        public bool P2_AUM_PGM_GetPBL(ref string sECUTypeResult)
        {
            if (!PGM_Set)
                CAN_StartPGM();
            byte[] dataSend = { 0x00, 0x0F, 0xFF, 0xFE, 0x60, 0xC0, 0x00, 00, 00, 00, 00, 00 };
            // Only indexes 7 to 11 of this pattern are compared against the reply; its leading
            // bytes are never checked.
            byte[] dataAZ60PBL = { 0x00, 0x00, 0x00, 0x05, 0x60, 0xc6, 0x00, 0x08, 0x62, 0x21, 0x61, 0x41 };


            List<byte[]> dataBinary = new List<byte[]>();

            CAN_ClearBuffers();
            if (!CAN_WriteMsg_29bit(CANchannelID2MS, dataSend))
                return false;

            if (CAN_ReadMsgs(CANchannelID2MS, dataBinary, 1))
            {
                if (dataBinary.Count > 0)
                {
                    if (dataBinary[0][7] == dataAZ60PBL[7] && dataBinary[0][8] == dataAZ60PBL[8] && dataBinary[0][9] == dataAZ60PBL[9] && dataBinary[0][10] == dataAZ60PBL[10] && dataBinary[0][11] == dataAZ60PBL[11])
                    {
                        sECUTypeResult = "AZ60";
                        return true;
                    }
                    else
                    {
                        sECUTypeResult = "AZ60";
                        SaveLog("AUM_PGM_GetPBL() Unknown PBL response");
                        SaveLog(String.Format("New AUM PBL {0:x2}{1:x2}{2:x2}{3:x2}{4:x2}{5:x2}", dataBinary[0][6], dataBinary[0][7], dataBinary[0][8], dataBinary[0][9], dataBinary[0][10], dataBinary[0][11]));
                        return true;
                    }

                }
            }
            else
            {
                SaveLog("AUM_PGM_GetPBL() Timeout");
                return false;
            }
            return false;
        }

        /// <summary>
        /// Sends the 0x60 0x90 query on CANchannelID2MS and builds the serial from reply bytes 6 to
        /// 11 as twelve lowercase hex digits. For example, bytes 01 02 0A 0B 0C 0D give
        /// "01020a0b0c0d". This method makes no CAN_StartPGM call of its own. A failed send, a
        /// timeout or an empty reply list return false and leave CCMSerial unchanged.
        /// </summary>
        public bool P2_AUM_PGM_GetSerial(ref string CCMSerial)
        {
            byte[] dataSend = { 0x00, 0x0F, 0xFF, 0xFE, 0x60, 0x90, 00, 00, 00, 00, 00, 00 };
            
            List<byte[]> dataBinary = new List<byte[]>();

            CAN_ClearBuffers();
            if (!CAN_WriteMsg_29bit(CANchannelID2MS, dataSend))
                return false;
            dataBinary.Clear();
            if (CAN_ReadMsgs(CANchannelID2MS, dataBinary, 1))
            {
                if (dataBinary.Count > 0)
                {
                    CCMSerial = String.Format("{0:x2}{1:x2}{2:x2}{3:x2}{4:x2}{5:x2}", dataBinary[0][6], dataBinary[0][7], dataBinary[0][8], dataBinary[0][9], dataBinary[0][10], dataBinary[0][11]);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Erasing is a two-step exchange: CAN_SendORG sets the address on the ECU, then
        /// CAN_EraseBlock erases with Param. ADR is split into the four bytes through
        /// FlashAddress.value. If the address step fails, no erase command is sent and false is
        /// returned.
        /// </summary>
        public bool P2_AUM_EraseBlock(byte ECU, int ADR, byte Param)
        {
            FlashAddress adress = new FlashAddress { MH = 0, ML = 0, LH = 0, LL = 0 };
            adress.value = ADR;
            if (CAN_SendORG(CANchannelID2MS, ECU, adress.MH, adress.ML, adress.LH, adress.LL))
                if (CAN_EraseBlock(CANchannelID2MS, ECU, Param))
                    return true;
            return false;
        }

        /// <summary>
        /// Reads the image file whole and reads the AZ60's current flash through the SBL. It then
        /// rewrites only the regions whose bytes differ: 0x1000 to 0xBFFF and 0xC000 to 0xCFFF. If
        /// neither region differs, nothing is erased or written and true is returned. The file must
        /// hold at least 0xD000 bytes, because both compare loops index binFLASH up to 0xCFFF. Any
        /// ECU type other than "AZ60" logs and returns false.
        /// </summary>
        public bool P2_AUM_WriteFlash(string sFLASHfilename, ref byte[] binSBL, string sECUType, bool SKIPSBL)
        {
            BinaryReader binReaderFLASH = new BinaryReader(File.OpenRead(sFLASHfilename));
            byte[] binFLASH = new byte[binReaderFLASH.BaseStream.Length];
            binReaderFLASH.Read(binFLASH, 0, binFLASH.Length);
            binReaderFLASH.Close();

            byte[] binAUM = new byte[65536];    //Read in chunks of 128 rows x 64

            bool fEXECwrite = false;
            bool fSIGCFGwrite = false;

            // SKIPSBL only sets the shared SBL_sent flag. ECU_SendSBL is still called below either
            // way.
            if (SKIPSBL)
                SBL_sent = true;

            if (sECUType == "AZ60")
            {
                if (ECU_SendSBL(CANchannelID2MS, 0x60, 0x0, 0x00, 0x01, 0x00, binSBL))
                {
                    System.Threading.Thread.Sleep(500);
                    // 127 rows of 0x200 bytes fill binAUM[0..0xFDFF], which covers both compare
                    // ranges. The last 0x200 bytes of the 64 KiB buffer keep their initial zeros.
                    if(P2_AUM_ReadArea(CANchannelID2MS, 0x60, 0x0, 0x00, 0x0, 0x0, 127, ref binAUM))
                    {
                        // A single differing byte is enough to mark the region for rewriting. The
                        // scan continues to the end of the range, but the flag can only go from
                        // false to true.
                        for (int i = 0x1000; i < 0xC000; i++)
                        {
                            if (binAUM[i] != binFLASH[i])
                            {
                                fEXECwrite = true;
                            }
                        }
                        for (int i = 0xC000; i < 0xD000; i++)
                        {
                            if (binAUM[i] != binFLASH[i])
                            {
                                fSIGCFGwrite = true;
                            }
                        }
                    }
                    else
                    {
                        SaveLog("P2_AUM_WriteFlash() Read/Compare fail!");
                        return false;
                    }

                    // Each erase is an address-then-erase pair: 0x1000 with parameter 0, then
                    // 0x8000 with parameter 1. After a 500 ms wait, 0xB000 bytes are written from
                    // file offset 0x1000 to flash address 0x1000, ending at 0xBFFF.
                    if (fEXECwrite)  //Write EXEC
                    {
                        if (!P2_AUM_EraseBlock(0x60, 0x1000, 0))
                            return false;
                        if (!P2_AUM_EraseBlock(0x60, 0x8000, 1))
                            return false;
                        System.Threading.Thread.Sleep(500);
                        if (!P2_AUM_WriteArea(CANchannelID2MS, 0x60, 0x1000, 0x1000, 0xB000, ref binFLASH))
                        {
                            SaveLog("P2_AUM_WriteFlash() AZ60 Write EXEC Fail from " + sFLASHfilename);
                            return false;
                        }
                    }

                    // The SIGCFG area is erased with eight calls at 0x200 steps from 0xC000 to
                    // 0xCE00, each with parameter 2. That covers 8 × 0x200 = 0x1000 bytes,
                    // matching the 0x1000-byte write from offset 0xC000 that follows. A failed
                    // erase returns false without a log line of its own.
                    if (fSIGCFGwrite)  //Write SIGCFG
                    {
                        if (!P2_AUM_EraseBlock(0x60, 0xC000, 2))
                            return false;
                        if (!P2_AUM_EraseBlock(0x60, 0xC200, 2))
                            return false;
                        if (!P2_AUM_EraseBlock(0x60, 0xC400, 2))
                            return false;
                        if (!P2_AUM_EraseBlock(0x60, 0xC600, 2))
                            return false;
                        if (!P2_AUM_EraseBlock(0x60, 0xC800, 2))
                            return false;
                        if (!P2_AUM_EraseBlock(0x60, 0xCA00, 2))
                            return false;
                        if (!P2_AUM_EraseBlock(0x60, 0xCC00, 2))
                            return false;
                        if (!P2_AUM_EraseBlock(0x60, 0xCE00, 2))
                            return false;

                        System.Threading.Thread.Sleep(500);
                        if (!P2_AUM_WriteArea(CANchannelID2MS, 0x60, 0xC000, 0xC000, 0x1000, ref binFLASH))
                        {
                            SaveLog("P2_AUM_WriteFlash() Write SIGCFG Fail from " + sFLASHfilename);
                            return false;
                        }
                    }

                }
                else
                {
                    SaveLog("P2_AUM_WriteFlash() AZ60 SBL Error");
                    return false;
                }
            }
            else
            {
                SaveLog("P2_AUM_WriteFlash() Incorrect ECU");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Dumps the AZ60 flash to a file: load the SBL, wait 500 ms, read 127 rows of 0x200 bytes,
        /// then write the full 65536-byte buffer. Only 127 × 0x200 = 0xFE00 bytes are read, so the
        /// file's last 0x200 bytes are the zeros the buffer was created with. The file is created
        /// only after a successful read.
        /// </summary>
        public bool P2_AUM_ReadFlash(string sFLASHfilename, ref byte[] binSBL, string sECUType)
        {
            byte[] binAUM = new byte[65536];    //Read in chunks 
            if (sECUType == "AZ60")
            {
                if (ECU_SendSBL(CANchannelID2MS, 0x60, 0x0, 0x00, 0x01, 0x00, binSBL))
                {
                    System.Threading.Thread.Sleep(500);
                    if (P2_AUM_ReadArea(CANchannelID2MS, 0x60, 0x0, 0x00, 0x0, 0x0, 127, ref binAUM))
                    {
                        BinaryWriter binWriterBIN = new BinaryWriter(File.Create(sFLASHfilename));
                        binWriterBIN.Write(binAUM, 0, binAUM.Length);
                        binWriterBIN.Close();
                        System.Threading.Thread.Sleep(500);
                    }
                    else
                    {
                        SaveLog("P2_AUM_ReadFlash() AZ60 Read FLASH FAIL");
                        return false;
                    }
                }
                else
                {
                    // Both failure logs append the text ParseLastError gives for iLastError.
                    SaveLog("P2_AUM_ReadFlash() SBL AZ60 Fail:" + ParseLastError(iLastError));
                    return false;
                }
            }
            else
            {
                SaveLog("P2_AUM_ReadFlash() SBL Fail:" + ParseLastError(iLastError));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks one programmed 8-byte packet against a 12-byte read-back message by comparing
        /// datain[0..7] with dataut[4..11]. The first four bytes of the reply are not compared. The
        /// first mismatch is logged with both byte values and ends the check. datain must hold at
        /// least 8 bytes and dataut at least 12.
        /// </summary>
        public bool P2_AUM_Verify(ref byte[] datain, ref byte[] dataut)
        {
            int j = 0;
            for (int i = 4; i < 12; i++)
            {
                if (datain[j] != dataut[i])
                {
                    SaveLog(String.Format("Verify error datain=" + "{0:x2}" + " dataout=" + "{1:x2}", datain[j], dataut[i]));
                    return false;
                }
                j++;
            }
            return true;
        }

        /// <summary>
        /// Writes data[index .. index+len) to ECU CANID starting at flash address ADR, 8 bytes at a
        /// time, and reads each packet back before moving on. A len of 0 means the whole array. A
        /// packet is retried while its verify fails, up to four failed verifies. The method stops
        /// at the first packet that times out, does not get exactly one reply, or runs out of
        /// retries.
        /// </summary>
        public bool P2_AUM_WriteArea(int CANchannelID, byte CANID, int ADR, int index, int len, ref byte[] data)
        {
            var adress = new FlashAddress { MH = 0, ML = 0, LH = 0, LL = 0 };
            adress.value = ADR;
            if (len > data.Length)
            {
                SaveLog(String.Format("len > data.Length len=" + "{0:x2}" + " data=" + "{1:x2}", len,data.Length));

                return false;
            }
            if (index > data.Length)
            {
                SaveLog(String.Format("index > data.Length index=" + "{0:x2}" + " data=" + "{1:x2}", index, data.Length));
                return false;
            }
            if (len == 0)
            {
                len = data.Length;
            }
            var dataBinary = new List<byte[]>();
            var dataVerify = new List<byte[]>();
            bool fVERIFOK = false;
            int VERIFcount = 0;
            int VERIFtotcount = 0;


            //Split up data into 8 byte chunks
            for (int i = index; i < index + len; i += 8)
            {
                // Skip/Take does not throw past the end of the array, so the last chunk is shorter
                // when len is not a multiple of 8. Example: index 0x1000 and len 0xB000 give
                // 0xB000 / 8 = 5632 packets, while index 0 and len 20 give packets of 8, 8 and 4
                // bytes.
                dataBinary.Add(data.Skip(i).Take(8).ToArray());
            }

            prgInfo.Minimum = 0;
            // The progress range is the packet count + 1. It is stepped once per packet, including
            // all-zero packets that are skipped.
            prgInfo.Maximum = dataBinary.Count() + 1;
            prgInfo.Value = 0;

            foreach (byte[] dataPacket in dataBinary)
            {
                fVERIFOK = false;
                VERIFcount = 0;
                // The packet is copied into a fixed 8-byte array, so a shorter last chunk is
                // padded with zeros both when sent and when compared with the read-back.
                byte[] dataPacketVerify = new byte[8];
                dataPacket.CopyTo(dataPacketVerify, 0);

                prgInfo.Minimum = 0;
                prgInfo.Maximum = dataBinary.Count() + 1;
                prgInfo.Active = true;
                prgInfo.Value++;

                // Packets made only of zero bytes are neither sent nor verified. The address just
                // moves on by 8, so the flash at those addresses keeps its current contents.
                if (dataPacket.Any(b => b != 0x00))
                {
                    do
                    {
                        CAN_ClearBuffers();
                        dataVerify.Clear();

                        // Each attempt sends the address followed by the data four times over,
                        // then the address once more before the read-back. Any failed address send
                        // aborts the whole write.
                        if (!CAN_SendORG(CANchannelID, 0x60, adress.MH, adress.ML, adress.LH, adress.LL))
                        {
                            prgInfo.Active = false;
                            return false;
                        }
                        CAN_SendData(CANchannelID, CANID, dataPacketVerify);

                        if (!CAN_SendORG(CANchannelID, 0x60, adress.MH, adress.ML, adress.LH, adress.LL))
                        {
                            prgInfo.Active = false;
                            return false;
                        }
                        CAN_SendData(CANchannelID, CANID, dataPacketVerify);

                        if (!CAN_SendORG(CANchannelID, 0x60, adress.MH, adress.ML, adress.LH, adress.LL))
                        {
                            prgInfo.Active = false;
                            return false;
                        }
                        CAN_SendData(CANchannelID, CANID, dataPacketVerify);

                        if (!CAN_SendORG(CANchannelID, 0x60, adress.MH, adress.ML, adress.LH, adress.LL))
                        {
                            prgInfo.Active = false;
                            return false;
                        }
                        CAN_SendData(CANchannelID, CANID, dataPacketVerify);

                        if (!CAN_SendORG(CANchannelID, 0x60, adress.MH, adress.ML, adress.LH, adress.LL))
                        {
                            prgInfo.Active = false;
                            return false;
                        }

                        CAN_ClearBuffers();
                        dataVerify.Clear();

                        //Read back
                        byte[] dataSendV = new byte[] { 0x00, 0x0F, 0xFF, 0xFE, CANID, 0x10, 0x01, 00, 00, 00, 00, 00 };
                        // The read-back request carries CANID. It must produce exactly one
                        // message, whose bytes 4 to 11 are compared with the packet.
                        CAN_WriteMsg_29bit(CANchannelID, dataSendV);

                        if (CAN_ReadMsgs(CANchannelID, dataVerify, 1))
                        {
                            if (dataVerify.Count == 1)
                            {
                                byte[] dataVerifyPacket = new byte[12];
                                dataVerify[0].CopyTo(dataVerifyPacket, 0);

                                if (P2_AUM_Verify(ref dataPacketVerify, ref dataVerifyPacket))
                                {
                                    // The address only advances after a successful verify, so a
                                    // retry rewrites the same 8 bytes at the same address.
                                    adress.value += 8;
                                    fVERIFOK = true;
                                }
                                else  //Verify error retry...
                                {
                                    fVERIFOK = false;
                                    VERIFcount++;
                                    VERIFtotcount++;
                                    // VERIFcount restarts at zero for each packet, and the fourth
                                    // failed verify of one packet ends the write. VERIFtotcount
                                    // keeps counting across packets and is logged once at the end.
                                    if (VERIFcount > 3)
                                    {
                                        SaveLog(String.Format("Maxium verify errors @ADR "+ "{0:x2}" + ":" + "{1:x2}" + ":" + "{2:x2}" + ":" + "{3:x2}", adress.MH, adress.ML, adress.LH, adress.LL));
                                        prgInfo.Active = false;
                                        return false;
                                    }
                                    else
                                    {
                                        SaveLog(String.Format("Verify error @ADR " + "{0:x2}" + ":" + "{1:x2}" + ":" + "{2:x2}" + ":" + "{3:x2}" + " Retry=" + "{4}", adress.MH, adress.ML, adress.LH, adress.LL,VERIFcount));
                                        // The 100 ms pause comes before the do loop resends the
                                        // same packet.
                                        Thread.Sleep(100);
                                    }
                                }
                            }
                            else
                            {
                                SaveLog(String.Format("No ReturnData @ADR " + "{0:x2}" + ":" + "{1:x2}" + ":" + "{2:x2}" + ":" + "{3:x2}", adress.MH, adress.ML, adress.LH, adress.LL));
                                prgInfo.Active = false;
                                return false;
                            }
                        }
                        else
                        {
                            SaveLog(String.Format("Timeout @ADR " + "{0:x2}" + ":" + "{1:x2}" + ":" + "{2:x2}" + ":" + "{3:x2}", adress.MH, adress.ML, adress.LH, adress.LL));
                            prgInfo.Active = false;
                            return false;
                        }

                    } while (!fVERIFOK);
                }
                else //Skip empty packets
                {
                    adress.value += 8;
                    fVERIFOK = true;
                }
            }

            // After the loop, fVERIFOK reflects only the last packet, because every earlier
            // failure has already returned. It stays false only when there were no packets at all,
            // for example when data is empty.
            if (!fVERIFOK)
            {
                SaveLog(String.Format("Verify Error @ADR " + "{0:x2}" + ":" + "{1:x2}" + ":" + "{2:x2}" + ":" + "{3:x2}", adress.MH, adress.ML, adress.LH, adress.LL));

                return false;
            }

            if (VERIFtotcount > 0)
            {
                SaveLog(String.Format("Total Retry count=" + "{0}", VERIFtotcount));
            }

            prgInfo.Active = false;
            return true;
        }

        /// <summary>
        /// Reads ROWS rows of 0x200 bytes into data from offset 0. One 0x9C request carries the
        /// start address. Each row is then fetched with a 0x10 0x00 request that must yield at
        /// least 64 messages; bytes 4 to 11 of each are appended, so 64 × 8 = 0x200 bytes per row.
        /// Example: ROWS 127 fills data[0..0xFDFF]. data must hold ROWS × 0x200 bytes. A short
        /// reply or a timeout logs the row and returns false, leaving the rows already read in
        /// data.
        /// </summary>
        public bool P2_AUM_ReadArea(int CANchannelID, byte CANID, byte MH, byte ML, byte LH, byte LL, int ROWS, ref byte[] data)
        {
            FlashAddress adress;
            adress.value = 0;
            adress.MH = MH;
            adress.ML = ML;
            adress.LH = LH;
            adress.LL = LL;

            long DATApos = 0;
            int MsgNumber = 1;
            long ROWcounter = 0;

            //request

            var dataBinary = new List<byte[]>();

            prgInfo.Minimum = 0;
            prgInfo.Maximum = ROWS;
            prgInfo.Value = 0;
            prgInfo.Active = true;

            int i=0;
            int k=0;
            // _PtMsg is reused: only its Data is replaced for each row request below, while the
            // protocol, flags and RxStatus stay as set here.
            PassThruMsg _PtMsg = new PassThruMsg(ProtocolID.CAN, TxFlag.CAN_29BIT_ID, new byte[] { 0x00, 0x0F, 0xFF, 0xFE, CANID, 0x9C, adress.MH, adress.ML, adress.LH, adress.LL, 0x00, 00 }) { RxStatus = RxStatus.TX_MSG_TYPE, ExtraDataIndex = 0 };
            CAN_ClearBuffers();
            dataBinary.Clear();
            Thread.Sleep(5);
            if (!CAN_WriteMsg(CANchannelID, _PtMsg, MsgNumber))
            {
                prgInfo.Active = false;
                return false;
            }
            Thread.Sleep(5);
            
            do
            {

                _PtMsg.Data= new byte[] { 0x00, 0x0F, 0xFF, 0xFE, CANID, 0x10, 0x00, 00, 00, 00, 00, 00 };
                CAN_ClearBuffers();
                dataBinary.Clear();
                Thread.Sleep(1);
                if (!CAN_WriteMsg(CANchannelID, _PtMsg, MsgNumber))
                {
                    prgInfo.Active = false;
                    return false;
                }

                if (CAN_ReadMsgs(CANchannelID, dataBinary, 64))
                {
                    // Messages beyond the first 64 are ignored, and fewer than 64 fail the read.
                    if (dataBinary.Count >= 64)
                    {
                        for (i = 0; i < 64; i++)
                        {
                            for (k = 4; k < 12; k++)
                            {
                                data[DATApos] = dataBinary[i][k];
                                DATApos++;
                            }
                        }
                    }
                    else
                    {
                        SaveLog(String.Format("Missing data "+ "{0:x2}" + ":" + "{1:x2}" + ":" + "{2:x2}" + ":" + "{3:x2}" + " ROWcounter " + "{4:x2}" + " DATApos " + "{5:x2}" + " ReturnData " + "{6:x2}", adress.MH, adress.ML, adress.LH, adress.LL, ROWcounter, DATApos, dataBinary.Count));
                        prgInfo.Active = false;
                        return false;
                    }
                }
                else
                {
                    SaveLog(String.Format("Error Failed at " + "{0:x2}" + ":" + "{1:x2}" + ":" + "{2:x2}" + ":" + "{3:x2}" + " ROWcounter " + "{4:x2}" + " DATApos " + "{5:x2}" + " ReturnData " + "{6:x2}", adress.MH, adress.ML, adress.LH, adress.LL, ROWcounter, DATApos, dataBinary.Count));
                    SaveLog(String.Format("Error ReadArea   " + "{0:x2}" + "{1:x2}" + "{2:x2}" + "{3:x2}" + ":" + "{4:x2}" + "." + "{5:x2}" + "." + "{6:x2}" + "." + "{7:x2}" + "." + "{8:x2}" + "." + "{9:x2}" + "." + "{10:x2}" + "." + "{11:x2}", _PtMsg.Data[0], _PtMsg.Data[1], _PtMsg.Data[2], _PtMsg.Data[3], _PtMsg.Data[4], _PtMsg.Data[5], _PtMsg.Data[6], _PtMsg.Data[7], _PtMsg.Data[8], _PtMsg.Data[9], _PtMsg.Data[10], _PtMsg.Data[11]));
                    if (dataBinary.Count > 0)
                        SaveLog(String.Format("Error ReturnData " + "{0:x2}" + "{1:x2}" + "{2:x2}" + "{3:x2}" + ":" + "{4:x2}" + "." + "{5:x2}" + "." + "{6:x2}" + "." + "{7:x2}" + "." + "{8:x2}" + "." + "{9:x2}" + "." + "{10:x2}" + "." + "{11:x2}", dataBinary[0][0], dataBinary[0][1], dataBinary[0][2], dataBinary[0][3], dataBinary[0][4], dataBinary[0][5], dataBinary[0][6], dataBinary[0][7], dataBinary[0][8], dataBinary[0][9], dataBinary[0][10], dataBinary[0][11]));
 
                    prgInfo.Active = false;
                    return false;
                }
                // Progress is set to the row index before the increment, so it reaches at most
                // ROWS - 1. adress advances one row of 0x200 so the logged address follows the row
                // being read.
                prgInfo.Value = (int)ROWcounter;
                adress.value += 0x200;
                ROWcounter++;
            }
            while (ROWcounter < ROWS);

            prgInfo.Active = false;
            return true;
        }

        /// <summary>
        /// Reads ECU 0x7A on CANchannelID1HS six bytes per request, from lStart towards lEnd, and
        /// saves the result when a file name is given. A reply counts only if its byte 4 is 0x7A;
        /// its bytes 6 to 11 are stored at j - lStart. A missing reply or one from another sender
        /// logs the address and returns without saving.
        /// </summary>
        public void ECM_ReadFlash(string strFileName, int lStart, int lEnd)
        {
            PassThruMsg _PtMsg = new PassThruMsg(ProtocolID.CAN, TxFlag.CAN_29BIT_ID, new byte[] { 0x00, 0x0F, 0xFF, 0xFE, 0x7A, 0xBC, 00, 00, 00, 00, 00, 00 }) { RxStatus = RxStatus.TX_MSG_TYPE, ExtraDataIndex = 0 };
            int MsgNumber = 1;

            List<byte[]> dataBinary = new List<byte[]>();

            int j = lStart;
            int iTransferSize = lEnd - lStart;
            prgInfo.Minimum = lStart;
            prgInfo.Maximum = lEnd + 6;
            prgInfo.Value = lStart;
            prgInfo.Active = true;
            prgInfo.Text = "Read ECM";

            // The six extra bytes hold the last reply, which can run past lEnd. Example: lStart 0
            // and lEnd 16 read at 0, 6 and 12, and the last reply fills indexes 12 to 17, beyond
            // iTransferSize 16 but inside the 22-byte buffer.
            byte[] binData = new byte[iTransferSize + 6];
            FlashAddress ECMAdress;
            ECMAdress.LL = 0x00;
            ECMAdress.LH = 0x00;
            ECMAdress.ML = 0x00;
            ECMAdress.MH = 0x00;

            do
            {
                CAN_ClearBuffers();

                // Only the ML, LH and LL fields are copied into Data[7], Data[8] and Data[9]. MH
                // and Data[6] are not set from the address.
                ECMAdress.value = j;
                _PtMsg.Data[9] = ECMAdress.LL;
                _PtMsg.Data[8] = ECMAdress.LH;
                _PtMsg.Data[7] = ECMAdress.ML;

                if (CAN_WriteMsg(CANchannelID1HS, _PtMsg, MsgNumber))
                {
                    dataBinary.Clear();
                    if (CAN_ReadMsgs(CANchannelID1HS, dataBinary, 1))
                    {
                        if (dataBinary.Count > 0 && dataBinary[0][4] == 0x7A)
                        {
                            byte[] dataBin = dataBinary[0];
                            binData[j - lStart] = dataBin[6];
                            binData[j + 1 - lStart] = dataBin[7];
                            binData[j + 2 - lStart] = dataBin[8];
                            binData[j + 3 - lStart] = dataBin[9];
                            binData[j + 4 - lStart] = dataBin[10];
                            binData[j + 5 - lStart] = dataBin[11];
                            j += 6;
                            prgInfo.Value = j;
                            // In a do-while, continue jumps to the while test, so the loop ends
                            // once j reaches or passes lEnd. Leaving the if blocks any other way
                            // reaches the failure path.
                            continue;
                        }
                    }
                }
                SaveLog(String.Format("ECM_ReadFlash() no reply at {0:x6}", j));
                prgInfo.Active = false;
                prgInfo.Text = "Read ECM failed!";
                return;
            }
            while (j < lEnd);

            prgInfo.Active = false;
            prgInfo.Text = "Read Done!";

            // An empty name skips saving. Create or write errors are logged and swallowed, and
            // prgInfo keeps showing "Read Done!". The first iTransferSize + 1 bytes of binData are
            // written.
            if (strFileName != "")
            {
                try
                {
                    BinaryWriter binWriter1 = new BinaryWriter(File.Create(strFileName));
                    binWriter1.Write(binData, 0, iTransferSize + 1);
                    binWriter1.Close();
                }
                catch
                {
                    SaveLog("Unable to save ECM File!");
                }
            }
        }

         /// <summary>
         /// Loads up to 1 MiB of an ECM image into a zero-filled buffer and sends two regions
         /// through CAN_SendVBF. The first is 0x8000 to 0xDFFF (length 0x6000). The second is
         /// 0x10000 to 0xFFFFF (length 0xF0000, since 0x10000 + 0xF0000 = 0x100000, the buffer's
         /// end). A shorter file leaves the rest zero, and those zeros are sent and checksummed
         /// like any other data. An empty name or an unreadable file returns false.
         /// </summary>
         public bool ECM_WriteFlash(string strFileName) {

             prgInfo.Text = "Write ECM";
             SaveLog("Write ECM");

             byte[] binData = new byte[1048576];

             if (strFileName != "")
             {
                 try
                 {
                     BinaryReader binReader = new BinaryReader(File.OpenRead(strFileName));
                     binReader.Read(binData, 0, 1048576);
                     binReader.Close();

                 }
                 catch
                 {
                     SaveLog("Unable to open ECM file!");
                     prgInfo.Text = "Unable to open ECM file!";
                     return false;
                 }

                 VersatileBinary vbBinaryFile = new VersatileBinary();
                 VersatileData vbBinaryData = new VersatileData();

                 // CAN_SendVBF parses this header: ecu_addr selects the ECU and its channel, and
                 // erase gives the address of the single erase done before writing. Each entry
                 // must keep the name=0x..; form to be matched.
                 vbBinaryFile.Header="header { \r\n" +
                    "sw_part_type=data;\r\n" +
                     "ecu_addr=0x7A;\r\n" +
                    "erase=0x8000;\r\n" +
                    "}";

                 vbBinaryData.Start = 0x8000;
                 vbBinaryData.Length = 0x6000;
                 // Each checksum is computed over the same range of binData that is copied into
                 // Data, so the two ranges must change together.
                 vbBinaryData.Checksum = CAN_CalcChecksum(ref binData, vbBinaryData.Start, vbBinaryData.Length);
                 vbBinaryData.Data = new byte[vbBinaryData.Length];
                 Buffer.BlockCopy(binData, vbBinaryData.Start, vbBinaryData.Data, 0, vbBinaryData.Length);
                 vbBinaryFile.VData.Add(vbBinaryData);

                 vbBinaryData = new VersatileData();
                 vbBinaryData.Start = 0x10000;
                 vbBinaryData.Length = 0xF0000;
                 vbBinaryData.Checksum = CAN_CalcChecksum(ref binData, vbBinaryData.Start, vbBinaryData.Length);
                 vbBinaryData.Data = new byte[vbBinaryData.Length];
                 Buffer.BlockCopy(binData, vbBinaryData.Start, vbBinaryData.Data, 0, vbBinaryData.Length);
                 vbBinaryFile.VData.Add(vbBinaryData);

                 if (CAN_SendVBF(ref vbBinaryFile))
                     return true;

             }
             return false;
         }

        ///<summary>
        ///Erases the ECU named by ecu_addr in the header from its erase address, then writes each block
        ///</summary>
        public bool CAN_SendVBF(ref VersatileBinary vbBinaryFile)
        {
            // Only hex values in the form ecu_addr=0xNN; and erase=0xNNNN; are recognised, and the
            // first match of each is used. A missing ecu_addr fails. A missing erase entry just
            // skips erasing.
            Match ecuMatch = Regex.Match(vbBinaryFile.Header, @"ecu_addr=0x([0-9A-Fa-f]+);");
            Match eraseMatch = Regex.Match(vbBinaryFile.Header, @"erase=0x([0-9A-Fa-f]+);");
            if (!ecuMatch.Success)
            {
                SaveLog("CAN_SendVBF() No ecu_addr in header");
                return false;
            }
            // Convert.ToByte throws OverflowException for values above 0xFF, such as
            // ecu_addr=0x1FF.
            byte ECU = Convert.ToByte(ecuMatch.Groups[1].Value, 16);
            // ECUs listed in P2X_ECU_MS are reached on CANchannelID2MS and all others on
            // CANchannelID1HS.
            int CANchannelID = P2X_ECU_MS.Contains(ECU) ? CANchannelID2MS : CANchannelID1HS;
            FlashAddress adress = new FlashAddress();

            if (eraseMatch.Success)
            {
                adress.value = Convert.ToInt32(eraseMatch.Groups[1].Value, 16);
                // The erase is one address/erase pair with parameter 0 at the erase address, for
                // example 0x8000 from ECM_WriteFlash's header. The short-circuit || skips the
                // erase command when the address send fails.
                if (!CAN_SendORG(CANchannelID, ECU, adress.MH, adress.ML, adress.LH, adress.LL) || !CAN_EraseBlock(CANchannelID, ECU, 0x00))
                {
                    SaveLog("CAN_SendVBF() Erase fail");
                    return false;
                }
            }
            // Blocks go out in list order, each at its own Start and with the checksum stored in
            // it. The first failed block stops the transfer and logs its start as eight hex
            // digits.
            foreach (VersatileData vbData in vbBinaryFile.VData)
            {
                adress.value = vbData.Start;
                if (!CAN_SendBlock(CANchannelID, ECU, adress.MH, adress.ML, adress.LH, adress.LL, vbData.Data, vbData.Checksum))
                {
                    SaveLog(String.Format("CAN_SendVBF() Write fail @ADR {0:x8}", vbData.Start));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds the TripleDES instance used by the helpers below. The key is the 16-byte MD5 hash
        /// of the key string's UTF-16 bytes, and the IV is a zero-filled array of BlockSize / 8 = 8
        /// bytes. The same string always yields the same key, so decrypting needs the exact string
        /// used to encrypt.
        /// </summary>
        private static TripleDES CreateDES(string key)
        {
            MD5 md5 = new MD5CryptoServiceProvider();
            TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
            des.Key = md5.ComputeHash(Encoding.Unicode.GetBytes(key));
            des.IV = new byte[des.BlockSize / 8];
            return des;
        }
        /// <summary>
        /// Base64-decodes CypherText, decrypts it with the provider's default mode and padding, and
        /// reads the result as UTF-16 text. Bad Base64 or a wrong key can throw from Convert or
        /// TransformFinalBlock.
        /// </summary>
        public static string Decryption(string CypherText, string key)
        {
            byte[] b = Convert.FromBase64String(CypherText);
            ICryptoTransform decryptor = VolCANClass.CreateDES(key).CreateDecryptor();
            byte[] result = decryptor.TransformFinalBlock(b, 0, b.Length);
            return Encoding.Unicode.GetString(result);
        }
        /// <summary>
        /// Also takes Base64 input. It decodes the input to bytes and returns the encrypted bytes
        /// as they are, without Base64-encoding them.
        /// </summary>
        public static byte[] Encryption(string CypherText, string key)
        {
            byte[] b = Convert.FromBase64String(CypherText);
            ICryptoTransform encryptor = VolCANClass.CreateDES(key).CreateEncryptor();
            return encryptor.TransformFinalBlock(b, 0, b.Length);
        }

        /// <summary>
        /// Reads identity from ECU 0x12 on CANchannelID1HS with two queries. The 0x90 query returns
        /// the serial, matched by reply byte 5 being 0x96; the 0x88 query returns the part number,
        /// matched by byte 5 being 0x8E. Bytes 6 to 11 become twelve uppercase hex digits. True is
        /// returned only once a part number is found, so the serial can stay empty. The 0x88 query
        /// is sent only when the first query got a reply.
        /// </summary>
        public bool ETM_PGM_GetInfo(ref string sPartNr, ref string sSerialNr)
        {
            List<byte[]> dataBinary = new List<byte[]>();

            sPartNr = "";
            sSerialNr = "";
            //Try pbl Read partnr and serial#
            //Read ID PBL      Packet: 0x0F FFFE 12 90 00000000 0000
            byte[] bytearray12_90 = { 0x00, 0x0F, 0xFF, 0xFE, 0x12, 0x90, 00, 00, 00, 00, 00, 00 };
            
            CAN_ClearBuffers();
            CAN_WriteMsg_29bit(this.CANchannelID1HS, bytearray12_90);
            if (CAN_ReadMsgs(CANchannelID1HS, dataBinary, 1))
            {
                if (dataBinary.Count > 0)
                {
                    foreach (byte[] data in dataBinary)
                    {
                        if (data[5] == 0x96)  //Serial#
                        {
                            sSerialNr = String.Format("{0:X2}{1:X2}{2:X2}{3:X2}{4:X2}{5:X2}", data[6], data[7], data[8], data[9], data[10], data[11]);
                        }
                    }

                    byte[] bytearray12_88 = { 0x00, 0x0F, 0xFF, 0xFE, 0x12, 0x88, 00, 00, 00, 00, 00, 00 };

                    CAN_WriteMsg_29bit(this.CANchannelID1HS, bytearray12_88);
                    dataBinary.Clear();
                    if (CAN_ReadMsgs(CANchannelID1HS, dataBinary, 1))
                    {
                        if (dataBinary.Count > 0)
                        {
                            foreach (byte[] data in dataBinary)
                            {
                                if (data[5] == 0x8E)  //Part Nr
                                {
                                    sPartNr = String.Format("{0:X2}{1:X2}{2:X2}{3:X2}{4:X2}{5:X2}", data[6], data[7], data[8], data[9], data[10], data[11]);
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        //ETM
        public bool ETM_GetInfo(ref string sPartNr, ref string sDiagNr, ref string sCANConfigNr, ref string sSerialNr)
        {
            // Tries up to three routes. If a programming session is already open, it calls
            // ETM_PGM_GetInfo. Otherwise, or if that fails, it sends requests to 0xCB for ids
            // 0xF0, 0xF5 and 0xF8 and assembles the numbers from multi-message replies. If any of
            // those reads times out or returns nothing, it opens a new session and calls
            // ETM_PGM_GetInfo again. A failed send of any of the three requests returns false at
            // once, with no fallback.
            List<byte[]> dataBinary = new List<byte[]>();

            sPartNr = "";
            sDiagNr = "";
            sCANConfigNr = "";
            sSerialNr = "";

            CAN_ClearBuffers();
            if (this.PGM_Set == true)
            {
                if (ETM_PGM_GetInfo(ref sPartNr, ref sSerialNr))
                    return true;
                // The session is reset, then 500 ms pass before the requests below are sent.
                CAN_ResetPGM();
                System.Threading.Thread.Sleep(500);
            }

            dataBinary.Clear();
            byte[] datasend = { 0x00, 0x0F, 0xFF, 0xFE, 0xCB, 0x12, 0xB9, 0xF0, 0x00, 0x00, 0x00, 0x00 };   //CalPN

            if (!CAN_WriteMsg_29bit(CANchannelID1HS, datasend))
                return false;

            // Up to three reply messages are read and sorted by byte 4. A 0x8F message adds four
            // hex bytes. A 0x09 message adds one hex byte plus three characters to the part
            // number, and three hex bytes to the diagnostic number. A 0x4C message adds one hex
            // byte plus three characters to the diagnostic number. Example: a 0x8F message with
            // bytes 8 to 11 = 12 34 56 78, then a 0x09 message with bytes 5 to 8 = 9A 41 42 43,
            // give "123456789aABC".
            if (CAN_ReadMsgs(CANchannelID1HS, dataBinary, 3))
            {
                if (dataBinary.Count > 0)
                {
                    foreach (byte[] data in dataBinary)
                    {
                        if (data[4] == 0x8F)
                        {
                            sPartNr += String.Format("{0:x2}", data[8]) + String.Format("{0:x2}", data[9]) + String.Format("{0:x2}", data[10]) + String.Format("{0:x2}", data[11]);
                        }

                        else if (data[4] == 0x09)
                        {
                            sPartNr += String.Format("{0:x2}", data[5]) + Convert.ToChar(data[6]).ToString() + Convert.ToChar(data[7]).ToString() + Convert.ToChar(data[8]).ToString();
                            sDiagNr += String.Format("{0:x2}", data[9]) + String.Format("{0:x2}", data[10]) + String.Format("{0:x2}", data[11]);
                        }

                        else if (data[4] == 0x4C)
                        {
                            sDiagNr += String.Format("{0:x2}", data[5]) + Convert.ToChar(data[6]).ToString() + Convert.ToChar(data[7]).ToString() + Convert.ToChar(data[8]).ToString();
                        }
                    }

                    datasend = new byte[] { 0x00, 0x0F, 0xFF, 0xFE, 0xCB, 0x12, 0xB9, 0xF5, 0x00, 0x00, 0x00, 0x00 };   //Diagnostic   Supplier Also
                    CAN_ClearBuffers();
                    dataBinary.Clear();

                    if (!CAN_WriteMsg_29bit(CANchannelID1HS, datasend))
                        return false;

                    // The configuration number follows the same layout. Here 0x09 messages add a
                    // hex byte and three characters, and 0x4C messages are not used.
                    if (CAN_ReadMsgs(CANchannelID1HS, dataBinary, 3))
                    {
                        if (dataBinary.Count > 0)
                        {
                            foreach (byte[] data in dataBinary)
                            {
                                if (data[4] == 0x8F)
                                {
                                    sCANConfigNr += String.Format("{0:x2}", data[8]) + String.Format("{0:x2}", data[9]) + String.Format("{0:x2}", data[10]) + String.Format("{0:x2}", data[11]);
                                }
                                else if (data[4] == 0x09)
                                {
                                    sCANConfigNr += String.Format("{0:x2}", data[5]) + Convert.ToChar(data[6]).ToString() + Convert.ToChar(data[7]).ToString() + Convert.ToChar(data[8]).ToString();
                                }

                            }

                            datasend = new byte[] { 0x00, 0x0F, 0xFF, 0xFE, 0xCB, 0x12, 0xB9, 0xF8, 0x00, 0x00, 0x00, 00 };   //SerialNumber

                            CAN_ClearBuffers();
                            dataBinary.Clear();

                            if (!CAN_WriteMsg_29bit(CANchannelID1HS, datasend))
                                return false;

                            // Two messages are read for the serial. A 0x8F message adds four hex
                            // bytes, and any message with bit 0x40 set in byte 4 adds bytes 5 and
                            // 6. True is returned as soon as one message arrives, even if none
                            // matched and sSerialNr stays empty.
                            if (CAN_ReadMsgs(CANchannelID1HS, dataBinary, 2))
                            {
                                if (dataBinary.Count > 0)
                                {
                                    foreach (byte[] data in dataBinary)
                                    {
                                        if (data[4] == 0x8F)
                                        {
                                            sSerialNr += String.Format("{0:x2}", data[8]) + String.Format("{0:x2}", data[9]) + String.Format("{0:x2}", data[10]) + String.Format("{0:x2}", data[11]);
                                        }
                                        else if ((data[4] & 0x40) == 0x40)
                                        {
                                            sSerialNr += String.Format("{0:x2}", data[5]) + String.Format("{0:x2}", data[6]);
                                        }
                                    }
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            //Timeout probably in OS!
            CAN_StartPGM();
            // Reached when one of the three reads timed out or came back empty. sDiagNr and
            // sCANConfigNr keep whatever was appended so far, while ETM_PGM_GetInfo clears sPartNr
            // and sSerialNr. If that call also fails, the session is reset and the timeout is
            // logged.
            if (ETM_PGM_GetInfo(ref sPartNr, ref sSerialNr))
                return true;
            CAN_ResetPGM();
            SaveLog("ETM_GetInfo() Timeout");
            return false;
        }

        /// <summary>
        /// Reads ETM numbers from localdata.xml in the working directory. The file text is Base64,
        /// decrypted with CreateDES, read as ASCII and deserialized into SavedData. The first
        /// ECUDATA entry whose ECU is "ETM" fills the three outputs. Any exception, such as a
        /// missing file, bad Base64, a wrong key or invalid XML, is swallowed and returns false, as
        /// does a file with no ETM entry.
        /// </summary>
        public bool ETM_GetInfo_FromXML(ref string sPartNr, ref string sDiagNr, ref string sCANConfigNr)
        {
            try
            {
                using (StreamReader sr = new StreamReader("localdata.xml"))
                {
                    string sFileMessage = sr.ReadToEnd();
                    sr.Close();
                    // 가져오기
                    var cryptoProvider = VolCANClass.CreateDES("LOCALDATA_KEY_PLACEHOLDER");
                    ICryptoTransform decryptor = cryptoProvider.CreateDecryptor();
                    byte[] encryptedMessage = Convert.FromBase64String(sFileMessage);
                    byte[] decryptedMessage = decryptor.TransformFinalBlock(encryptedMessage, 0, encryptedMessage.Length);
                    // ASCII decoding turns any byte above 0x7F into '?'.
                    sFileMessage = System.Text.Encoding.ASCII.GetString(decryptedMessage);

                    VolCANClass.SavedData SavedData = XmlHelper.FromXml<VolCANClass.SavedData>(sFileMessage);
                    if (SavedData.ECUData.Count() > 0)
                    {
                        foreach (VolCANClass.ECUDATA ECUData in SavedData.ECUData)
                        {
                            if (ECUData.ECU == "ETM")
                            {
                                sPartNr = ECUData.PartNr;
                                sDiagNr = ECUData.DiagNr;
                                sCANConfigNr = ECUData.ConfigNr;
                                return true;
                            }
                        }

                    }
                    
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Reads the whole 0x20000-byte ETM area and creates the file only after a successful read.
        /// Because every row must arrive for success, the file always gets the full buffer.
        /// </summary>
        public bool ETM_Read(string sFLASHfilename)
        {
            byte[] data = new byte[0x20000];    //Read in chunks of 8192 * 16 = 131072
            if (ETM_Read(ref data))
            {
                BinaryWriter binWriterBIN = new BinaryWriter(File.Create(sFLASHfilename));
                binWriterBIN.Write(data, 0, data.Length);
                binWriterBIN.Close();
                return true;
            }
            return false;
        }

        ///<summary>
        ///Reads the ETM flash into <paramref name="data" />, in the programming session
        ///</summary>
        public bool ETM_Read(ref byte[] data)
        {
            // Opens the programming session if none is set, then reads data.Length / 0x200 rows
            // from address 0 of ECU 0x12 on CANchannelID1HS. Example: 0x20000 / 0x200 = 256 rows,
            // each of 64 eight-byte messages. A length that is not a multiple of 0x200 leaves its
            // last partial row unread.
            if (!PGM_Set)
                CAN_StartPGM();
            return P2_AUM_ReadArea(CANchannelID1HS, 0x12, 0x00, 0x00, 0x00, 0x00, data.Length / 0x200, ref data);
        }

       
    }
}
