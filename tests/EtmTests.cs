/*
 * Checks ETM identification and flash reading through sim, plus reading module numbers from the
 * encrypted localdata.xml. Identification is first tried with live requests on the HS bus and,
 * when those get no answer, in a programming session. The local data and round-trip tests call the
 * static Encryption and Decryption helpers directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using static VolCAN.Tests.Modules;

namespace VolCAN.Tests
{
    public class EtmTests
    {
        [Fact]
        public void GetInfo_Live()
        {
            Modules sim = new Modules();
            // The F0 reply spans three frames: 30 68 12 34 56 are printed as hex and 41 42 20 as
            // characters, giving "3068123456AB "; the rest, 12 34 56 78 then 43 44 45, forms the
            // diagnostic number.
            sim.Reply(HsChannel, "CB12B9F0", R(0x8F, 0x12, 0xF9, 0xF0, 0x30, 0x68, 0x12, 0x34), R(0x09, 0x56, 0x41, 0x42, 0x20, 0x12, 0x34, 0x56), R(0x4C, 0x78, 0x43, 0x44, 0x45));
            sim.Reply(HsChannel, "CB12B9F5", R(0x8F, 0x12, 0xF9, 0xF5, 0x08, 0x69, 0x01, 0x02), R(0x09, 0x03, 0x5A, 0x59, 0x58));
            sim.Reply(HsChannel, "CB12B9F8", R(0x8F, 0x12, 0xF9, 0xF8, 0x00, 0x11, 0x22, 0x33), R(0x4B, 0x44, 0x55));
            string sPartNr = "", sDiagNr = "", sCANConfigNr = "", sSerialNr = "";

            Assert.True(sim.Open().ETM_GetInfo(ref sPartNr, ref sDiagNr, ref sCANConfigNr, ref sSerialNr));

            Assert.Equal("3068123456AB ", sPartNr);
            Assert.Equal("12345678CDE", sDiagNr);
            Assert.Equal("0869010203ZYX", sCANConfigNr);
            Assert.Equal("001122334455", sSerialNr);
        }

        [Fact]
        public void GetInfo_FallsBackToProgrammingSession()
        {
            Modules sim = new Modules();
            VolCANClass can = sim.Open();
            // No CB12 reply is registered, so the live read fails and the values come from 0x90
            // and 0x88 requests after a programming session starts; bytes 2 to 7 of each answer
            // are printed in hex.
            sim.Reply(HsChannel, "12900000", R(0x12, 0x96, 0x00, 0x01, 0x02, 0x03, 0x04, 0xA5));
            sim.Reply(HsChannel, "12880000", R(0x12, 0x8E, 0x00, 0x30, 0x68, 0x12, 0x34, 0x5A));
            string sPartNr = "x", sDiagNr = "x", sCANConfigNr = "x", sSerialNr = "x";

            Assert.True(can.ETM_GetInfo(ref sPartNr, ref sDiagNr, ref sCANConfigNr, ref sSerialNr));

            Assert.True(can.PGM_Set);
            Assert.Equal("00306812345A", sPartNr);
            Assert.Equal("0001020304A5", sSerialNr);
            // Outputs with no source on this path are set to empty, not left at "x".
            Assert.Equal("", sDiagNr);
        }

        [Fact]
        public void Read_WritesEtmFlashToFile()
        {
            Modules sim = new Modules();
            byte[] mem = sim.Mem(0x12);
            for (int i = 0; i < 0x20000; i++)
            {
                // Mixing in i >> 9 makes each 512-byte block differ, so a block read to the wrong
                // place would show: i = 0x200 gives 0x01.
                mem[i] = (byte)(i ^ (i >> 9));
            }
            string file = Path.GetTempFileName();

            VolCANClass can = sim.Open();
            Assert.True(can.ETM_Read(file));

            Assert.Equal(mem.Take(0x20000), File.ReadAllBytes(file));
            sim.Device.Responder = null;
            // With no replies at all, the read must fail.
            Assert.False(can.ETM_Read(file + ".2"));
        }
    }

    public class LocalDataTests
    {
        [Fact]
        public void GetInfo_FromEncryptedLocalData()
        {
            VolCANClass can = new Modules().Open();
            string sPartNr = "", sDiagNr = "", sCANConfigNr = "";
            string xml = "<SavedData><ECUData>" +
                "<ECUDATA><ECU>ECM</ECU><PartNr>1</PartNr><DiagNr>2</DiagNr><ConfigNr>3</ConfigNr></ECUDATA>" +
                "<ECUDATA><ECU>ETM</ECU><PartNr>30681234</PartNr><DiagNr>08690123</DiagNr><ConfigNr>30667788</ConfigNr></ECUDATA>" +
                "</ECUData></SavedData>";
            byte[] encrypted = VolCANClass.Encryption(Convert.ToBase64String(Encoding.ASCII.GetBytes(xml)), "LOCALDATA_KEY_PLACEHOLDER");

            // Before the file is written, the call returns false.
            Assert.False(can.ETM_GetInfo_FromXML(ref sPartNr, ref sDiagNr, ref sCANConfigNr));
            // The file holds Base64 of the encrypted bytes, which in turn encrypt the Base64 of
            // the XML; the ETM entry is picked over the earlier ECM one.
            File.WriteAllText("localdata.xml", Convert.ToBase64String(encrypted));
            try
            {
                Assert.True(can.ETM_GetInfo_FromXML(ref sPartNr, ref sDiagNr, ref sCANConfigNr));
            }
            finally
            {
                // Deleted even on failure, so later tests again see no local data file.
                File.Delete("localdata.xml");
            }

            Assert.Equal("30681234", sPartNr);
            Assert.Equal("08690123", sDiagNr);
            Assert.Equal("30667788", sCANConfigNr);
        }

        [Fact]
        public void EncryptionAndDecryption_RoundTrip()
        {
            string plain = Convert.ToBase64String(Encoding.Unicode.GetBytes("ETM 30681234"));

            byte[] encrypted = VolCANClass.Encryption(plain, "key");

            // Decryption returns the text whose UTF-16 bytes were Base64-encoded before
            // Encryption.
            Assert.NotEqual(Encoding.Unicode.GetBytes("ETM 30681234"), encrypted);
            Assert.Equal("ETM 30681234", VolCANClass.Decryption(Convert.ToBase64String(encrypted), "key"));
        }
    }
}
