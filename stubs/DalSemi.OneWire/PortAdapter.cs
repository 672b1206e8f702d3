// Stand-in for the DS9490 USB 1-Wire adapter of the vendor API, with the keys touched to it.
// The bus is a folder: each file named by 16 hex digits is a device, its name the ROM printed
// last byte first (family code last), its bytes the key's memory from address 0 (0xFF past the end).
// Reset, PutByte and DataBlock carry the memory commands: 0xCC skip ROM, 0xF0 read memory,
// 0x0F write scratchpad, 0xAA read scratchpad, 0x55 copy scratchpad. Without the folder (the reader
// pulled out) the search and these commands fail.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace DalSemi.OneWire.Adapter
{
    public enum OWSpeed
    {
        SPEED_REGULAR
    }

    public class PortAdapter : IDisposable
    {
        private readonly string bus;
        private readonly object exclusive = new object();
        private bool disposed;

        private string[] devices = new string[0];
        private int nextDevice;

        // The transaction since the last Reset: -1 waits for the ROM command, then bytes of the memory command.
        private int position = -1;
        private string selected;
        private byte[] memory;
        private byte command;
        private int address;

        private readonly byte[] scratchpad = new byte[32];
        private byte ta1, ta2, endOffset;

        internal PortAdapter(string bus)
        {
            this.bus = bus;
        }

        public OWSpeed Speed { get; set; }

        public void SetSearchAllDevices() { }

        public void TargetAllFamilies() { }

        public void BeginExclusive(bool blocking)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(PortAdapter));
            }
            Monitor.Enter(exclusive);
        }

        public void EndExclusive()
        {
            Monitor.Exit(exclusive);
        }

        public bool GetFirstDevice(byte[] buff, int offset)
        {
            devices = Devices();
            nextDevice = 0;
            return GetNextDevice(buff, offset);
        }

        public bool GetNextDevice(byte[] buff, int offset)
        {
            if (nextDevice >= devices.Length)
            {
                return false;
            }
            string name = devices[nextDevice++];
            for (int i = 0; i < 8; i++)
            {
                buff[offset + i] = Convert.ToByte(name.Substring(14 - 2 * i, 2), 16);
            }
            return true;
        }

        private string[] Devices()
        {
            if (!Directory.Exists(bus)) //The reader was pulled out
            {
                throw new IOException("Adapter error: bus folder '" + bus + "' not found");
            }
            return Directory.GetFiles(bus).Select(Path.GetFileName)
                .Where(name => Regex.IsMatch(name, "^[0-9A-Fa-f]{16}$"))
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        public void Reset()
        {
            position = -1;
            selected = null;
        }

        public void PutByte(int value)
        {
            Exchange((byte)value);
        }

        public void DataBlock(byte[] block, int off, int len)
        {
            for (int i = off; i < off + len; i++)
            {
                block[i] = Exchange(block[i]);
            }
        }

        // One byte each way: the host's byte comes back as written, and where the key answers a
        // 0xFF sent comes back as the key's byte (the line is pulled low by either side).
        private byte Exchange(byte sent)
        {
            if (position < 0)
            {
                position = 0;
                string first = Devices().FirstOrDefault();
                if (sent == 0xCC && first != null) //SKIP ROM: the only device answers
                {
                    selected = Path.Combine(bus, first);
                    memory = File.ReadAllBytes(selected);
                }
                return sent;
            }
            if (selected == null)
            {
                return sent;
            }
            int pos = position++;
            if (pos == 0)
            {
                command = sent;
                return sent;
            }
            switch (command)
            {
                case 0xF0: //Read memory: TA1 TA2, then memory from that address
                    if (pos <= 2)
                    {
                        address = pos == 1 ? sent : address | sent << 8;
                        return sent;
                    }
                    int at = address + pos - 3;
                    return (byte)(sent & (at < memory.Length ? memory[at] : 0xFF));
                case 0x0F: //Write scratchpad: TA1 TA2, then data from the address's offset
                    if (pos == 1) ta1 = sent;
                    else if (pos == 2) ta2 = sent;
                    else if ((ta1 & 0x1F) + pos - 3 < scratchpad.Length)
                    {
                        endOffset = (byte)((ta1 & 0x1F) + pos - 3);
                        scratchpad[endOffset] = sent;
                    }
                    return sent;
                case 0xAA: //Read scratchpad: TA1 TA2 E/S, the data up to E/S, then 0xFF
                    int offset = (ta1 & 0x1F) + pos - 4;
                    byte answer = pos == 1 ? ta1 : pos == 2 ? ta2 : pos == 3 ? endOffset : offset <= endOffset ? scratchpad[offset] : (byte)0xFF;
                    return (byte)(sent & answer);
                case 0x55: //Copy scratchpad, authorised by TA1 TA2 E/S as read back
                    if (sent != (pos == 1 ? ta1 : pos == 2 ? ta2 : endOffset))
                    {
                        selected = null;
                    }
                    else if (pos == 3)
                    {
                        CopyScratchpad();
                    }
                    return sent;
            }
            return sent;
        }

        private void CopyScratchpad()
        {
            int start = ta1 | ta2 << 8;
            int length = endOffset - (ta1 & 0x1F) + 1;
            if (memory.Length < start + length)
            {
                int old = memory.Length;
                Array.Resize(ref memory, start + length);
                Array.Fill(memory, (byte)0xFF, old, memory.Length - old);
            }
            Array.Copy(scratchpad, ta1 & 0x1F, memory, start, length);
            File.WriteAllBytes(selected, memory);
        }

        public void Dispose()
        {
            disposed = true;
        }
    }
}
