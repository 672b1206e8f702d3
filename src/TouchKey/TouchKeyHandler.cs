using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using DalSemi.OneWire;
using DalSemi.OneWire.Adapter;
using TalneLor;

namespace TouchKey
{
    /// <summary>
    /// Handler for the TouchKey programmer device
    /// </summary>
    public class TouchKeyHandler : IDisposable
    {
        /// <summary>
        /// KeyTouched and KeyRemoved are raised on new threads. DeviceReady is raised synchronously
        /// on the thread running Setup, which is the timer thread on a retry.
        /// </summary>
        public event EventHandler<EventArgs> DeviceReady;
        public event EventHandler<KeyTouchedEventArgs> KeyTouched;
        public event EventHandler<EventArgs> KeyRemoved;

        void AddToLog(string log)
        {
            this.log.Add(log);
        }

        public List<string> Log { get { return log; } }

        public PortAdapter adapter = null;

        private List<string> log = new List<string>();
        private List<string> addresses = new List<string>();
        private System.Timers.Timer timerSetup = new System.Timers.Timer(10000); //Repeating setup timer. 10 seconds
        private System.Timers.Timer timerKeyCheck = new System.Timers.Timer(500); //Repeating timer to check for key (accounting for error rate). Run every half second


        bool setupSuccessful = false;

        public TouchKeyHandler()
        {
            //Initialise timer
            timerSetup.AutoReset = false;
            // Only the retry timer is wired here. Nothing is scanned until a caller invokes Setup.
            timerSetup.Elapsed += timerSetup_Elapsed;
        }

        void timerSetup_Elapsed(object sender, ElapsedEventArgs e)
        {
            Setup();
        }

        public void Setup()
        {
            AddToLog("Begin Setup");
            try
            {
                adapter = AccessProvider.GetAdapter("{DS9490}", "USB1");
                // This line is reached only after GetAdapter succeeds, so failed attempts never
                // add a subscription.
                timerKeyCheck.Elapsed += timerCheck_Elapsed;
                timerKeyCheck.AutoReset = false; //Because we are going to restart it ourselves after checking for keys and doing processing
                timerKeyCheck.Start();
                setupSuccessful = true; //This does not mean that the programmer is in. 
                //Fire event, we are sure everything is ready here
                if (DeviceReady != null)
                {
                    DeviceReady(null, null);
                }
            }
            catch (Exception ex)
            {
                AddToLog("Failure: " + ex.Message + "\n" + ex.StackTrace + "\n" + (ex.InnerException != null ? ex.InnerException.Message : ""));
            }

            if (!setupSuccessful)
            {
                AddToLog("Try again");
                // The timer is one-shot, so each failure schedules exactly one retry 10 seconds
                // later, and this repeats until setup succeeds.
                timerSetup.Start(); //Setup timer starts only if there was a failure initially, to retry. After success, keeping track of keys. 
            }
        }

        void timerCheck_Elapsed(object sender, ElapsedEventArgs e)
        {
            CheckForKeys();
        }

        /// <summary>
        /// Checks if there is a key currently in place for reading/programming
        /// </summary>
        void CheckForKeys()
        {
            try
            {
                // The bus stays held for the whole search and any memory read, until EndExclusive
                // below.
                adapter.BeginExclusive(true);
                List<string> addressesCurrent = new List<string>();

                try
                {
                    byte[] charBuff = new byte[8];
                    if (adapter.GetFirstDevice(charBuff, 0))
                    {
                        do
                        {
                            // Print out each device address we find.
                            string address = Print1WireHexAddress(charBuff);

                            //Make sure it is the proper address (address for our keys)
                            //TOUCHKEY is: 08.000000000002.0C. Taking how it is printed we get it as 00000000000208.0C
                            string family = address.Substring(address.Length - 2, 2); //Get /08 or /0C
                            // Inside a do-while, continue jumps to the GetNextDevice condition, so the
                            // search still advances past foreign devices.
                            if (family != "08" && family != "0C") continue;
                            //Remove family, crc
                            address = address.Substring(2, address.Length - 4);
                            //Pad with leading 0's
                            address = address.PadLeft(13, '0');

                            // Comparison is against the previous scan only, so a key fires KeyTouched
                            // once and again only after it has left the reader.
                            bool newAddress = !addresses.Contains(address);
                            addressesCurrent.Add(address); //Keep track of the keys found at current check
                            if (newAddress && KeyTouched != null)
                            {
                                AddToLog("Key touched: " + address);
                                // This runs synchronously, while the bus is still held, before the
                                // handler thread starts. The read uses SKIP ROM, not this address.
                                string[] memoryData = ReadMemory();
                                //If key is not in the addresses, ie. it is a new one, fire event. 
                                new Thread(() =>
                                {
                                    KeyTouched(null, new KeyTouchedEventArgs(new Key(address, memoryData[1], memoryData[0], memoryData[3])));
                                }).Start();
                            }
                        }
                        while (adapter.GetNextDevice(charBuff, 0));
                    }
                }
                finally
                {
                    adapter.EndExclusive();
                }
                //Finished iterating through availble devices, and storing found keys. See if any keys were removed. 
                bool removed = addresses.Count > 0 && addressesCurrent.Count == 0;
                addresses = addressesCurrent; //Store the currently tracked keys
                if (removed && KeyRemoved != null)
                {
                    new Thread(() =>
                    {
                        KeyRemoved(this, new EventArgs());
                    }).Start();
                }
            }
            finally
            {
                // AutoReset is false, so scanning continues only because this restart sits in
                // finally, even when a scan throws.
                timerKeyCheck.Start(); //Keep checking for keys
            }
        }

