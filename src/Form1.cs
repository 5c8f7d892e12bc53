/*
 * A WinForms window that lists power-control devices found over UDP and switches their sockets.
 * The constructor builds a read-only grid and a login bar, starts listening on port 77 and sends a
 * query to port 75. A 500 ms timer polls the udp object's Received and NoPass fields and copies
 * the static UDP.Devices and UDP.Sockets arrays into grid rows. A click on a socket cell, or on
 * the All buttons, sends a switch command to the selected row's device IP with the login stored
 * for that row.
 */
using System;
using System.Windows.Forms;

namespace MultiDevice
{
    public class Form1 : Form
    {
        UDP udp = new UDP();
        /// <summary>
        /// One login per device slot, indexed by grid row; row v shows UDP.Devices[v] because rows
        /// are only appended in slot order.
        /// </summary>
        Login[] Logins = new Login[UDP.DevNo];
        internal DataGridView Grid = new DataGridView();
        internal TextBox User = new TextBox();
        internal TextBox Password = new TextBox();
        Label NoPass_Label = new Label();
        /// <summary>
        /// A WinForms Timer, so each tick runs on the UI thread and can touch the grid directly.
        /// </summary>
        Timer Refresh_Timer = new Timer();

        public Form1()
        {
            Text = "MultiDevice";
            Width = 1600;
            Height = 500;
            Grid.Dock = DockStyle.Fill;
            Grid.AllowUserToAddRows = false;
            Grid.ReadOnly = true;
            Grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            Grid.DoubleBuffered(true);
            foreach (string name in new[] { "Host", "IP", "MAC", "Typ", "Temp", "Firmware" })
                Grid.Columns.Add(name, name);
            for (int i = 1; i <= 8; i++)
                Grid.Columns.Add("Socket" + i, "Socket " + i);
            for (int i = 1; i <= 8; i++)
                Grid.Columns.Add("IO" + i, "IO " + i);
            foreach (string name in new[] { "U", "I", "f", "P", "S", "Q", "PF", "Sensor T", "Sensor H", "Sensor B" })
                Grid.Columns.Add(name, name);
            // Columns 6 to 13 are Socket 1 to 8, so ColumnIndex - 5 gives the 1-based socket
            // number; for example, column 7 gives socket 2. RowIndex -1 is the header row and is
            // ignored.
            Grid.CellClick += (s, e) => { if (e.RowIndex >= 0 && e.ColumnIndex >= 6 && e.ColumnIndex < 14) Switch_Socket(e.RowIndex, e.ColumnIndex - 5); };
            Grid.SelectionChanged += Grid_SelectionChanged;
            User.TextChanged += Login_Changed;
            Password.TextChanged += Login_Changed;
            Password.UseSystemPasswordChar = true;

            Button all_on = new Button { Text = "All on" };
            Button all_off = new Button { Text = "All off" };
            all_on.Click += (s, e) => Switch_All(0xFF);
            all_off.Click += (s, e) => Switch_All(0x00);
            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32 };
            NoPass_Label.AutoSize = true;
            panel.Controls.AddRange(new Control[] { new Label { Text = "User", AutoSize = true }, User, new Label { Text = "Password", AutoSize = true }, Password, all_on, all_off, NoPass_Label });
            Controls.Add(Grid);
            Controls.Add(panel);

            Refresh_Timer.Interval = 500;
            Refresh_Timer.Tick += Refresh_Timer_Tick;
            Refresh_Timer.Start();

            udp.UDPListener(77);
            udp.Send_Ask(75, "wer da?\r\n");
        }

