/*
 * Starts the Windows Forms window and holds the UDP code that finds and controls devices answering
 * with a "NET-PwrCtrl" header. UDPListener receives colon-separated replies and passes each one to
 * Parse_Answer. Parse_Answer writes the replies into two static tables: Devices, with one slot per
 * device, and Sockets, with eight entries per slot. Because those tables are static, every UDP
 * instance shares them, while the last split reply and the Received and NoPass results belong to
 * the instance that parsed it. Send_Ask, Switch and Switch_all build ASCII messages and send them
 * from a short-lived UdpClient.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using System.Reflection;
using System.Diagnostics;
using System.Configuration;
using System.Globalization;

namespace MultiDevice
{
    static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
    public static class ExtensionMethods
    {
        /// <summary>
        /// DataGridView exposes DoubleBuffered only as a non-public instance property, so it is
        /// found by reflection on the grid's runtime type and set there.
        /// </summary>
        public static void DoubleBuffered(this DataGridView dgv, bool setting)
        {
            Type dgvType = dgv.GetType();
            PropertyInfo pi = dgvType.GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic);
            pi.SetValue(dgv, setting, null);
        }
    }
    class UDP
    {
        /// <summary>
        /// A slot counts as free while Host_Name is null, which is how Parse_Answer picks the place
        /// for a newly seen device.
        /// </summary>
        public struct Device
        {
            public string Host_Name;
            public IPAddress IP;
            public IPAddress Mask;
            public IPAddress Gateway;
            public string MAC;
            public byte Blocked;
            public ushort HTTP_Port;
            public float Temperatur;
            public string FirmWare;
            public char Typ;
            public bool Power_Measurement;
            public float VoltageRMS;
            public float CurrentRMS;
            public float LineFrequency;
            public float ActivePower;
            public float ApparentPower;
            public float ReactivePower;
            public float PowerFactor;
            public bool Sensor_1_Ready;
            public float Sensor_1_Temperature;
            public float Sensor_1_Humidity;
            public int Sensor_1_Brightness;
            public int Array_Pos;
            public bool Save_Power_Measurement;
            public long TimeStamp;
            public bool XOR_USER_Password;
        }
        /// <summary>
        /// Entry i of device slot v lives at Sockets[v * 8 + i]; for example, slot 2, socket 3 is
        /// index 19.
        /// </summary>
        public struct Device_Socket
        {
            public string Socket_Name;
            public bool Socket_State;
            public string IO_Name;
            public bool IO_Direction;
            public bool IO_State;
        }
        /// <summary>
        /// DevNo is a const, so these initializers can use it even though it is declared further
        /// down.
        /// </summary>
        public static Device[] Devices = new Device[DevNo];
        public static Device_Socket[] Sockets = new Device_Socket[DevNo * 8];
        public const byte DevNo = 20;
        public static string[] File_Time_Array = new string[DevNo];
        /// <summary>
        /// Each history table has 3600 rows and one column per device slot.
        /// </summary>
        public static string[,] Array_Time = new string[3600, DevNo];
        public static float[,] Array_VoltageRMS = new float[3600, DevNo];
        public static float[,] Array_CurrentRMS = new float[3600, DevNo];
        public static float[,] Array_LineFrequency = new float[3600, DevNo];
        public static float[,] Array_ActivePower = new float[3600, DevNo];
        public static float[,] Array_ApparentPower = new float[3600, DevNo];
        public static float[,] Array_ReactivePower = new float[3600, DevNo];
        public static float[,] Array_PowerFactor = new float[3600, DevNo];

        /// <summary>
        /// These three fields are per instance; Received is set on each accepted reply and is never
        /// reset in this class.
        /// </summary>
        public bool Received = false;
        public string NoPass = "";
        public string[] buf_split;

        public static Device[] UDP_Devices
        {
            get { return Devices; }
            set { Devices = value; }
        }

        public static Device_Socket[] UDP_Sockets
        {
            get { return Sockets; }
            set { Sockets = value; }
        }

        /// <summary>
        /// The method is async void, so the caller gets control back at the first await while the
        /// loop keeps receiving on the bound port.
        /// </summary>
        public async void UDPListener(int listenPort)
        {
            try
            {
                using (UdpClient listener = new UdpClient(listenPort))
                {
                    while (true)
                    {
                        try
                        {
                            // A failure while receiving or parsing one packet is swallowed so the
                            // loop keeps going; if binding the port fails, the outer catch ends
                            // the method silently.
                            Parse_Answer((await listener.ReceiveAsync()).Buffer);
                        }
                        catch
                        {

                        }
                    }
                }
            }
            catch
            {
                // ignored
            }
        }
        private void Parse_Answer(byte[] received)
        {
            byte v = 0;
            bool New_v = true;

            // Fields are numbered from here on: field 0 is the header, field 1 is the host name,
            // and the meaning of later fields depends on how many there are.
            buf_split = Encoding.UTF8.GetString(received).Split(':');

            if (buf_split[0] != "NET-PwrCtrl")
                return;

            // A reply whose field 2 is "NoPass" only stores field 1 in NoPass and touches no
            // device slot.
            if (buf_split[2] == "NoPass")
            {
                NoPass = buf_split[1];
                Received = true;
                return;
            }

            // A reply with fewer than 12 fields is a power update for a device already known by
            // host name, and its seven values start at field 3.
            if (buf_split.Length < 12)
            {
                for (v = 0; v < DevNo; v++)
                    if (Devices[v].Host_Name == buf_split[1])
                        break;
                Read_Power(v, 3);
                Received = true;
                return;
            }

            // The first free slot is taken as the default target, and the name match below
            // overrides it.
            for (byte x = 0; x < DevNo; x++)
            {
                if (Devices[x].Host_Name == null)
                {
                    v = x;
                    break;
                }
            }

            for (byte x = 0; x < DevNo; x++)
            {
                if (Devices[x].Host_Name == buf_split[1])
                {
                    New_v = false;
                    v = x;
                    break;
                }
            }

            // New_v is still true and slot 0 is occupied only when no slot is free, because v then
            // stays 0; in that case the reply is dropped.
            if (New_v && Devices[v].Host_Name != null)
                return;

            if (New_v)
                Debug.WriteLine(Encoding.UTF8.GetString(received));

            Received = true;

            Devices[v].Host_Name = buf_split[1];
            Devices[v].IP = IPAddress.Parse(buf_split[2]);
            Devices[v].Mask = IPAddress.Parse(buf_split[3]);
            Devices[v].Gateway = IPAddress.Parse(buf_split[4]);
            Devices[v].MAC = buf_split[5];
            for (int i = 0; i < 8; i++)
            {
                // Fields 6 to 13 each hold "name,state" for one socket, and the state is parsed as
                // a number where 0 means off and any other value means on.
                string[] Socket_split = buf_split[6 + i].Split(',');
                Sockets[i + v * 8].Socket_Name = Socket_split[0];
                Sockets[i + v * 8].Socket_State = Convert.ToBoolean(short.Parse(Socket_split[1]));
            }
            Devices[v].Blocked = Convert.ToByte(buf_split[14]);
            Devices[v].HTTP_Port = Convert.ToUInt16(buf_split[15]);
            Devices[v].Temperatur = -127.0f;

            // Typ Erkennung
            if (buf_split[16].StartsWith("NET-PWRCTRL")) // It is an Pwr04
            {
                // Field 17 supplies the type letter here, and field 18 equal to "xor" switches the
                // device to XORed credentials.
                Devices[v].Typ = Convert.ToChar(buf_split[17]);
                Devices[v].XOR_USER_Password = false;
                if (buf_split[18] == "xor") Devices[v].XOR_USER_Password = true;
            }
            else
            {
                // When field 16 carries no type marker, the type is inferred from the Blocked
                // value alone.
                if (Devices[v].Blocked >= 248) // It is an HomePwr04
                    Devices[v].Typ = 'H';
                else
                    Devices[v].Typ = 'P';
            }


            // In the longer format, fields 16 to 23 are "name,direction,state" IO entries, so
            // fields 16 to 18 read above are reinterpreted here.
            if (buf_split.Length > 20)
            {
                for (int i = 0; i < 8; i++)
                {
                    string[] IO_split = buf_split[16 + i].Split(',');
                    Sockets[i + v * 8].IO_Name = IO_split[0];
                    Sockets[i + v * 8].IO_Direction = Convert.ToBoolean(short.Parse(IO_split[1]));
                    Sockets[i + v * 8].IO_State = Convert.ToBoolean(short.Parse(IO_split[2]));
                }

                // The last two characters of field 24 are dropped before parsing, and
                // InvariantCulture makes '.' the decimal separator.
                Devices[v].Temperatur = Convert.ToSingle(buf_split[24].Remove(buf_split[24].Length - 2), CultureInfo.InvariantCulture);
                Devices[v].FirmWare = buf_split[25];

                // Field 26 overrides the type chosen above, and a "p" in field 27 means the seven
                // power values follow from field 28.
                if (buf_split.Length > 26)
                {
                    Devices[v].Typ = Convert.ToChar(buf_split[26]);

                    Devices[v].Power_Measurement = false;
                    if (buf_split[27] == "p")
                    {
                        Read_Power(v, 28);
                        Devices[v].Power_Measurement = true;
                    }

                    // Parse HomePwr04
                    Devices[v].Sensor_1_Ready = false;
                    // The sensor and xor flags are counted from the end, so they are found whether
                    // or not the power block is present.
                    if (buf_split[buf_split.Length - 6] == "s")
                    {
                        Devices[v].Sensor_1_Ready = true;
                        Devices[v].Sensor_1_Temperature = Convert.ToSingle(buf_split[buf_split.Length - 5], CultureInfo.InvariantCulture);
                        Devices[v].Sensor_1_Humidity = Convert.ToSingle(buf_split[buf_split.Length - 4], CultureInfo.InvariantCulture);
                        Devices[v].Sensor_1_Brightness = Convert.ToUInt16(buf_split[buf_split.Length - 3], CultureInfo.InvariantCulture);
                    }

                    Devices[v].XOR_USER_Password = false;
                    if (buf_split[buf_split.Length - 2] == "xor")
                    {
                        Devices[v].XOR_USER_Password = true;
                    }

                    // The return skips the debug output below, which only runs for the shorter
                    // formats.
                    return;
                }
            }
            Debug.WriteLine(Devices[v].Typ);
        }
        /// <summary>
        /// Reads seven consecutive fields of the instance's last split reply, so it must run after
        /// Parse_Answer has split a packet; start 3 reads fields 3 to 9.
        /// </summary>
        public void Read_Power(byte idx, int start)
        {
            Devices[idx].VoltageRMS = Convert.ToSingle(buf_split[start + 0], CultureInfo.InvariantCulture);
            Devices[idx].CurrentRMS = Convert.ToSingle(buf_split[start + 1], CultureInfo.InvariantCulture);
            Devices[idx].LineFrequency = Convert.ToSingle(buf_split[start + 2], CultureInfo.InvariantCulture);
            Devices[idx].ActivePower = Convert.ToSingle(buf_split[start + 3], CultureInfo.InvariantCulture);
            Devices[idx].ApparentPower = Convert.ToSingle(buf_split[start + 4], CultureInfo.InvariantCulture);
            Devices[idx].ReactivePower = Convert.ToSingle(buf_split[start + 5], CultureInfo.InvariantCulture);
            Devices[idx].PowerFactor = Convert.ToSingle(buf_split[start + 6], CultureInfo.InvariantCulture);
        }
        public void Send_Ask(int SenderPort, string command)
        {
            UdpClient udpClient = new UdpClient();
            // The destination address comes from the AskAddress app setting, so a missing or
            // invalid setting fails here before anything is sent.
            IPEndPoint iPEndPoint = new IPEndPoint(IPAddress.Parse(ConfigurationManager.AppSettings["AskAddress"]), SenderPort);
            Byte[] Sendbuf = Encoding.ASCII.GetBytes(command);
            udpClient.Send(Sendbuf, Sendbuf.Length, iPEndPoint);
            udpClient.Close();
        }

        public void Switch(int SenderPort, IPAddress IP, string command, int socket, string user, string password, string encrypt)
        {
            if (IP == null) 
                return;

            UdpClient udpClient = new UdpClient();
            IPEndPoint iPEndPoint = new IPEndPoint(IP, SenderPort);

            string user_password = user + password;
            // The XORed form is always computed and ends in a NUL, but it is used only when
            // encrypt equals the marker below; otherwise user and password are sent as plain text.
            string xored = EncryptOrDecrypt(user_password, password) + "\0";

            string message;
            if (encrypt == "⌘")
                message = command + socket + xored;
            else
                message = command + socket + user + password;
            Byte[] Sendbuf = Encoding.ASCII.GetBytes(message);
            udpClient.Send(Sendbuf, Sendbuf.Length, iPEndPoint);
            udpClient.Close();
        }
        public void Switch_all(int SenderPort, IPAddress IP, string command, byte sockets, string user, string password, string encrypt)
        {
            if (IP == null) 
                return;

            UdpClient udpClient = new UdpClient();
            IPEndPoint iPEndPoint = new IPEndPoint(IP, SenderPort);

            string user_password = user + password;
            string xored = EncryptOrDecrypt(user_password, password) + "\0";

            string message;
            if (encrypt == "⌘")
                message = command + " " + xored;
            else
                message = command  + " " + user + password;

            Byte[] Sendbuf = Encoding.ASCII.GetBytes(message);
            // This overwrites the third byte of the encoded message with the raw sockets value;
            // with a two-character command, that byte is the separating space.
            Sendbuf[2] = sockets;
            udpClient.Send(Sendbuf, Sendbuf.Length, iPEndPoint);
            udpClient.Close();
        }

        /// <summary>
        /// XORs each character with the key, repeated as needed, then Base64-encodes the ASCII
        /// bytes. An empty key leaves the text unchanged. For example, text "ak" with key "k" gives
        /// 0x0A and 0x00, which encode as "CgA=".
        /// </summary>
        string EncryptOrDecrypt(string text, string key)
        {
            var result = new StringBuilder();

            for (int c = 0; c < text.Length; c++)
                result.Append(key.Length == 0 ? text[c] : (char)(text[c] ^ key[c % key.Length]));
            Byte[] encoded = Encoding.ASCII.GetBytes(result.ToString());
            return Convert.ToBase64String(encoded);
        }
    }

    public struct Login
    {
        public string Host_Name;
        public string MAC;
        public string User;
        public string Password;
    }
    public struct Sequenz
    {
        public string Host_Name;
        public int Pos;
    }
}