        private static String Print1WireHexAddress(byte[] buff)
        {
            StringBuilder retval = new StringBuilder(buff.Length * 3);
            // Bytes are emitted highest index first, so buff[0], the family code, ends the string.
            // Example: {08,02,00,00,00,00,00,A1} prints "A100000000000208", and the code above
            // turns it into "0000000000002".
            for (int i = 7; i >= 0; i--)
            {
                retval.Append(buff[i].ToString("X2"));
            }
            return retval.ToString();
        }

        public void Dispose()
        {
            timerSetup.Dispose();
            timerKeyCheck.Dispose();
            adapter?.Dispose();
        }

        private static byte[] FromHex(string s)
        {
            // Non-hex characters are stripped, so "F0 00 00" gives {F0,00,00}. An odd digit count
            // makes the last Substring throw.
            s = Regex.Replace(s.ToUpper(), "[^0-9A-F]", "");
            byte[] b = new byte[s.Length / 2];
            for (int i = 0; i < s.Length; i += 2) b[i / 2] = byte.Parse(s.Substring(i, 2), NumberStyles.AllowHexSpecifier);
            return b;
        }

        private static string ToHex(byte[] buff, int off, int len)
        {
            StringBuilder retval = new StringBuilder(buff.Length * 3);
            retval.Append(buff[off].ToString("X2"));
            for (int i = 1; i < len; i++)
            {
                retval.Append(" ");
                retval.Append(buff[off + i].ToString("X2"));
            }
            return retval.ToString();
        }


        /// <summary>
        /// Read the chip memory, as done on the setup page in program. 
        /// </summary>
        string[] ReadMemory()
        {
            // The command byte is followed by a two-byte start address of zero.
            byte[] cmd = FromHex("F0 00 00"); //Read from memory starting at 0.
            adapter.Reset();
            adapter.PutByte(0xCC); //SKIP ROM
            adapter.DataBlock(cmd, 0, cmd.Length);

            byte[] buff = new byte[33];
            for (int i = 0; i < buff.Length; i++)
            {
                buff[i] = 255;
            }

            // Each 0xFF sent clocks one byte back into the buffer. Index 32 is never exchanged,
            // stays 0xFF and is always skipped.
            adapter.DataBlock(buff, 0, buff.Length - 1);

            string[] retval = { "", "", "", "" };

            for (int i = 0; i < buff.Length; i++)
            {
                byte b = buff[i];
                // A byte of 0xFF counts as unwritten and adds no character.
                if (b == 0xFF) continue;
                if (i == 9) //Licence Code
                {
                    retval[0] += Convert.ToChar(b).ToString();
                }
                else if (i > 9 && i <= 22) //Prog ID
                {
                    retval[1] += Convert.ToChar(b).ToString();
                }
                else if (i == 23) //Registration Code
                {
                    // ProgramKey writes the save version '1' at byte 23.
                    retval[2] += Convert.ToChar(b).ToString();
                }
                else if (i >= 24 && i <= 32) //Registration Code continued
                {
                    retval[3] += Convert.ToChar(b).ToString();
                }
            }
            // Licence and registration lose NUL and space padding. ProgID keeps its raw
            // characters.
            retval[0] = retval[0].Replace("\0", "").Replace(" ", "");
            retval[3] = retval[3].Replace("\0", "").Replace(" ", "");
            return retval;
        }