        void Refresh_Timer_Tick(object sender, EventArgs e)
        {
            // NoPass is cleared once it is shown, so each report is written once; the label keeps
            // that text until a later report replaces it.
            if (udp.NoPass != "")
            {
                NoPass_Label.Text = "User or password wrong for " + udp.NoPass;
                udp.NoPass = "";
            }
            // Received is reset before the rebuild, so a packet that arrives during the loop sets
            // it again and is picked up on the next tick.
            if (!udp.Received)
                return;
            udp.Received = false;
            // Filled slots are contiguous, so the first slot with a null Host_Name ends the list.
            for (int v = 0; v < UDP.DevNo && UDP.Devices[v].Host_Name != null; v++)
            {
                UDP.Device d = UDP.Devices[v];
                // 6 + 8 + 8 + 10 = 32 columns; any cell left null, such as power or sensor values
                // of a device without them, shows blank.
                object[] cells = new object[Grid.Columns.Count];
                cells[0] = d.Host_Name;
                cells[1] = d.IP;
                cells[2] = d.MAC;
                cells[3] = d.Typ;
                cells[4] = d.Temperatur;
                cells[5] = d.FirmWare;
                for (int i = 0; i < 8; i++)
                {
                    // Sockets is flat with 8 entries per device; device 1, socket 0 is index 8.
                    UDP.Device_Socket s = UDP.Sockets[i + v * 8];
                    cells[6 + i] = s.Socket_Name + (s.Socket_State ? " on" : " off");
                    cells[14 + i] = s.IO_Name + (s.IO_Direction ? " out " : " in ") + (s.IO_State ? "on" : "off");
                }
                if (d.Power_Measurement)
                    new object[] { d.VoltageRMS, d.CurrentRMS, d.LineFrequency, d.ActivePower, d.ApparentPower, d.ReactivePower, d.PowerFactor }.CopyTo(cells, 22);
                if (d.Sensor_1_Ready)
                    new object[] { d.Sensor_1_Temperature, d.Sensor_1_Humidity, d.Sensor_1_Brightness }.CopyTo(cells, 29);
                // A device seen for the first time has index equal to the row count, so exactly
                // one row is appended. Rows are never removed.
                if (v == Grid.Rows.Count)
                    Grid.Rows.Add();
                Grid.Rows[v].SetValues(cells);
            }
            Grid.AutoResizeColumns();
        }

        void Grid_SelectionChanged(object sender, EventArgs e)
        {
            if (Grid.CurrentRow == null)
                return;
            Login login = Logins[Grid.CurrentRow.Index];
            // Each assignment raises Login_Changed. After this line the row briefly holds the new
            // user with the previous row's password, and the next line overwrites it with the
            // correct pair.
            User.Text = login.User;
            Password.Text = login.Password;
        }

        void Login_Changed(object sender, EventArgs e)
        {
            if (Grid.CurrentRow == null)
                return;
            int v = Grid.CurrentRow.Index;
            // Host name and MAC are taken from the same slot, so the login is tied to the device
            // that row shows.
            Logins[v] = new Login { Host_Name = UDP.Devices[v].Host_Name, MAC = UDP.Devices[v].MAC, User = User.Text, Password = Password.Text };
        }

        string Encrypt(int v)
        {
            // The marker is passed on to UDP.Switch, and with it the login is sent in encoded form
            // with a trailing NUL instead of as plain text.
            return UDP.Devices[v].XOR_USER_Password ? "⌘" : "";
        }

        void Switch_Socket(int v, int socket)
        {
            // The command toggles the socket: on becomes Sw_off and off becomes Sw_on, judged by
            // the last status received.
            string command = UDP.Sockets[socket - 1 + v * 8].Socket_State ? "Sw_off" : "Sw_on";
            udp.Switch(75, UDP.Devices[v].IP, command, socket, Logins[v].User, Logins[v].Password, Encrypt(v));
        }

        void Switch_All(byte sockets)
        {
            if (Grid.CurrentRow == null)
                return;
            int v = Grid.CurrentRow.Index;
            // The byte is a bitmask with one bit per socket, so 0xFF turns all eight on and 0x00
            // turns them all off.
            udp.Switch_all(75, UDP.Devices[v].IP, "Sw", sockets, Logins[v].User, Logins[v].Password, Encrypt(v));
        }
    }
}
