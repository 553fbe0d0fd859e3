/*
 * Simulates the modules that answer frames sent through a J2534 object. Answer first looks for a
 * reply stored by Reply under the channel and bytes 4..7. Otherwise it acts on the command byte at
 * index 5 using a per-module memory and a write pointer. An address command sets the pointer, data
 * commands write at it, and checksum and row reads use it, so the address must come first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using J2534Driver;
using VolCAN;
using Xunit;

[assembly: CollectionBehavior(MaxParallelThreads = 8)]

namespace VolCAN.Tests
{
    // Plays the modules on the device stand-in's bus: set replies per channel and request (bytes 4..7),
    // and a flash memory per module for the ORG / data / checksum / erase / exec / read commands.
    public class Modules
    {
        public const int HsChannel = 1, MsChannel = 2;
        public readonly J2534 Device = new J2534();
        public readonly Dictionary<string, byte[][]> Replies = new Dictionary<string, byte[][]>();
        public readonly string Log = Path.GetTempFileName();
        public int BadReads;
        private readonly Dictionary<byte, byte[]> memory = new Dictionary<byte, byte[]>();
        private readonly Dictionary<byte, int> pointer = new Dictionary<byte, int>();

        public Modules()
        {
            Device.Responder = Answer;
        }

        public VolCANClass Open()
        {
            return new VolCANClass(Device, HsChannel, MsChannel) { LogFileName = Log };
        }

        // A reply frame: no id bytes, then the given bytes from byte 4 on
        public static byte[] R(params byte[] b)
        {
            byte[] frame = new byte[12];
            b.CopyTo(frame, 4);
            return frame;
        }

        public void Reply(int channel, string request, params byte[][] frames)
        {
            // The key is the channel, a colon and four bytes as uppercase hex without dashes. For
            // example, channel 1 with 50 C8 01 00 gives "1:50C80100", which is the same form
            // Answer builds.
            Replies[channel + ":" + request] = frames;
        }

        public byte[] Mem(byte ecu)
        {
            if (!memory.TryGetValue(ecu, out byte[] m))
            {
                // Each module's memory is created zeroed on first use and then kept for later
                // calls.
                memory[ecu] = m = new byte[0x110000];
            }
            return m;
        }

        public List<byte[]> SentOn(int channel, byte b4, byte b5)
        {
            return Device.Sent.Where(s => s.Key == channel && s.Value[4] == b4 && s.Value[5] == b5).Select(s => s.Value).ToList();
        }

        private IEnumerable<byte[]> Answer(int channel, byte[] f)
        {
            if (Replies.TryGetValue(channel + ":" + BitConverter.ToString(f, 4, 4).Replace("-", ""), out byte[][] r))
            {
                return r;
            }
            byte ecu = f[4];
            // Bytes 6..9 are read as a big-endian address, so 00 01 20 00 gives 0x12000.
            int adr = (f[6] << 24) | (f[7] << 16) | (f[8] << 8) | f[9];
            switch (f[5])
            {
                case 0x9C:
                    pointer[ecu] = adr;
                    return new[] { R(ecu, 0x9C, f[6], f[7], f[8], f[9]) };
                case 0xF8:
                    return new[] { R(ecu, 0xF9) };
                case 0xA0:
                    return new[] { R(ecu, 0xA0) };
                case 0xB4:
                    byte sum = 0;
                    // Sums with wrap at 256 from the given address up to the write pointer, and
                    // throws if no address was set for this module.
                    for (int i = adr; i < pointer[ecu]; i++)
                    {
                        sum += Mem(ecu)[i];
                    }
                    return new[] { R(ecu, 0xB1, sum) };
                case 0xBC:
                    byte[] reply = R(ecu, 0xBC);
                    // Copies six bytes from the low 24 bits of the address into the reply,
                    // starting at byte 6.
                    Array.Copy(Mem(ecu), adr & 0xFFFFFF, reply, 6, 6);
                    return new[] { reply };
                case 0x10:
                    List<byte[]> rows = new List<byte[]>();
                    // If byte 6 is 1, one row is returned, and any other value gives 64 rows. Each
                    // row takes 8 bytes and advances the pointer by 8.
                    for (int i = 0; i < (f[6] == 0x01 ? 1 : 64); i++, pointer[ecu] += 8)
                    {
                        byte[] row = new byte[12];
                        Array.Copy(Mem(ecu), pointer[ecu], row, 4, 8);
                        // While BadReads is above zero, byte 4 of every row is inverted. Each
                        // reply sent that way lowers the count by one.
                        row[4] ^= (byte)(BadReads > 0 ? 0xFF : 0);
                        rows.Add(row);
                    }
                    BadReads = Math.Max(0, BadReads - 1);
                    return rows;
            }
            if (f[5] >= 0xA9 && f[5] <= 0xAE)
            {
                // 0xA9..0xAE carry 1 to 6 bytes from byte 6, so 0xAC writes 4 bytes at the pointer
                // and advances it by 4.
                Array.Copy(f, 6, Mem(ecu), pointer[ecu], f[5] - 0xA8);
                pointer[ecu] += f[5] - 0xA8;
            }
            return null;
        }
    }
}