        /// <summary>
        /// Writes new information to the connect touch key
        /// </summary>
        /// <param name="progID">Programming ID</param>
        /// <param name="licenceCode">licence code, taken from toggle in the UI</param>
        /// <param name="registration">registration number</param>
        /// <returns></returns>
        public bool ProgramKey(string progID, string licenceCode, string registration)
        {
            adapter.BeginExclusive(true);
            try
            {
                adapter.SetSearchAllDevices();
                adapter.TargetAllFamilies();
                adapter.Speed = OWSpeed.SPEED_REGULAR;
                byte[] skip = FromHex("AA");
                adapter.Reset();
                adapter.PutByte(0xCC); //SKIP ROM
                byte[] cmd = FromHex("0F 00 00"); //Write - Command.
                adapter.DataBlock(cmd, 0, cmd.Length); //Execute


                // This image follows the layout ReadMemory parses: licence at 9, ProgID at 10–22,
                // version at 23, registration from 24.
                byte[] b = new byte[33];
                for (int i = 0; i < b.Length; i++)
                {
                    b[i] = 0;

                }

                //Confirmation of first write force
                b[1] = 0x40;
                b[2] = 0xAA;

                licenceCode = licenceCode.Replace("\0", "");
                // This guarantees licenceCode[0] exists: "" becomes " ".
                licenceCode = licenceCode.PadRight(1, ' ');

                registration = registration.Replace("\0", "");
                // Padding to 8 fills 24–31. Registrations over 9 characters run past b and throw.
                registration = registration.PadRight(8, ' ');


                //Prog ID #
                for (int i = 0; i < progID.Length; i++)
                {
                    // GenerateProgID output is 13 characters, exactly filling 10–22. Longer IDs spill
                    // into 23 onward and are overwritten below.
                    b[10 + i] = (byte)progID[i];
                }
                b[9] = (byte)licenceCode[0];
                b[23] = (byte)'1'; //EEPROM save version 

                bool hasLetter = false;
                for (int i = 0; i < registration.Length; i++)
                {
                    byte inp = (byte)registration[i];
                    // Only the first character decides. Example: " AB1" is stored as 00 'A' 'B' '1' 00
                    // 00 00 00, while "AB1" keeps its trailing spaces as 0x20.
                    if (i == 0 && inp != ' ')
                    {
                        hasLetter = true;
                    }
                    if (inp == ' ' && !hasLetter)
                    {
                        inp = 0;
                    }

                    b[24 + i] = inp;
                }

                //Registration code
                adapter.DataBlock(b, 0, b.Length); //Execute - write to iButton

                //Verification
                adapter.Reset();
                adapter.PutByte(0xCC); //SKIP ROM
                adapter.DataBlock(skip, 0, skip.Length); //Execute - write to iButton


                byte[] buff = new byte[36];
                for (int i = 0; i < buff.Length; i++)
                {
                    buff[i] = 255;
                }

                adapter.DataBlock(buff, 0, buff.Length - 1); //Execute - write to iButton

                //Confirm comms intact and write actually occurred
                bool hitError = Array.TrueForAll(buff, x => x == 255); //Nothing but 0xFF: no key answered
                // Reply bytes start at buff[3], so b[i - 3] is the matching image byte. Bytes still
                // 0xFF are not compared.
                for (int i = 3; i < buff.Length; i++)
                {
                    if (buff[i] != 255)
                    {
                        if (buff[i] != b[i - 3])
                        {
                            hitError = true;
                            break;
                        }
                    }
                }

                if (!hitError) //No error and buffer is the same. 
                {
                    // This follow-up runs only after a matching read-back, and it echoes the first
                    // three reply bytes.
                    byte[] confirm = FromHex("55");
                    adapter.Reset();
                    adapter.PutByte(0xCC); //SKIP ROM
                    adapter.DataBlock(confirm, 0, confirm.Length); //Execute - write to iButton
                    byte[] summary = { buff[0], buff[1], buff[2] };
                    adapter.DataBlock(summary, 0, summary.Length); //Execute - write to iButton
                }
                return !hitError;
            }
            finally
            {
                adapter.EndExclusive();
            }
        }


        /// <summary>
        /// Generates the prog id from the sequential number
        /// </summary>
        /// <param name="seqNumber">sequential number</param>
        /// <returns></returns>
        public static string GenerateProgID(string seqNumber)
        {
            // seqNumber must be a decimal integer string. The hex is uppercase.
            string hexSeqNum = Convert.ToInt32(seqNumber).ToString("X");
            hexSeqNum = hexSeqNum.PadLeft(6, '0');
            int checkNum = 0;
            foreach (var n in seqNumber)
            {
                // Example: "1234" gives 0x4D2, padded to "0004D2". The digit XOR 1^2^3^4 = 4 gives
                // "0004D20004D24". Digits 0–9 keep the XOR at or below 15, so the check is one hex
                // digit.
                checkNum ^= (int)Char.GetNumericValue(n);
            }
            return hexSeqNum + hexSeqNum + checkNum.ToString("X");
        }
    }

    public class KeyTouchedEventArgs : EventArgs
    {
        public Key Key { get; set; }
        public KeyTouchedEventArgs(Key key)
        {
            Key = key;
        }
    }
}
