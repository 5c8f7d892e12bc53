/*
 * xUnit tests that drive UDP and Form1 through real loopback UDP sockets. One static UDP object
 * listens on port 7077 for the whole class, and each test's constructor replaces the static device
 * and socket arrays. Test parallelism is turned off because the tests share those statics and
 * fixed ports. Status builds device status lines, Send sends a datagram, and Until polls until a
 * condition holds. Local UdpClients stand in for devices so the tests can capture outgoing
 * commands.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MultiDevice.Tests
{
    public class UDPTests
    {
        /// <summary>
        /// The port the shared listener receives status lines on.
        /// </summary>
        const int Port = 7077;
        /// <summary>
        /// The status tail after the socket fields, with IO entries, temperature, firmware, type,
        /// power values, sensor values and the xor flag; the assertions below show how each field
        /// is read.
        /// </summary>
        internal const string Long = "0:80:IO1,1,0:IO2,0,1:IO3,0,0:IO4,0,0:IO5,0,0:IO6,0,0:IO7,0,0:IO8,0,0:27.7°C:1.2:P:p:230.5:1.25:50:260:290:120:0.9:s:21.4:45.2:312:xor:";
        static readonly UDP udp = Listening();

        static UDP Listening()
        {
            UDP listening = new UDP();
            // The wait ensures the listener is started before any test sends to the port.
            Task.Run(() => listening.UDPListener(Port)).Wait();
            return listening;
        }

        /// <summary>
        /// xUnit builds a new instance per test, so every test starts with empty slots.
        /// </summary>
        public UDPTests()
        {
            UDP.Devices = new UDP.Device[UDP.DevNo];
            UDP.Sockets = new UDP.Device_Socket[UDP.DevNo * 8];
        }

        internal static string Status(string host, string sockets, string tail)
        {
            // Builds the header, then one S field per character of sockets, then the tail; for
            // example, "10" adds "S1,1:S2,0:".
            return "NET-PwrCtrl:" + host + ":127.0.0.1:255.0.0.0:127.0.0.9:00-04-A3:" + string.Join("", sockets.Select((c, i) => "S" + (i + 1) + "," + c + ":")) + tail;
        }

        internal static void Send(int port, string text)
        {
            using (UdpClient client = new UdpClient())
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                client.Send(data, data.Length, "127.0.0.1", port);
            }
        }

        internal static void Until(Func<bool> done)
        {
            // Polls up to 200 times every 20 ms, about four seconds, then fails the test if the
            // condition is still false.
            for (int i = 0; i < 200 && !done(); i++)
                Thread.Sleep(20);
            Assert.True(done());
        }

        [Fact]
        public void Status_line_fills_a_slot_per_host_name_and_reads_dot_decimals_under_any_culture()
        {
            CultureInfo culture = CultureInfo.DefaultThreadCurrentCulture;
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("en-US");
            try
            {
                Send(Port, Status("A", "10000001", Long));
                Send(Port, Status("B", "01000000", Long.Replace("xor", "plain")));
                Send(Port, Status("A", "00100000", Long));
                // Socket 3 of A is set only by the third packet, so its state shows all three were
                // handled.
                Until(() => UDP.Sockets[2].Socket_State);
            }
            finally
            {
                // Restoring in finally keeps the changed default culture from leaking into later
                // tests on new threads.
                CultureInfo.DefaultThreadCurrentCulture = culture;
            }
            UDP.Device a = UDP.Devices[0];
            // The second status for A reuses slot 0, so slot 2 stays empty.
            Assert.Equal(new[] { "A", "B", null }, UDP.Devices.Take(3).Select(d => d.Host_Name));
            // Index 2 is A's latest S3 and index 9 is B's S2; the first A packet's S1 and S8 were
            // overwritten by the second one.
            Assert.Equal(new[] { false, false, true, false, false, false, false, false, false, true }, UDP.Sockets.Take(10).Select(s => s.Socket_State));
            Assert.Equal("S3", UDP.Sockets[2].Socket_Name);
            Assert.Equal(("IO1", true, false), (UDP.Sockets[8].IO_Name, UDP.Sockets[8].IO_Direction, UDP.Sockets[8].IO_State));
            Assert.Equal(("127.0.0.1", "255.0.0.0", "127.0.0.9", "00-04-A3"), (a.IP.ToString(), a.Mask.ToString(), a.Gateway.ToString(), a.MAC));
            Assert.Equal((27.7f, "1.2", 'P', (ushort)80), (a.Temperatur, a.FirmWare, a.Typ, a.HTTP_Port));
            Assert.Equal((true, 230.5f, 1.25f, 50f, 260f, 290f, 120f, 0.9f), (a.Power_Measurement, a.VoltageRMS, a.CurrentRMS, a.LineFrequency, a.ActivePower, a.ApparentPower, a.ReactivePower, a.PowerFactor));
            Assert.Equal((true, 21.4f, 45.2f, 312), (a.Sensor_1_Ready, a.Sensor_1_Temperature, a.Sensor_1_Humidity, a.Sensor_1_Brightness));
            Assert.Equal((true, false), (a.XOR_USER_Password, UDP.Devices[1].XOR_USER_Password));
        }

        [Fact]
        public void Shorter_status_lines_take_the_type_from_field_16_or_from_blocked()
        {
            // The three lines expect types B, H and P in that order.
            Send(Port, Status("Pwr", "00000000", "0:80:NET-PWRCTRL_04.5:B:xor:"));
            Send(Port, Status("Home", "00000000", "248:80:x:"));
            Send(Port, Status("Plain", "00000000", "247:80:x:"));
            // Waiting for the last host relies on loopback delivering the three datagrams in
            // order.
            Until(() => UDP.Devices[2].Host_Name == "Plain");
            Assert.Equal(new[] { 'B', 'H', 'P' }, UDP.Devices.Take(3).Select(d => d.Typ));
            Assert.True(UDP.Devices[0].XOR_USER_Password);
        }

        [Fact]
        public void Short_answers_set_NoPass_or_the_power_of_that_host()
        {
            Send(Port, Status("A", "00000000", Long));
            Send(Port, Status("B", "00000000", Long));
            Until(() => UDP.Devices[1].Host_Name == "B");
            // Clearing the flag makes the next wait depend on the power answer alone.
            udp.Received = false;
            Send(Port, "NET-PwrCtrl:B:127.0.0.1:231.5:2.5:49.9:500:575:284:0.87");
            Until(() => udp.Received);
            UDP.Device b = UDP.Devices[1];
            Assert.Equal((231.5f, 2.5f, 49.9f, 500f, 575f, 284f, 0.87f), (b.VoltageRMS, b.CurrentRMS, b.LineFrequency, b.ActivePower, b.ApparentPower, b.ReactivePower, b.PowerFactor));
            // Slot 0 keeps its value from Long, so the power answer updated only the named host.
            Assert.Equal(230.5f, UDP.Devices[0].VoltageRMS);

            Send(Port, "NET-PwrCtrl:A:NoPass:Err:");
            Until(() => udp.NoPass == "A");
        }

        [Fact]
        public void Switch_sends_socket_and_login_plain_or_xored_and_Switch_all_the_bitmask()
        {
            using (UdpClient device = new UdpClient(new IPEndPoint(IPAddress.Loopback, 7075)))
            {
                // A timeout makes a missing datagram fail the test instead of hanging it.
                device.Client.ReceiveTimeout = 5000;
                IPEndPoint from = null;
                udp.Switch(7075, IPAddress.Loopback, "Sw_on", 3, "ab", "AB", "");
                // Plain form: command, socket number, user and password joined as ASCII.
                Assert.Equal("Sw_on3abAB", Encoding.ASCII.GetString(device.Receive(ref from)));
                udp.Switch(7075, IPAddress.Loopback, "Sw_off", 3, "ab", "AB", "⌘");
                // With the marker, the login is replaced by an encoded block ending in NUL.
                Assert.Equal("Sw_off3ICAAAA==\0", Encoding.ASCII.GetString(device.Receive(ref from)));
                udp.Switch(7075, IPAddress.Loopback, "Sw_on", 3, "ab", "", "⌘");
                Assert.Equal("Sw_on3YWI=\0", Encoding.ASCII.GetString(device.Receive(ref from)));
                udp.Switch_all(7075, IPAddress.Loopback, "Sw", 0xA5, "ab", "AB", "");
                // Compared as bytes because the mask 0xA5 is not ASCII.
                Assert.Equal(new byte[] { (byte)'S', (byte)'w', 0xA5, (byte)'a', (byte)'b', (byte)'A', (byte)'B' }, device.Receive(ref from));
            }
        }
    }

    public class Form1Tests
    {
        [Fact]
        public void Socket_click_chooses_the_command_by_state_and_sends_that_devices_login()
        {
            UDP.Devices = new UDP.Device[UDP.DevNo];
            UDP.Sockets = new UDP.Device_Socket[UDP.DevNo * 8];
            // Form1 itself listens on 77, and the local client on 75 captures the commands it
            // sends.
            using (Form1 form = new Form1())
            using (UdpClient device = new UdpClient(new IPEndPoint(IPAddress.Loopback, 75)))
            {
                device.Client.ReceiveTimeout = 5000;
                IPEndPoint from = null;
                form.Show();
                UDPTests.Send(77, UDPTests.Status("A", "10000000", UDPTests.Long));
                UDPTests.Send(77, UDPTests.Status("B", "00000000", UDPTests.Long.Replace("xor", "plain")));
                // DoEvents lets the form's timer ticks run on this thread so the grid can fill.
                UDPTests.Until(() => { Application.DoEvents(); return form.Grid.Rows.Count == 2; });
                // OnCellClick is protected, so reflection is used to raise CellClick as a real
                // click would.
                MethodInfo click = typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.Instance | BindingFlags.NonPublic);

                form.Grid.CurrentCell = form.Grid[0, 1];
                form.User.Text = "ab";
                form.Password.Text = "AB";
                // Column 7 of row 1 is socket 2 of B, which is off, so Sw_on is sent in plain form
                // because B's status says plain.
                click.Invoke(form.Grid, new object[] { new DataGridViewCellEventArgs(7, 1) });
                Assert.Equal("Sw_on2abAB", Encoding.ASCII.GetString(device.Receive(ref from)));

                form.Grid.CurrentCell = form.Grid[0, 0];
                // Row 0 has no stored login, so selecting it loads an empty user.
                Assert.Equal("", form.User.Text);
                click.Invoke(form.Grid, new object[] { new DataGridViewCellEventArgs(6, 0) });
                // A's socket 1 is on, so Sw_off is sent; A uses xor, so even the empty login is
                // sent encoded and ends in NUL.
                Assert.Equal("Sw_off1\0", Encoding.ASCII.GetString(device.Receive(ref from)));
            }
        }
    }
}
