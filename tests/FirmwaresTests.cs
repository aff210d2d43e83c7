/*
 * Tests Firmwares on synthetic Intel HEX images built by Hex. Record encodes one data record:
 * length, big-endian 16-bit address, type 0, the data and a checksum that makes the byte sum zero.
 * Results are read back through the returned version, BestVersionAvailableFor, and the debug
 * TextBox text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace SerialFirmwareUpdater.Tests
{
    public class FirmwaresTests
    {
        static string Record(int addr, byte[] data)
        {
            // Only the low 16 bits of the address are kept, since no extended-address records are
            // written.
            List<byte> b = new List<byte> { (byte)data.Length, (byte)(addr >> 8), (byte)addr, 0 };
            b.AddRange(data);
            // For the version byte 3 at 0x1800, the bytes 01 18 00 00 03 sum to 0x1C, so the
            // checksum is 0xE4.
            return ":" + string.Concat(b.Select(x => x.ToString("X2"))) + ((byte)-b.Sum(x => x)).ToString("X2") + "\n";
        }

        // page 0 blank unless left out, the version byte at 0x1800, 16 bytes at each extra address
        public static byte[] Hex(byte version, bool page0, params int[] extra)
        {
            StringBuilder sb = new StringBuilder("a comment line, skipped\n");
            // 0x400 / 32 gives 32 records of 0xFF, 1024 bytes in all.
            for (int a = 0; page0 && a < 0x400; a += 32)
            {
                sb.Append(Record(a, Enumerable.Repeat((byte)0xff, 32).ToArray()));
            }
            foreach (int a in extra)
            {
                sb.Append(Record(a, new byte[16]));
            }
            sb.Append(Record(0x1800, new byte[] { version }));
            // End-of-file record; its checksum 0xFF cancels the type byte 0x01.
            sb.Append(":00000001FF\n");
            return Encoding.ASCII.GetBytes(sb.ToString());
        }

        [Fact]
        public void ModelAndHwRevAreSplitAtTheUnderscore()
        {
            Firmwares fw = new Firmwares();
            // The returned value is the version read from the image.
            Assert.Equal(3, fw.AddNewEntryFromData("EP356_C", Hex(3, true)));
            Assert.Equal(3, fw.BestVersionAvailableFor("EP356", "C"));
            Assert.Equal(0, fw.BestVersionAvailableFor("EP356", ""));
            // The full resource name used as a model matches nothing, and 0 means that no firmware
            // was found.
            Assert.Equal(0, fw.BestVersionAvailableFor("EP356_C", ""));
        }

        [Fact]
        public void OnlyAHigherVersionReplacesTheEntry()
        {
            Firmwares fw = new Firmwares();
            fw.AddNewEntryFromData("EP352", Hex(2, true));
            // A lower version leaves the v2 entry in place.
            fw.AddNewEntryFromData("EP352", Hex(1, true));
            Assert.Equal(2, fw.BestVersionAvailableFor("EP352", ""));
            fw.AddNewEntryFromData("EP352", Hex(3, true));
            Assert.Equal(3, fw.BestVersionAvailableFor("EP352", ""));
        }

        [Fact]
        public void TheProtectedWindowIsNotLoaded()
        {
            TextBox debug = new TextBox();
            Firmwares fw = new Firmwares(debug);
            // 1024 + 16 + 1 = 1041 bytes; the records at 0x800 and 0x17F0 lie inside the window
            // and add none.
            fw.AddNewEntryFromData("EP352", Hex(1, true, 0x7f0, 0x800, 0x17f0));
            // page 0, the 16 bytes below 0x800 and the version byte; none of 0x800-0x17FF
            Assert.Contains("HEX processing complete, 1041 bytes used", debug.Text);
        }

        [Fact]
        public void FirmwareFailingTheSafetyChecksIsNotOffered()
        {
            TextBox debug = new TextBox();
            Firmwares fw = new Firmwares(debug);
            fw.AddNewEntryFromData("EP352", Hex(1, true));
            // Without page 0 this image is rejected, so v1 stays the best version.
            fw.AddNewEntryFromData("EP352", Hex(2, false));
            Assert.Contains("Page 0 not as expected (1).  Stopping.", debug.Text);
            Assert.Equal(1, fw.BestVersionAvailableFor("EP352", ""));
        }
    }
}
