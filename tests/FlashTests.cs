/*
 * Exercises the flashing commands and whole-module flows through sim: sim.Mem gives a module's
 * memory to fill or compare, and sim.SentOn picks recorded frames by bus, module byte 4 and
 * command byte 5. Low-level tests drive single commands and their failure paths. The CCM, AUM and
 * ECM tests run full flash writes or reads and compare memory or the output file byte for byte.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using static VolCAN.Tests.Modules;

namespace VolCAN.Tests
{
    public class FlashCommandTests
    {
        [Fact]
        public void OrgDataChecksumEraseAndExec()
        {
            Modules sim = new Modules();
            VolCANClass can = sim.Open();
            byte[] data = Enumerable.Range(1, 13).Select(i => (byte)i).ToArray();

            Assert.True(can.CAN_SendORG(MsChannel, 0x60, 0x00, 0x00, 0x12, 0x34));
            Assert.True(can.CAN_SendData(MsChannel, 0x60, data));
            // Thirteen bytes take frames of 6 + 6 + 1, each command byte being 0xA8 plus its data
            // count (0xAE, 0xA9), with the tail padded by zeros; Skip(1) passes over the 0x9C
            // address frame.
            Assert.Equal(new[] { "AE010203040506", "AE0708090A0B0C", "A90D0000000000" },
                sim.Device.Sent.Skip(1).Select(s => BitConverter.ToString(s.Value, 5).Replace("-", "")));
            Assert.Equal(data, sim.Mem(0x60).Skip(0x1234).Take(13));
            // The data bytes 1 to 13 add up to 91, so 91 passes and 90 fails with the message
            // checked next.
            Assert.True(can.CAN_Checksum(MsChannel, 0x60, 0x00, 0x00, 0x12, 0x34, 91));
            Assert.False(can.CAN_Checksum(MsChannel, 0x60, 0x00, 0x00, 0x12, 0x34, 90));
            Assert.Equal("Incorrect checksum!", can.prgInfo.Text);
            Assert.True(can.CAN_SendExec(MsChannel, 0x60));
            Assert.True(can.CAN_EraseBlock(MsChannel, 0x60, 0x02));
            // Erasing block 2 sends two 0xF8 frames carrying the block in byte 6.
            Assert.Equal(2, sim.SentOn(MsChannel, 0x60, 0xF8).Count(f => f[6] == 0x02));
            int sent = sim.Device.Sent.Count;
            Assert.True(can.CAN_SendData(MsChannel, 0x60, new byte[] { 1, 2, 3, 4, 5, 6 }));
            // Six bytes fit one frame, so no extra empty frame follows.
            Assert.Single(sim.Device.Sent.Skip(sent));
        }

        [Fact]
        public void WrongEchoNoReplyAndEraseErrors()
        {
            Modules sim = new Modules();
            VolCANClass can = sim.Open();

            // The echo returns address 0x1235 instead of 0x1234, so the call fails.
            sim.Reply(MsChannel, "609C0000", R(0x60, 0x9C, 0x00, 0x00, 0x12, 0x35));
            Assert.False(can.CAN_SendORG(MsChannel, 0x60, 0x00, 0x00, 0x12, 0x34));

            // An erase answer must be 0xF9; 0xFA fails and is logged.
            sim.Reply(MsChannel, "60F80100", R(0x60, 0xFA));
            Assert.False(can.CAN_EraseBlock(MsChannel, 0x60, 0x01));
            Assert.Contains("CAN_EraseBlock() Error. Expected 0xF9 got 0xfa", File.ReadAllText(sim.Log));

            // Without replies each command fails, with its own log text for an empty read or a
            // timeout.
            sim.Device.Responder = null;
            Assert.False(can.CAN_SendORG(MsChannel, 0x60, 0x00, 0x00, 0x12, 0x34));
            Assert.Contains("CAN_SendORG() ReadMsgs STATUS_BUFFER_EMPTY", File.ReadAllText(sim.Log));
            Assert.False(can.CAN_EraseBlock(MsChannel, 0x60, 0x01));
            Assert.Contains("CAN_EraseBlock() Timeout", File.ReadAllText(sim.Log));
            Assert.False(can.CAN_Checksum(MsChannel, 0x60, 0x00, 0x00, 0x12, 0x34, 0));
        }
    }

    public class ProgrammingSessionTests
    {
        [Fact]
        public void StartPGM_BroadcastsOnBothBusesAndResetPGM_EndsIt()
        {
            Modules sim = new Modules();
            VolCANClass can = sim.Open();

            Assert.True(can.CAN_StartPGM());
            Assert.True(can.PGM_Set);
            Assert.Equal("Session started", can.prgInfo.Text);
            // The 0x86 start request goes to address 0xFF once on each bus.
            Assert.Single(sim.SentOn(HsChannel, 0xFF, 0x86));
            Assert.Single(sim.SentOn(MsChannel, 0xFF, 0x86));

            // Set by hand to show that CAN_ResetPGM clears it along with PGM_Set.
            can.SBL_sent = true;
            Assert.True(can.CAN_ResetPGM());
            Assert.False(can.PGM_Set);
            Assert.False(can.SBL_sent);
            // The 0xC8 reset goes to 0xFF twice on each bus.
            Assert.Equal(2, sim.SentOn(HsChannel, 0xFF, 0xC8).Count);
            Assert.Equal(2, sim.SentOn(MsChannel, 0xFF, 0xC8).Count);
        }
    }

    public class CcmTests
    {
        [Fact]
        public void WriteFlash_LoadsSblErasesSectorsAndWritesAll()
        {
            Modules sim = new Modules();
            VolCANClass can = sim.Open();
            byte[] binSBL = Enumerable.Range(0, 100).Select(i => (byte)(i * 3)).ToArray();
            byte[] binFLASH = Enumerable.Range(0, 0x40000).Select(i => (byte)(i * 7 + (i >> 9))).ToArray();

            // Only the 29F200BB flash type is accepted; the frame counts below cover both calls.
            Assert.False(can.P2_CCM_WriteFlash(ref binSBL, ref binFLASH, "29F400BB"));
            Assert.True(can.P2_CCM_WriteFlash(ref binSBL, ref binFLASH, "29F200BB"));

            // The 100-byte SBL lands at 0x42000 in module 0x29, one 0xA0 frame is sent, fourteen
            // 0xF8 erase frames are sent, and all 256 KiB end up written from address 0.
            Assert.Equal(binSBL, sim.Mem(0x29).Skip(0x42000).Take(100));
            Assert.Single(sim.SentOn(MsChannel, 0x29, 0xA0));
            Assert.Equal(14, sim.SentOn(MsChannel, 0x29, 0xF8).Count);
            Assert.Equal(binFLASH, sim.Mem(0x29).Take(0x40000));
        }
    }

    public class AumTests
    {
        [Fact]
        public void PBL_AndSerial_InProgrammingSession()
        {
            Modules sim = new Modules();
            VolCANClass can = sim.Open();
            // Answers echo the command plus six: 0xC0 is answered by 0xC6 and 0x90 by 0x96.
            sim.Reply(MsChannel, "60C00000", R(0x60, 0xC6, 0x00, 0x08, 0x62, 0x21, 0x61, 0x41));
            sim.Reply(MsChannel, "60900000", R(0x60, 0x96, 0x01, 0x02, 0x03, 0x04, 0x05, 0xAB));
            string sECUType = "", sSerial = "";

            Assert.True(can.P2_AUM_PGM_GetPBL(ref sECUType));
            Assert.True(can.PGM_Set);
            Assert.Equal("AZ60", sECUType);
            Assert.True(can.P2_AUM_PGM_GetSerial(ref sSerial));
            // The serial is bytes 2 to 7 in lowercase hex.
            Assert.Equal("0102030405ab", sSerial);
        }

        [Fact]
        public void EraseWriteAreaWithVerifyRetryThenReadAreaAndFlash()
        {
            Modules sim = new Modules();
            VolCANClass can = sim.Open();
            byte[] data = new byte[24];
            new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }.CopyTo(data, 0);
            new byte[] { 9, 0, 0, 0, 0, 0, 0, 10 }.CopyTo(data, 16);
            byte[] binSBL = { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77 };
            string file = Path.GetTempFileName();

            Assert.True(can.P2_AUM_EraseBlock(0x60, 0xC200, 2));
            // The erase sets its address with a 0x9C frame holding 00 00 C2 00.
            Assert.Equal(new byte[] { 0x60, 0x9C, 0, 0, 0xC2, 0 }, sim.SentOn(MsChannel, 0x60, 0x9C)[0].Skip(4).Take(6));

            // One bad read-back forces one retry, which is logged and counted, and memory still
            // ends correct.
            sim.BadReads = 1;
            Assert.True(can.P2_AUM_WriteArea(MsChannel, 0x60, 0xC000, 0, 24, ref data));
            Assert.Contains("Verify error @ADR 00:00:c0:00 Retry=1", File.ReadAllText(sim.Log));
            Assert.Contains("Total Retry count=1", File.ReadAllText(sim.Log));
            Assert.Equal(data, sim.Mem(0x60).Skip(0xC000).Take(24));

            byte[] area = new byte[0x400];
            // The address bytes 00 00 C0 00 point at the area just written; its first 24 bytes
            // must read back unchanged.
            Assert.True(can.P2_AUM_ReadArea(MsChannel, 0x60, 0x00, 0x00, 0xC0, 0x00, 2, ref area));
            Assert.Equal(data, area.Take(24));

            Assert.True(can.P2_AUM_ReadFlash(file, ref binSBL, "AZ60"));
            byte[] flash = File.ReadAllBytes(file);
            Assert.Equal(65536, flash.Length);
            // The full 64 KiB read holds the SBL bytes at 0x100 and the written area at 0xC000.
            Assert.Equal(binSBL, flash.Skip(0x100).Take(7));
            Assert.Equal(data, flash.Skip(0xC000).Take(24));

            // Four bad reads exceed the allowed retries, so the write fails.
            sim.BadReads = 4;
            Assert.False(can.P2_AUM_WriteArea(MsChannel, 0x60, 0xD000, 0, 8, ref data));
            Assert.Contains("Maxium verify errors @ADR 00:00:d0:00", File.ReadAllText(sim.Log));
        }

        [Fact]
        public void WriteFlash_FromFileWritesChangedExecAndSigcfg()
        {
            Modules sim = new Modules();
            VolCANClass can = sim.Open();
            byte[] binSBL = { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77 };
            byte[] binFLASH = new byte[65536];
            // Four scattered non-zero bytes in an otherwise empty image; each must reach the
            // memory of module 0x60.
            binFLASH[0x2000] = 0x5A;
            binFLASH[0xA000] = 0x5B;
            binFLASH[0xC105] = 0xA5;
            binFLASH[0xC900] = 0xA6;
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, binFLASH);

            Assert.True(can.P2_AUM_WriteFlash(file, ref binSBL, "AZ60", false));

            Assert.Equal(0x5A, sim.Mem(0x60)[0x2000]);
            Assert.Equal(0x5B, sim.Mem(0x60)[0xA000]);
            Assert.Equal(0xA5, sim.Mem(0x60)[0xC105]);
            Assert.Equal(0xA6, sim.Mem(0x60)[0xC900]);
            // Halving the 0xF8 frame count, two per erase, gives ten erases.
            Assert.Equal(10, sim.SentOn(MsChannel, 0x60, 0xF8).Count / 2);
        }
    }

    public class EcmTests
    {
        [Fact]
        public void ReadFlash_WritesTheRangeToFile()
        {
            Modules sim = new Modules();
            byte[] mem = sim.Mem(0x7A);
            for (int i = 0; i < 0x300; i++)
            {
                mem[i] = (byte)(i * 5 + 1);
            }
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");

            // The end address is inclusive: 0x1FF - 0x100 + 1 = 0x100 bytes are written.
            sim.Open().ECM_ReadFlash(file, 0x100, 0x1FF);

            Assert.Equal(mem.Skip(0x100).Take(0x100), File.ReadAllBytes(file));
            sim.Device.Responder = null;
            // With no replies, the read must return within five seconds and leave no file behind.
            Assert.True(Task.Run(() => sim.Open().ECM_ReadFlash(file + ".2", 0, 6)).Wait(5000));
            Assert.False(File.Exists(file + ".2"));
        }

        [Fact]
        public void WriteFlash_ErasesAndWritesBothBlocks()
        {
            Modules sim = new Modules();
            VolCANClass can = sim.Open();
            byte[] binData = Enumerable.Range(0, 0x100000).Select(i => (byte)(i ^ (i >> 8) ^ (i >> 16))).ToArray();
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, binData);

            // A missing input file makes the call fail and is logged.
            Assert.False(can.ECM_WriteFlash(file + ".missing"));
            Assert.Contains("Unable to open ECM file!", File.ReadAllText(sim.Log));
            Assert.True(can.ECM_WriteFlash(file));

            // Two 0xF8 frames go to 0x7A on the HS bus, and memory must match the file from 0x8000
            // to 0xDFFF and from 0x10000 to the end of the 1 MiB image.
            Assert.Equal(2, sim.SentOn(HsChannel, 0x7A, 0xF8).Count);
            Assert.Equal(binData.Skip(0x8000).Take(0x6000), sim.Mem(0x7A).Skip(0x8000).Take(0x6000));
            Assert.Equal(binData.Skip(0x10000), sim.Mem(0x7A).Skip(0x10000).Take(0xF0000));
        }
    }
}
