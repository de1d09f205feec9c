using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using IEC60870;
using Xunit;

public class ControllingTests
{
    // Add a request row with Edit Add; returns its row index
    private static int AddRow(Form1 Main, string Request, string FirstTime, string RepeatTime, string ObjectAddress, string Value)
    {
        // The indices follow the dialog's order of text boxes.
        Ui.AnswerDialogs(DialogResult.OK, Dialog =>
        {
            Dialog.Controls.OfType<ComboBox>().First().SelectedItem = Request;
            TextBox[] Boxes = Dialog.Controls.OfType<TextBox>().ToArray();
            Boxes[0].Text = FirstTime;
            Boxes[1].Text = RepeatTime;
            Boxes[2].Text = "1";            // Common Address
            Boxes[3].Text = ObjectAddress;
            Boxes[4].Text = Value;
        });
        Main.Controlling.ControllingEditToolStripMenuItem.DropDownItems["ControllingAddToolStripMenuItem"].PerformClick();
        return Ui.Find<DataGridView>(Main.ControllingForm).Rows.Count - 1;
    }

    // The test gives the seconds (the form's own timer is stopped), each after what arrived is taken in.
    // Returns whether the last second had a timeout
    private static bool Seconds(Form1 Main, int Count)
    {
        bool TimedOut = false;
        for (int i = 0; i < Count; i++)
        {
            // Pumping before each tick lets bytes that arrived be handled first. Only the last
            // tick may time out.
            Ui.Pump(200);
            Assert.False(TimedOut);
            TimedOut = Main.Controlling.ControllingOneSecondTimer();
        }
        Ui.Pump(200);
        return TimedOut;
    }

    private static byte[] Read104(Socket Station)
    {
        Assert.True(Ui.PumpUntil(() => Station.Available >= 2));
        byte[] Head = new byte[2];
        Station.Receive(Head);
        // Head[1] counts the octets after the length octet, so the body is read once that many are
        // there.
        Assert.True(Ui.PumpUntil(() => Station.Available >= Head[1]));
        byte[] Frame = new byte[Head[1] + 2];
        Head.CopyTo(Frame, 0);
        Station.Receive(Frame, 2, Head[1], SocketFlags.None);
        return Frame;
    }

    [Fact]
    public void Over104RequestsGoAtFirstAndRepeatTimeAndIFramesAreAcknowledged()
    {
        Form1 Main = Ui.Start();
        // Port 0 lets the system pick a free port.
        TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
        Listener.Start();
        Main.OneSecondTimer.Stop();
        try
        {
            Main.TCPRadioButton.Checked = true;
            Main.ControlledIPTextBox.Text = "127.0.0.1";
            Main.IPPortTextBox.Text = ((IPEndPoint)Listener.LocalEndpoint).Port.ToString();
            // w = 2: one S-frame after every two I-frames received.
            Main.WTextBox.Text = "2";
            DataGridView Grid = Ui.Find<DataGridView>(Main.ControllingForm);
            AddRow(Main, "General Interrogation", "2", "3", "1", "0");
            Grid["Enabled", AddRow(Main, "Counter Interrogation", "2", "0", "1", "0")].Value = false;
            AddRow(Main, "Reset Link", "2", "0", "1", "0");                                  // 101 only

            Assert.True(Main.StartControlling());
            Socket Station = Listener.AcceptSocket();
            Assert.Equal(new byte[] { 0x68, 4, 0x07, 0, 0, 0 }, Read104(Station));           // STARTDT act
            Station.Send(new byte[] { 0x68, 4, 0x0B, 0, 0, 0 });                            // STARTDT con
            Assert.True(Ui.PumpUntil(() => IEC.IEC104_DT_Started));

            Seconds(Main, 2);
            Assert.Equal(0, Station.Available);
            // First Time 2 brings the request on the third tick; N(S) and N(R) are both 0.
            Seconds(Main, 1);
            Assert.Equal(new byte[] { 0x68, 14, 0, 0, 0, 0, 100, 1, 6, 0, 1, 0, 0, 0, 0, 20 }, Read104(Station));
            Assert.Equal(0, Station.Available);                                              // not the disabled row, nor the 101 one

            // Two I-frames (w = 2): the single point 321 of the interrogation and its termination
            Station.Send(new byte[] { 0x68, 14, 0, 0, 2, 0, 1, 1, 20, 0, 1, 0, 0x41, 1, 0, 1 });
            // Send number 1 (2 >> 1); both frames give receive number 1, acknowledging the
            // interrogation.
            Station.Send(new byte[] { 0x68, 14, 2, 0, 2, 0, 100, 1, 10, 0, 1, 0, 0, 0, 0, 20 });
            // Octets 4 and 5 hold 4, which is N(R) 2 shifted up one bit.
            Assert.Equal(new byte[] { 0x68, 4, 1, 0, 4, 0 }, Read104(Station));              // S-frame, N(R) 2
            // Object 0x41 + 1 × 256 = 321; SIQ 1 is on.
            Assert.Contains(PointView.PointListView.Rows.Cast<DataGridViewRow>(), r => "321".Equals(r.Cells[(int)PointListDatagridComponents_e.ObjectAddressColumnIndex].Value)
                                                                                   && "On".Equals(r.Cells[(int)PointListDatagridComponents_e.ValueColumnIndex].Value));

            Seconds(Main, 2);
            Assert.Equal(0, Station.Available);
            // Repeat Time 3 brings it three ticks after the first. Now N(S) is 1 and N(R) is 2.
            Seconds(Main, 1);
            Assert.Equal(new byte[] { 0x68, 14, 2, 0, 4, 0, 100, 1, 6, 0, 1, 0, 0, 0, 0, 20 }, Read104(Station));
        }
        finally
        {
            Main.StopCommunication();
            Main.OneSecondTimer.Start();
            Listener.Stop();
        }
    }

