/*
 * Turns firmware in Intel HEX text into a paged update image for each device model and hardware
 * revision, and writes it to a device over a serial port. Each HEX file goes through ProcessHex,
 * DoSafetyChecks and MakeImage before it becomes an Entry; only the newest Entry per
 * model/revision is kept. GetDeviceVersionFromDevice asks a device for its version, and
 * UpdateToBest opens the port and runs UpdateDevice. UpdateDevice puts the device into firmware
 * mode, compares versions and checksums, sends the image in 128-byte chunks, checks again and asks
 * the device to reprogram and reboot. Serial ports are cached per name, and log text goes to an
 * optional TextBox on the GUI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO.Ports;
using System.IO;
using System.Threading;
using System.Drawing;

namespace SerialFirmwareUpdater
{
    public class Firmwares
    {
        /// <summary>
        /// One firmware build for a model/revision pair: the raw HEX bytes, a 1 MiB memory map
        /// built from them, the paged upload image and that image's checksum.
        /// </summary>
        private class Entry
        {
            /// <summary>
            /// 0x1800 is the first address after the skipped 0x800..0x17FF window in ProcessHex, so
            /// the version byte is always kept in Mem.
            /// </summary>
            public const int kVerByteAt = 0x1800;
            public string DeviceModel, HWRev;
            public byte[] fwHex;
            public byte[] Mem;
            public bool[] MemUsed;
            /// <summary>
            /// Upload image: a 9-byte header and then one record per used 2 KiB page; MakeImage
            /// fills it.
            /// </summary>
            public byte[] Image;
            /// <summary>
            /// Write cursor into Image while it is being built; afterwards it is the total image
            /// length, header included.
            /// </summary>
            public uint ImageP;
            /// <summary>
            /// Read from the memory map, so it is 0 until ProcessHex has built Mem.
            /// </summary>
            public byte Version
            {
                get
                {
                    if (Mem != null && Mem.Length > kVerByteAt)
                    {
                        return Mem[kVerByteAt];
                    }
                    return 0;
                }
            }
            public CheckSummer csum;

            public Entry(string device, string hwRev)
            {
                DeviceModel = device;
                HWRev = hwRev;
            }
        }

        /// <summary>
        /// Cleared when UpdateDevice starts and checked after each written chunk, so it only has an
        /// effect when another thread sets it during an update.
        /// </summary>
        public bool Cancel;
        public delegate void ProgressDel(int percent);

        /// <summary>
        /// Holds at most one entry per model/revision pair once AddNewEntryFromData has run,
        /// because a newer version replaces the older one; guarded by locking the list itself.
        /// </summary>
        List<Entry> Entries = new List<Entry>();
        List<string> AlreadyDownloading = new List<string>();
        /// <summary>
        /// One SerialPort object per port name, made on first request and reused after that, so
        /// every open, read and close for a name acts on the same object.
        /// </summary>
        Dictionary<string, SerialPort> Ports = new Dictionary<string, SerialPort>();
        TextBox txtDebug;

        /// <summary>
        /// Locks the dictionary so that two threads asking for the same name get the same object.
        /// </summary>
        SerialPort SPFor(string port)
        {
            lock (Ports)
            {
                if (Ports.ContainsKey(port)) { return Ports[port]; }
                SerialPort ret = new SerialPort();
                Ports.Add(port, ret);
                return ret;
            }
        }


        public Firmwares()
        {
            // for testing purposes...
            txtDebug = null;
        }

        public Firmwares(TextBox debug)
        {
            txtDebug = debug;
        }

        /// <summary>
        /// Returns the space-split reply to the "version" command, or null on any failure; the port
        /// is closed before each return inside the try.
        /// </summary>
        public string[] GetDeviceVersionFromDevice(string port)
        {
            try
            {
                if (!OpenPort(port))
                {
                    return null;
                }
                Say("Determine device type and version");
                SerialPort sp = SPFor(port);
                // Makes up to four attempts, pausing 250 ms between attempts whose reply is not in
                // the expected shape.
                int tries = 4;
                string res = "";
                while (tries-- > 0)
                {
                    try
                    {
                        // Two bare carriage returns end any half-typed line on the device; the
                        // sleep and read loop then discard whatever it printed back.
                        Send(sp, "");
                        Send(sp, "");
                        Thread.Sleep(250);
                        while (sp.BytesToRead > 0)
                        {
                            sp.ReadExisting();
                            Thread.Sleep(50);
                        }
                    }
                    catch (Exception exc)
                    {
                        Say("Exception (1): " + exc.Message + ": Close serial port " + port);
                        sp.Close();
                        return null;
                    }
                    try
                    {
                        // The device echoes the command first, so the first ReadLine gets the echo
                        // and the second gets the reply; each read can time out after the 2 s set
                        // by OpenPort.
                        Send(sp, "version");
                        sp.ReadLine(); // echo of version request
                        res = sp.ReadLine(); // "version is"
                    }
                    catch (Exception exc)
                    {
                        Say("Exception (2): " + exc.Message + ": Close serial port " + port);
                        sp.Close();
                        return null;
                    }

                    Say("Got '" + res + "'");
                    string[] vers = res.Split(' ');
                    // A reply is accepted when it has three or four space-separated parts and the
                    // first is "Version", e.g. "Version 7 x" gives three parts.
                    if ((vers.Length == 3 || vers.Length == 4) && vers[0].Trim() == "Version")
                    {
                        // got a hit (to report back up)
                        Say("Version done, close serial port " + port);
                        sp.Close();
                        return vers;
                    }
                    Thread.Sleep(250);
                }
                Say("Did not get expected response to version query.");
                sp.Close();
            }
            catch(Exception exc)
            {
                Say("Couldn't get version from device " + port + " " + exc.Message);
            }
            return null;
        }

        /// <summary>
        /// Builds an Entry from HEX data and keeps it only if it is newer than the stored entry for
        /// the same model/revision; returns the parsed version, or 0 when the HEX is rejected.
        /// </summary>
        public int AddNewEntryFromData(string device, byte[] data)
        {
            // device, if it has an '_' in it, will be
            //   the device model / hw_rev
            int us = device.IndexOf("_");
            string hwRev; 
            // Splits at the first underscore: "Model_B2" gives model "Model" and revision "B2",
            // and a name without an underscore gets an empty revision.
            if (us != -1)
            {
                hwRev = device.Substring(us + 1);
                device = device.Substring(0, us);
            }
            else
            {
                hwRev = "";
            }


            Entry ent = new Entry(device, hwRev);
            ent.fwHex = data;
            if (!ProcessHex(ent))
            {
                // no image was made: offering it would replace a good entry and break the update
                return 0;
            }
            lock (Entries)
            {
                Entry m = BestEntryFor(device, hwRev);
                // Strictly newer only: at an equal version the stored entry stays and the new one
                // is dropped, though its version is still returned.
                if (m == null || ent.Version > m.Version)
                {
                    if (m != null) { Entries.Remove(m); }
                    Entries.Add(ent);
                }
            }
            return ent.Version;
        }

        public void DumpEntries()
        {
            lock (Entries)
            {
                foreach (Entry e in Entries)
                {
                    Say("Firmware for " + e.DeviceModel + ((e.HWRev == "") ? "" : " HW rev " + e.HWRev) + ": v" + e.Version);
                }
            }
        }

        /// <summary>
        /// 0 means no usable firmware is held for that model/revision.
        /// </summary>
        public int BestVersionAvailableFor(string deviceType, string hwRev)
        {
            
            lock (Entries)
            {
                Entry be = BestEntryFor(deviceType, hwRev);
                return (be == null) ? 0 : be.Version;
            }
            
        }

        /// <summary>
        /// Returns the version written, or 0 when there is no entry, the port won't open or the
        /// update failed; no confirmation is asked.
        /// </summary>
        public int UpdateToBest(string deviceType, string hwRev, string port, ProgressDel del)
        {
            Entry be = BestEntryFor(deviceType, hwRev);
            if (be == null)
            {
                return 0;
            }
            // insist on opening the port exactly as expected... may learn to improve this...
            if (!OpenPort(port))
            {
                return 0;
            }
            bool ok = false;
            try
            {
                // Exceptions from the serial exchange, such as read timeouts, end up here, so the
                // port is still closed below.
                ok = UpdateDevice(SPFor(port), be, deviceType, hwRev, del, false);
            }
            catch (Exception exc)
            {
                Say("Couldn't update device " + port + " " + exc.Message);
            }
            Say("Update done, close serial port " + port);
            SPFor(port).Close();
            return (ok) ? be.Version : 0;
        }

        /// <summary>
        /// Picks the highest version for an exact model and revision match; because the search
        /// starts at 0, an entry whose version byte is 0 is never returned.
        /// </summary>
        private Entry BestEntryFor(string device, string rev)
        {
            int bestVersion = 0;
            Entry bestEntry = null;
            lock (Entries)
            {
                foreach (Entry e in Entries.FindAll(
                    (Entry x) =>
                    {
                        return x.DeviceModel == device && x.HWRev == rev;
                    }))
                {
                    if (e.Version > bestVersion)
                    {
                        bestVersion = e.Version;
                        bestEntry = e;
                    }
                }
            }

            return bestEntry;
        }

        /// <summary>
        /// Appends a line to the debug box and scrolls it to the end; it does nothing when the
        /// object was built without a box.
        /// </summary>
        private void Say(string s)
        {
            if (txtDebug == null)
            {
                // testing?
                return;
            }
            if (txtDebug.InvokeRequired)
            {
                // called from an UpdateTarget's worker thread: the box belongs to the GUI thread
                txtDebug.BeginInvoke(new Action<string>(Say), s);
                return;
            }
            // Update forces a repaint at once, so the log stays visible during long blocking
            // serial work on the GUI thread.
            txtDebug.Text += (s + "\r\n");
            txtDebug.SelectionStart = txtDebug.Text.Length;
            txtDebug.ScrollToCaret();
            txtDebug.Update();
        }

        /// <summary>
        /// Rejects an image unless bytes 0..510 and 520..1022 of page 0 and the version byte were
        /// all set by the HEX data; bytes 511..519 are not tested.
        /// </summary>
        private bool DoSafetyChecks(Entry ent)
        {
            /*
             * This will help defend us against builds with settings for old bootloaders
             * and help with makign sure that the build process didn't break somewhere
             */

            bool good = true;
            // Stops at the first unset byte; one gap in either range fails the whole check.
            for (int i = 0; i < 511; i++)
            {
                if (!ent.MemUsed[i])
                {
                    good = false;
                    break;
                }

            }
            for (int i = 520; i < 1023; i++)
            {
                if (!ent.MemUsed[i])
                {
                    good = false;
                    break;
                }
            }
            if (!good)
            {
                Say("Page 0 not as expected (1).  Stopping.");
                return false;
            }
            // The version byte must come from the HEX file, since Entry.Version would otherwise
            // read the 0xff fill.
            if (ent.MemUsed[Entry.kVerByteAt])
            {
                Say("Version byte OK : " + ent.Mem[Entry.kVerByteAt]);
            }
            else
            {
                Say("Version byte missing");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Parses the Intel HEX text into ent.Mem, checks its size and the safety rules, then
        /// builds the upload image; false means the entry must not be used.
        /// </summary>
        private bool ProcessHex(Entry ent)
        {
            // 1 MiB map filled with 0xff, and MemUsed marks which bytes the HEX data actually set;
            // MakeImage later uses that to skip empty pages.
            ent.Mem = new byte[1 << 20];
            ent.MemUsed = new bool[ent.Mem.Length];
            for (int i = 0; i < ent.Mem.Length; i++)
            {
                ent.Mem[i] = 0xff;
                ent.MemUsed[i] = false;
            }

            MemoryStream ms = new MemoryStream(ent.fwHex);
            StreamReader sr = new StreamReader(ms);
            Say("Processing firmware HEX data");

            string line;
            ushort extendedAddr = 0;
            long memUsed = 0;
            bool done = false;

            Say("Protecting " + (2 * 1024).ToString("x") + " to " + (1024 * 6 - 1).ToString("x"));

            // Lines that don't start with ':' are skipped, and reading stops at the end-of-file
            // record or the end of the text.
            while (!done && (line = sr.ReadLine()) != null)
            {
                if (line.Length == 0 || line[0] != ':')
                {
                    continue;
                }
                // ':'
                // 1 length
                // 2 address
                // 1 type
                // length
                // checksum
                int len = int.Parse(line.Substring(1, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                uint addr = uint.Parse(line.Substring(3, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                int type = int.Parse(line.Substring(7, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                // The data field runs from index 9 up to the last two characters, which hold the
                // record checksum and are left out.
                string data = line.Substring(9, line.Length - 11);

                switch (type)
                {
                    case (0x1):
                        done = true;
                        break;
                    // For types 2, 3 and 5, continue moves on to the next HEX line, as break
                    // would, since nothing follows the switch.
                    case (0x2):
                        continue;
                    case (0x3):
                        continue;
                    // Extended linear address record: its 16-bit value becomes the upper half of
                    // the addresses in the data records after it.
                    case (0x4):
                        extendedAddr = ushort.Parse(data, System.Globalization.NumberStyles.AllowHexSpecifier);
                        break;
                    case (0x5):
                        continue;

                    case (0x0):
                        {
                            // extended address ('X' marks spot)
                            //  LLAAAATT
                            //  AAAAAAXX
                            uint xaddr = addr;
                            // E.g. extendedAddr 0x0001 and record address 0x2000 give 0x12000.
                            xaddr += (uint)extendedAddr << 16;
                            for (int d = 0; d < data.Length; d += 2)
                            {
                                // Bytes aimed at 0x800..0x17FF are dropped but still advance the
                                // address, so that window keeps its 0xff fill and MemUsed stays
                                // false there.
                                if (xaddr < (2 * 1024) || xaddr > (1024 * 6 - 1))
                                {
                                    ent.Mem[xaddr] = byte.Parse(data.Substring(d, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                                    ent.MemUsed[xaddr] = true;
                                    memUsed++;
                                }
                                xaddr++;
                            }
                        }
                        break;

                }

            }

            sr.Close();

            Say("HEX processing complete, " + memUsed + " bytes used");
            // The limit is 131072 - 2048 - 1024 = 128000 bytes actually set, counted after the
            // skipped window is taken out.
            if (memUsed > (1024 * 1024 / 8 - 2 * 1024 - 1 * 1024))
            {
                Say("ERROR: Firmware too large - exceeds 128K");
                return false;
            }

            if (!DoSafetyChecks(ent))
            {
                // Clears the raw HEX on a failed safety check; the size check above leaves it in
                // place.
                ent.fwHex = null;
                return false;
            }
            
            return MakeImage(ent);
        }

        /// <summary>
        /// Adds one record for the range from..to-1 if any byte in it is set, returning true for an
        /// unused range; it fails only when the range crosses a 2 KiB page boundary.
        /// </summary>
        bool AddPageToImage(Entry ent, uint from, uint to)
        {
            // Masking off the low 11 bits gives the page start: from 0x1800 and to 0x2000 both
            // give 0x1800, so that range is accepted.
            if ((from & ~(0x7ff)) != ((to - 1) & ~(0x7ff)))
            {
                Say("start and end not in same page : " + (from).ToString("x") + " " + (to - 1).ToString("x"));
                return false;
            }

            bool used = false;
            for (uint i = from; i < to; i++)
            {
                if (ent.MemUsed[i])
                {
                    used = true;
                    break;
                }
            }
            // Unused pages add nothing, so the image holds only pages that carry firmware data.
            if (!used)
            {
                // NOP!
                return true;
            }

            uint start = from;
            uint end = to - 1;
            uint len = end - start + 1;

            // Record layout: a marker byte 1, the start address as 4 big-endian bytes, the length
            // as 4 big-endian bytes, then the page bytes, including any 0xff fill.
            ent.Image[ent.ImageP++] = 1;
            ent.Image[ent.ImageP++] = (byte)((start >> (8 * 3)) & 0xff);
            ent.Image[ent.ImageP++] = (byte)((start >> (8 * 2)) & 0xff);
            ent.Image[ent.ImageP++] = (byte)((start >> (8 * 1)) & 0xff);
            ent.Image[ent.ImageP++] = (byte)((start >> (8 * 0)) & 0xff);
            ent.Image[ent.ImageP++] = (byte)((len >> (8 * 3)) & 0xff);
            ent.Image[ent.ImageP++] = (byte)((len >> (8 * 2)) & 0xff);
            ent.Image[ent.ImageP++] = (byte)((len >> (8 * 1)) & 0xff);
            ent.Image[ent.ImageP++] = (byte)((len >> (8 * 0)) & 0xff);

            // The whole page is copied, so a record is always 9 + 2048 = 2057 bytes for the full
            // pages MakeImage passes.
            Array.Copy(ent.Mem, start, ent.Image, ent.ImageP, len);
            ent.ImageP += len;

            return true;
        }

        /// <summary>
        /// Builds the image: the records for pages from 0x800 upward, then page 0 last, then the
        /// header at bytes 0..8 with the version, total length and checksum.
        /// </summary>
        bool MakeImage(Entry ent)
        {
            ent.Image = new byte[128 * 1024];

            // Records start at offset 9; with three used pages ImageP ends at 9 + 3 × 2057 = 6180.
            ent.ImageP = 9; // leave space for header

            // write the image
            for (uint i = 2 * 1024; i < ent.Mem.Length; i += 2 * 1024)
            {
                // The pages at 0x800 and 0x1000 fall inside the window ProcessHex skips and so add
                // nothing, while the page at 0x1800 always holds the version byte.
                if (!AddPageToImage(ent, i, i + 2 * 1024))
                {
                    return false;
                }
            }
            // Page 0 comes after all the other pages, so it is the last record the device
            // receives.
            if (!AddPageToImage(ent, 0, 2 * 1024))
            {
                return false;
            }

            // write header
            ent.Image[0] = 0x46;
            ent.Image[1] = 0x31;
            ent.Image[2] = ent.Mem[Entry.kVerByteAt];
            // Bytes 3..6 hold the total image length in big-endian order, header included, e.g.
            // 6180 is written as 00 00 18 24.
            ent.Image[3] = (byte)((ent.ImageP >> (8 * 3)) & 0xff);
            ent.Image[4] = (byte)((ent.ImageP >> (8 * 2)) & 0xff);
            ent.Image[5] = (byte)((ent.ImageP >> (8 * 1)) & 0xff);
            ent.Image[6] = (byte)((ent.ImageP >> (8 * 0)) & 0xff);

            // start and end are necessary because of ImageP at head of data
            ent.csum = new CheckSummer();
            ent.csum.Process(ent.Image, 9, ent.ImageP - 9);

            ushort sum = ent.csum.sum;
            Say("Checksum is 0x" + sum.ToString("x") + " for " + ent.ImageP + " bytes");

            // The 16-bit checksum goes big-endian into bytes 7 and 8; UpdateDevice compares the
            // device's stored and calculated checksums with this same value.
            ent.Image[7] = (byte)((sum >> 8) & 0xff);
            ent.Image[8] = (byte)((sum >> 0) & 0xff);

            return true;

        }

        /// <summary>
        /// Busy-waits until the integer Milliseconds part of the elapsed time is no longer 0, which
        /// is about one millisecond.
        /// </summary>
        private void ZZZ()
        {
            // give the USB/serial converters a little rest between bytes...
            DateTime start = DateTime.Now;
            TimeSpan diff;
            do
            {
                DateTime finish = DateTime.Now;
                diff = finish.Subtract(start);

            } while (diff.Milliseconds < 0.100);
        }

        /// <summary>
        /// Writes one byte at a time and pauses after each byte whose index is a multiple of 3,
        /// counted from the start of the array, not from start.
        /// </summary>
        private void Send(SerialPort sp, byte[] b, int start, int length)
        {
            for (int i = start; i < start + length; i++)
            {
                sp.Write(b, i, 1);
                if (i % 3 == 0)
                {
                    ZZZ();
                }
            }
        }

        private void Send(SerialPort sp, byte[] b)
        {
            Send(sp, b, 0, b.Length);
        }

        /// <summary>
        /// Sends a text command one character at a time, pausing at indexes 0, 3, 6 and so on, then
        /// ends the line with a carriage return.
        /// </summary>
        private void Send(SerialPort sp, string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                sp.Write(s.Substring(i, 1));
                if (i % 3 == 0)
                {
                    ZZZ();
                }
            }
            sp.Write("\r");
            ZZZ();
        }

        /// <summary>
        /// Reads until the wanted character arrives and logs the text before each carriage return
        /// as a line; the 10 s timeout lasts only for this wait.
        /// </summary>
        private void WaitFor(SerialPort sp, char what)
        {
            int oldTimeout = sp.ReadTimeout;
            sp.ReadTimeout = 10000; // programming can take a while!

            string prev = "";
            while (true)
            {
                // ReadByte throws TimeoutException if nothing arrives within 10 s, and that ends
                // the whole update attempt.
                char c = (char)sp.ReadByte();
                if (c == what)
                {
                    break;
                }
                if (c == '\r')
                {
                    Say(prev);
                    prev = "";
                }
                else if (c == '\n')
                {
                    // pass
                }
                else
                {
                    prev += c;
                }
            }

            sp.ReadTimeout = oldTimeout;
        }

        /// <summary>
        /// The numeric values are sent as the last byte of every 6-byte command header, so their
        /// order must match what the device expects.
        /// </summary>
        enum Command
        {
            opWrite = 0,
            opRead,
            opExitFWMode,
            opCheckSumsAndVersions,
            opErase,
            opCheckProgramStatus,
            opMarkForReprogramAndReboot,
        };

        void SendCommand(SerialPort sp, Command c)
        {
            SendCommand(sp, c, 0, 0, null);
        }

        /// <summary>
        /// Sends a 6-byte header: a 4-byte big-endian address, a length byte and the command byte;
        /// with data, it then sends len bytes of data starting at offset addr.
        /// </summary>
        void SendCommand(SerialPort sp, Command c, uint addr, byte len, byte[] data)
        {
            byte[] buf = new byte[ 4 + 1 + 1];
            int p = 0;
            buf[p++] = (byte)((addr >> (8 * 3)) & 0xff);
            buf[p++] = (byte)((addr >> (8 * 2)) & 0xff);
            buf[p++] = (byte)((addr >> (8 * 1)) & 0xff);
            buf[p++] = (byte)((addr >> (8 * 0)) & 0xff);
            buf[p++] = len;
            buf[p++] = (byte)c;
            Send(sp, buf);
            // For opWrite, addr is both the offset into the image being sent and the address given
            // to the device, so image byte 0 goes to device offset 0.
            if (len > 0 && data != null)
            {
                Send(sp, data, (int)addr, len);
            }
        }

        /// <summary>
        /// Parses the device's 10-byte status reply: a 4-byte big-endian length, stored and
        /// calculated 16-bit checksums, then the running and stored version bytes.
        /// </summary>
        class VerResponse
        {
            public byte StoredFWVer, RunningFWVer;
            public uint Length;
            public ushort CheckSumStored, CheckSumCalc;

            public VerResponse(SerialPort sp)
            {
                byte[] c = new byte[10];
                for (int i = 0; i < 10; i++)
                {
                    c[i] = (byte)(sp.ReadByte());
                }
                Length = (uint)((c[0] << 24) | (c[1] << 16) | (c[2] << 8) | c[3]);
                CheckSumStored = (ushort)((c[4] << 8) | c[5]);
                CheckSumCalc = (ushort)((c[6] << 8) | c[7]);
                RunningFWVer = c[8];
                StoredFWVer = c[9];
            }
            public string Info()
            {
                return "Running version " + RunningFWVer + ", stored version " + StoredFWVer + ", length " + Length + ", checksums " + CheckSumStored.ToString("x") + "/" + CheckSumCalc.ToString("x") + " (stored/calculated)";
            }
        };

        /// <summary>
        /// Two-byte write acknowledgement; OK only when both the validity byte and the result byte
        /// are 1.
        /// </summary>
        class ProgramResponse
        {
            bool ProgrammingOK;
            bool ProgrammingOKValid;

            public bool OK { get { return ProgrammingOKValid && ProgrammingOK; } }

            public ProgramResponse(SerialPort sp)
            {
                ProgrammingOKValid = (sp.ReadByte() == 1);
                ProgrammingOK = (sp.ReadByte() == 1);
            }
        };

        /// <summary>
        /// Returns True if the update happened without a problem.
        /// False if just failure.
        /// Mostly does its thing via Say(...)
        /// </summary>
       private bool UpdateDevice(SerialPort sp, Entry ent, string deviceName, string hwRev, ProgressDel del, bool askConfirmation)
        {
            // No memory map means ProcessHex never ran for this entry.
            if (ent.Mem == null)
            {
                return false;
            }
            // Reset here, so a Cancel set before this call is ignored.
            Cancel = false;

            if (ent.DeviceModel != deviceName || ent.HWRev != hwRev)
            {
                // internal failure!
                return false;
            }

            Say("Updating " + deviceName);
            Say("Put device into firmware mode");

            // The device echoes the command and answers with one line; both are read here.
            Send(sp, "_firmware");
            Say("< " + sp.ReadLine());
            Say("< " + sp.ReadLine());

            Say("Checking version and checksum on device");
            // The first status query shows what the device runs and what image it already holds,
            // which decides whether writing is needed.
            SendCommand(sp, Command.opCheckSumsAndVersions);
            WaitFor(sp, '>');
            VerResponse b = new VerResponse(sp);
            Say(b.Info());

            // A device already at or above this version is left as it is: the user is told and the
            // device leaves firmware mode.
            if (b.RunningFWVer >= ent.Version)
            {
                string msg = "Device on " + sp.PortName + " - " + deviceName + " (v" + b.RunningFWVer + "), is already up-to-date or newer than server version (v" + ent.Version + ").";
                Say(msg);
                MessageBox.Show(msg, "Firmware Updater", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

                Say("Exiting firmware mode");
                SendCommand(sp, Command.opExitFWMode);
                return false;
            }



            // do some actual writing
            if (b.StoredFWVer != ent.Version || b.CheckSumCalc != ent.csum.sum)
            {
                // UpdateToBest passes false, so no confirmation is asked on that path.
                if (askConfirmation)
                {
                    if (MessageBox.Show("Update your \"" + deviceName + "\" on " + sp.PortName + " to the latest firmware (v" + ent.Version + ")?  This will take several minutes.", "Firmware Updater", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                    {
                        Say("User requested abort");
                        Say("Exiting firmware mode");
                        SendCommand(sp, Command.opExitFWMode);
                        return false;
                    }
                }
                #region Write the firmware

                // The device already holds this image if its stored version and calculated
                // checksum match, and then writing is skipped and the final check runs at once.
                uint addr = 0;
                uint remain = ent.ImageP;
                int percent = -1;
                while (remain > 0)
                {
                    // Chunks are 128 bytes, which fits the single length byte; the last chunk
                    // carries what is left.
                    uint amt = (remain > 128) ? 128 : remain;
                    SendCommand(sp, Command.opWrite, addr, (byte)amt, ent.Image);
                    addr += amt;
                    remain -= amt;

                    if (del != null)
                    {
                        // Whole percent after each chunk, reported only when it changes: with
                        // ImageP 6180 the first chunk gives 100 × 128 / 6180 = 2.
                        int p = (int)(100 * addr / ent.ImageP);
                        if (p != percent)
                        {
                            del(p);
                            percent = p;
                        }
                    }

                    // Each chunk waits for the '>' prompt and a two-byte acknowledgement before
                    // the next is sent, so chunks never overlap.
                    WaitFor(sp, '>');
                    ProgramResponse ret = new ProgramResponse(sp);
                    if (!ret.OK)
                    {
                        Say("Programming failure");
                        Say("Exiting firmware mode");
                        SendCommand(sp, Command.opExitFWMode);
                        return false;
                    }

                    if (Cancel)
                    {
                        Say("Cancelled");
                        Say("Exiting firmware mode");
                        SendCommand(sp, Command.opExitFWMode);
                        return false;
                    }
                }
                #endregion

                // A second status query after writing gets fresh checksums and versions for the
                // final check below.
                SendCommand(sp, Command.opCheckSumsAndVersions);
                WaitFor(sp, '>');
                b = new VerResponse(sp);
                Say(b.Info());
            }

            // check some facts...
            if (b.CheckSumCalc != ent.csum.sum || b.CheckSumStored != ent.csum.sum || b.StoredFWVer != ent.Version)
            {
                Say("Checksum mismatch");
                Say("Exiting firmware mode");
                SendCommand(sp, Command.opExitFWMode);
                return false;
            }

            // Both checksums and the stored version must match the entry to get this far.
            Say("All ok.  Reprogramming and restarting device now...");
            SendCommand(sp, Command.opMarkForReprogramAndReboot);
            // The device prints its restart output; lines are logged until 3 s pass with nothing,
            // and that timeout is the normal way out of the loop.
            sp.ReadTimeout = 3000;
            try
            {
                while (true)
                {
                    string s = sp.ReadLine();
                    Say(s);
                }
            }
            catch (TimeoutException)
            {
                // pass
            }
            return true;
        }

        /// <summary>
        /// Reconfigures the cached port for this name, closing it first if it is open, and reports
        /// failure to open as false instead of an exception.
        /// </summary>
        private bool OpenPort(string port)
        {
            SerialPort sp = SPFor(port);
            Say("Open serial port " + port);
            if (sp.IsOpen)
            {
                sp.Close();
            }
            // ReadLine splits on carriage return alone, matching the line ends Send uses; a 2 s
            // read timeout bounds each wait for a reply.
            sp.NewLine = "\r";
            sp.PortName = port;
            sp.BaudRate = 115200;
            sp.Parity = Parity.None;
            sp.DataBits = 8;
            sp.StopBits = StopBits.One;
            sp.Handshake = Handshake.None;
            sp.ReadTimeout = 2000;
            try
            {
                sp.Open();
            }
            catch (Exception exc)
            {
                // cannot reach device
                Say("Couldn't open serial port: " + exc.Message);
                return false;
            }

            return true;
        }



    }
}
