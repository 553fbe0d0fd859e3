/*
 * Checks DTC reads and clears by registering module reply frames with sim.Reply, keyed by the
 * request's four data bytes in hex, then calling a VolCANClass from sim.Open. Reads are judged by
 * the returned code strings, list or ListBox order. Clears are judged by the exact frames recorded
 * in sim.Device.Sent, where bytes 0 to 3 carry the id and bytes 4 onward the data.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static VolCAN.Tests.Modules;

namespace VolCAN.Tests
{
    public class DtcTests
    {
        [Fact]
        public void ReadDTC_DecodesNoneOneTwoAndFollowOnCodes()
        {
            Modules sim = new Modules();
            VolCANClass can = sim.Open();
            List<string> DTCs = new List<string>();

            // A 0xCB reply has no code bytes after the echoed request and yields just "No DTC
            // set".
            sim.Reply(MsChannel, "CB29AE11", R(0xCB, 0x29, 0xEE, 0x11));
            Assert.True(can.CAN_ReadDTC(MsChannel, 0x29, DTCs));
            Assert.Equal(new[] { "No DTC set" }, DTCs);

            DTCs.Clear();
            // 0xCD carries one code: bytes 4 and 5, 0x12 0x34, become the text 1234.
            sim.Reply(MsChannel, "CB29AE11", R(0xCD, 0x29, 0xEE, 0x11, 0x12, 0x34));
            Assert.True(can.CAN_ReadDTC(MsChannel, 0x29, DTCs));
            Assert.Equal(new[] { "1234" }, DTCs);

            // Two codes in the first frame, then a frame whose byte 11 carries over into the next
            DTCs.Clear();
            // Follow-on codes pair up past each frame's first byte: E0 01, E1 02, then E2 joined
            // with the next frame's 03 as E203; 00 00 pairs add nothing.
            sim.Reply(MsChannel, "CB29AE11", R(0xCF, 0x29, 0xEE, 0x11, 0x12, 0x34, 0x56, 0x78),
                R(0x00, 0xE0, 0x01, 0x00, 0x00, 0xE1, 0x02, 0xE2),
                R(0x00, 0x03, 0x00, 0x00, 0xE4, 0x05, 0x00, 0x00),
                R(0x4A, 0xE6, 0x06, 0x00, 0x00, 0x00, 0x00, 0xFF),
                R(0x00, 0xE7, 0x07, 0x00, 0x00, 0x00, 0x00, 0x00));
            Assert.True(can.CAN_ReadDTC(MsChannel, 0x29, DTCs));
            Assert.Equal(new[] { "1234", "5678", "E001", "E102", "E203", "E405", "E606", "E707" }, DTCs);
        }

        [Fact]
        public void ReadDTC_NoReplyOtherEcuAndUnknownCountByte()
        {
            Modules sim = new Modules();
            VolCANClass can = sim.Open();
            List<string> DTCs = new List<string>();

            // With no reply registered, the read returns false.
            Assert.False(can.CAN_ReadDTC(MsChannel, 0x29, DTCs));

            // Byte 1 names module 0x2E rather than 0x29, so the call succeeds yet adds no code.
            sim.Reply(MsChannel, "CB29AE11", R(0xCD, 0x2E, 0xEE, 0x11, 0x12, 0x34));
            Assert.True(can.CAN_ReadDTC(MsChannel, 0x29, DTCs));
            Assert.Empty(DTCs);

            // 0xC9 goes into the log with the 00000000 id prefix and all eight data bytes, the two
            // not given to R shown as 00.
            sim.Reply(MsChannel, "CB29AE11", R(0xC9, 0x29, 0xEE, 0x11, 0x12, 0x34));
            Assert.True(can.CAN_ReadDTC(MsChannel, 0x29, DTCs));
            Assert.Equal(new[] { "Unknown" }, DTCs);
            Assert.Contains("Unknown DTC response -> 00000000:c9.29.ee.11.12.34.00.00", File.ReadAllText(sim.Log));
        }

        [Fact]
        public void Read_DTCs_ScansBothBusesWithModuleNames()
        {
            Modules sim = new Modules();
            sim.Reply(MsChannel, "CB29AE11", R(0xCD, 0x29, 0xEE, 0x11, 0x12, 0x34));
            sim.Reply(HsChannel, "CB7AAE11", R(0xCD, 0x7A, 0xEE, 0x11, 0x56, 0x78));
            // Only the HS bus answer from 0x7A shows up, as ECM; the 9999 reply on the MS bus does
            // not.
            sim.Reply(MsChannel, "CB7AAE11", R(0xCD, 0x7A, 0xEE, 0x11, 0x99, 0x99));
            List<string> DTCs = new List<string>();

            Assert.True(sim.Open().Read_DTCs(DTCs));

            Assert.Equal(new[] { "CCM-1234", "ECM-5678" }, DTCs);
        }

        [Fact]
        public void ECU_ReadDTC_FillsListBoxNewestFirst()
        {
            Modules sim = new Modules();
            sim.Reply(MsChannel, "CB29AE11", R(0xCF, 0x29, 0xEE, 0x11, 0x12, 0x34, 0x56, 0x78), R(0x4A, 0xE0, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00));
            ListBox listbox = new ListBox();
            // The old item is gone afterwards, and codes appear last-decoded first with the module
            // name prefixed.
            listbox.Items.Add("old");

            Assert.True(sim.Open().ECU_ReadDTC(MsChannel, 0x29, "CCM", listbox));

            Assert.Equal(new object[] { "CCM-E001", "CCM-5678", "CCM-1234" }, listbox.Items.Cast<object>());
        }

        [Fact]
        public void ECU_ReadDTC_ToString_WakesMsBusAndListsNewestFirst()
        {
            Modules sim = new Modules();
            sim.Reply(MsChannel, "CB29AE11", R(0xCD, 0x29, 0xEE, 0x11, 0x12, 0x34), R(0x00, 0xE0, 0x01, 0x00, 0x00, 0x00, 0x00, 0xE2),
                R(0x00, 0x03, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00), R(0x4B, 0xE4, 0x04, 0x00, 0x00, 0x00, 0x00, 0xFF), R(0x00, 0xE5, 0x05, 0x00, 0x00, 0x00, 0x00, 0x00));
            List<string> DTCs = new List<string> { "old" };

            Assert.True(sim.Open().ECU_ReadDTC_ToString(0x29, ref DTCs));

            Assert.Equal(new[] { "E505", "E404", "E203", "E001", "1234" }, DTCs);
            // The very first recorded frame is the MS bus one with 0xD8 in byte 4, so the bus is
            // woken before the read.
            Assert.Equal(0, sim.Device.Sent.FindIndex(s => s.Key == MsChannel && s.Value[4] == 0xD8));
        }

        [Fact]
        public void ClearDTC_SendsReadThenClearFrameToOneAndAllModules()
        {
            Modules sim = new Modules();
            VolCANClass can = sim.Open();

            Assert.True(can.CAN_Clear_MS_DTC(0x29));
            // The read request (0xAE in byte 6) goes out to id 0x000FFFFE before the clear (0xAF).
            Assert.Equal(new byte[] { 0, 0x0F, 0xFF, 0xFE, 0xCB, 0x29, 0xAE, 0x11, 0, 0, 0, 0 }, sim.Device.Sent[0].Value);
            Assert.Equal(new byte[] { 0, 0x0F, 0xFF, 0xFE, 0xCB, 0x29, 0xAF, 0x11, 0, 0, 0, 0 }, sim.Device.Sent[1].Value);

            sim.Device.Sent.Clear();
            Assert.True(can.Reset_DTCs());
            // Two frames per module means 23 addresses on the MS bus and 15 on the HS bus.
            Assert.Equal(2 * 23, sim.Device.Sent.FindAll(s => s.Key == MsChannel).Count);
            Assert.Equal(2 * 15, sim.Device.Sent.FindAll(s => s.Key == HsChannel).Count);
            Assert.Equal(2, sim.SentOn(HsChannel, 0xCB, 0x7A).Count);
        }
    }
}