    private static void Expect(BRAVIRASerial Line, params byte[] Expected)
    {
        byte[] Bytes = new byte[Expected.Length];
        int Got = 0;
        // GetMessage can return part of a frame, so its counts add up until the buffer is full.
        Ui.PumpUntil(() => (Got += Line.GetMessage(ref Bytes, Got, Bytes.Length - Got, true)) >= Bytes.Length);
        Assert.Equal(Expected, Bytes);
    }

    private static void Answer(BRAVIRASerial Line, params byte[] Bytes)
    {
        // The whole frame goes as header, with empty data.
        IECMessage_t Message = new IECMessage_t { IECHeader = Bytes, Data = new byte[0] };
        Message.S.HeaderLength = Bytes.Length;
        Line.SendMessage(ref Message, true);
    }

    // Fixed length frame of link address 3
    private static byte[] Fixed(byte Control)
    {
        return new byte[] { 0x10, Control, 3, (byte)(Control + 3), 0x16 };
    }

    [Fact]
    public void Over101TheLinkIsResetPolledAndAConfirmedRequestIsRepeatedUntilAnswered()
    {
        Form1 Main = Ui.Start();
        Process Socat = Ui.Line("/tmp/c1", "/tmp/c2");
        BRAVIRASerial Line = new BRAVIRASerial();                   // the controlled station's end
        Main.OneSecondTimer.Stop();
        try
        {
            Main.SerialRadioButton.Checked = true;
            Main.ControlledComPortTextBox.Text = "/tmp/c1";
            Main.LinkAddressTextBox.Text = "3";
            // These sizes give the command frame below: 1-octet link address, cause and common
            // address, and a 2-octet object address.
            Main.DataLinkAddressSizeComboBox.SelectedItem = Main.CauseOfTransmissionSizeComboBox.SelectedItem = Main.CommonAddressSizeComboBox.SelectedItem = "1";
            Main.ObjectAddressSizeComboBox.SelectedItem = "2";
            Main.DataLinkConfirmCheckBox.Checked = true;
            Main.ResponseTimeoutTextBox.Text = "1";
            Main.Class12PollPeriodTextBox.Text = "2";
            Main.FailureLimitTextBox.Text = "2";
            AddRow(Main, "Single Command", "0", "0", "5", "1");
            Assert.True(Line.OpenPort("/tmp/c2", 9600, true));

            Assert.True(Main.StartControlling());
            Expect(Line, Fixed(0x49));                                  // request link status
            Answer(Line, Fixed(0x0B));                                  // link status
            Expect(Line, Fixed(0x40));                                  // reset link
            // 0x20 is ACD, so the class 1 poll comes next. 0x7A is class 1 with FCB 1 (0x40 + 0x20
            // + 0x10 + 10).
            Answer(Line, Fixed(0x20));                                  // ack, ACD
            Expect(Line, Fixed(0x7A));                                  // class 1 poll, FCB 1
            // Function 9: no data.
            Answer(Line, Fixed(0x09));                                  // no data

            // At First Time 0: the single command as confirmed user data, FCB 0; no answer: repeated the same
            byte[] Command = { 0x68, 9, 9, 0x68, 0x53, 3, 45, 1, 6, 1, 5, 0, 1, 0x91, 0x16 };
            // 0x53 is confirmed user data with FCB 0 (0x40 + 0x10 + 3). The length 9 counts
            // control, link and seven ASDU octets. The checksum 0x53 + 3 + 45 + 1 + 6 + 1 + 5 + 0
            // + 1 = 0x91.
            Assert.False(Seconds(Main, 1));
            Expect(Line, Command);
            // Response timeout 1: the second tick times out, and the same frame goes again.
            Assert.True(Seconds(Main, 2));
            Expect(Line, Command);
            // 0xE5 is the single-character ack.
            Answer(Line, 0xE5);
            Expect(Line, Fixed(0x7B));                                  // class 2 poll (period over), FCB 1
            Answer(Line, Fixed(0x09));

            // The next class 2 poll goes unanswered: repeated once, then the link starts again (failure limit 2)
            Assert.False(Seconds(Main, 2));
            // 0x5B keeps the class 2 function with FCB 0, toggled from the 0x7B before it.
            Expect(Line, Fixed(0x5B));
            Assert.True(Seconds(Main, 2));
            Expect(Line, Fixed(0x5B));
            Assert.True(Seconds(Main, 2));
            // The second failure reaches the limit of 2, so the link starts again from the status
            // request.
            Expect(Line, Fixed(0x49));
        }
        finally
        {
            Main.StopCommunication();
            Main.OneSecondTimer.Start();
            Line.Close();
            Socat.Kill();
        }
    }
}
