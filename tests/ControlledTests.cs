using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using IEC60870;
using Xunit;

public class ControlledTests
{
    // Single point 100 and a single command 200 whose feedback point is 100, on common address 1
    private static void AddPoints(Form1 Main)
    {
        Ui.AnswerDialogs(DialogResult.OK, Dialog =>
        {
            TextBox[] Boxes = Dialog.Controls.OfType<TextBox>().ToArray();
            Boxes[1].Text = "100";
            Boxes[2].Text = "1";
            Boxes[19].Text = "200";
            Boxes[20].Text = "1";
        });
        Main.Controlled.ControlledEditToolStripMenuItem.DropDownItems[0].PerformClick();
        DataGridView Grid = Ui.Find<DataGridView>(Main.ControlledForm);
        DataGridViewRow Command = Grid.Rows.Cast<DataGridViewRow>().First(r => r.Cells["Object"].Value.ToString() == "200");
        Command.Cells["AltVal_Link"].Value = "100";
    }

    // Whole 104 frames read from the peer, while the program runs its link
    private static List<byte[]> Read104(Form1 Main, NetworkStream Stream, Func<List<byte[]>, bool> Enough)
    {
        var Frames = new List<byte[]>();
        var Pending = new List<byte>();
        Ui.PumpUntil(() =>
        {
            while (Stream.DataAvailable)
                Pending.Add((byte)Stream.ReadByte());
            while (Pending.Count >= 2 && Pending.Count >= Pending[1] + 2)
            {
                Frames.Add(Pending.Take(Pending[1] + 2).ToArray());
                Pending.RemoveRange(0, Pending[1] + 2);
            }
            return Enough(Frames);
        }, 8000);
        return Frames;
    }

    private static bool IsIFrame(byte[] f, int Type, int Cause) { return f.Length > 8 && (f[2] & 1) == 0 && f[6] == Type && (f[8] & 0x3f) == Cause; }

    [Fact]
    public void Controlled104AnswersStartdtInterrogationAndCommand()
    {
        Form1 Main = Ui.Start();
        Main.TCPRadioButton.Checked = true;
        Main.IPPortTextBox.Text = "2404";
        AddPoints(Main);
        Assert.True(Main.StartControlled());
        try
        {
            using (var Peer = new TcpClient("127.0.0.1", 2404))
            {
                NetworkStream Stream = Peer.GetStream();
                Stream.Write(new byte[] { 0x68, 4, 0x07, 0, 0, 0 }, 0, 6);
                Assert.Contains(Read104(Main, Stream, f => f.Any(x => x[2] == 0x0B)), f => f[2] == 0x0B);

                // General interrogation: ACT CON, the points with their values, ACT TERM
                Stream.Write(new byte[] { 0x68, 0x0E, 0, 0, 0, 0, 100, 1, 6, 0, 1, 0, 0, 0, 0, 20 }, 0, 16);
                List<byte[]> Frames = Read104(Main, Stream, f => f.Any(x => IsIFrame(x, 100, 10)));
                Assert.Contains(Frames, f => IsIFrame(f, 100, 7));
                byte[] Points = Frames.First(f => IsIFrame(f, 1, 20));
                Assert.Equal(new byte[] { 100, 0, 0, 0 }, Points.Skip(12).Take(4).ToArray());     // object 100, off
                Assert.True(Frames.FindIndex(f => IsIFrame(f, 100, 10)) > Frames.IndexOf(Points));

                // Single command on 200 switches its feedback point 100 on
                Stream.Write(new byte[] { 0x68, 0x0E, 2, 0, 0, 0, 45, 1, 6, 0, 1, 0, 200, 0, 0, 1 }, 0, 16);
                Frames = Read104(Main, Stream, f => f.Any(x => (x[6] == 1 || x[6] == 30) && x[12] == 100));
                Assert.Contains(Frames, f => IsIFrame(f, 45, 7));
                byte[] Feedback = Frames.First(f => (f[6] == 1 || f[6] == 30) && f[12] == 100);
                Assert.Equal(1, Feedback[15] & 1);
            }
        }
        finally
        {
            Main.StopCommunication();
        }
        Assert.Equal(OperationalMode_e.Inactive, IEC.OperationalMode);
    }

    private static byte[] Fixed(int Control, int Link) { return new byte[] { 0x10, (byte)Control, (byte)Link, (byte)(Control + Link), 0x16 }; }

    [Fact]
    public void Controlled101AnswersLinkStatusResetAndClassPolls()
    {
        Form1 Main = Ui.Start();
        Process Socat = Ui.Line("/tmp/iec101a", "/tmp/iec101b");
        try
        {
            Main.SerialRadioButton.Checked = true;
            Main.ControllingComPortTextBox.Text = "/tmp/iec101a";
            AddPoints(Main);
            int Link = UserEntries.LinkAdrs;
            Assert.True(Main.StartControlled());

            using (var Line = new FileStream("/tmp/iec101b", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1))
            {
                Func<byte[], int, byte[]> Ask = (Frame, Length) =>
                {
                    Line.Write(Frame, 0, Frame.Length);
                    Line.Flush();
                    byte[] Answer = new byte[Length];
                    var Read = System.Threading.Tasks.Task.Run(() => { int n = 0; while (n < Length) n += Line.Read(Answer, n, Length - n); });
                    Assert.True(Ui.PumpUntil(() => Read.IsCompleted, 5000));
                    return Answer;
                };

                Assert.Equal(11, Ask(Fixed(0x49, Link), 5)[1] & 0x0f);                // request link status: link status
                Assert.Equal(0, Ask(Fixed(0x40, Link), 5)[1] & 0x0f);                 // reset link: ack
                byte[] Class2 = Ask(Fixed(0x7B, Link), 5);                             // class 2 poll (FCB 1)
                Assert.Contains(Class2[0], new byte[] { 0x10, 0x68 });
                Assert.Equal(0x20, Class2[1] & 0x20);                                 // ACD: class 1 data waits
                byte[] Class1 = Ask(Fixed(0x5A, Link), 17);                           // class 1 poll (FCB 0): end of initialization
                Assert.Equal(new byte[] { 0x68, 11, 11, 0x68 }, Class1.Take(4).ToArray());
                Assert.Equal(new byte[] { 70, 1, 4, 0, 1, 0, 0, 0, 1 }, Class1.Skip(6).Take(9).ToArray());    // one object, address 0, its cause last
            }
        }
        finally
        {
            Main.StopCommunication();
            Socat.Kill();
        }
    }

    [Fact]
    public void StartWithoutLicenceIsRefused()
    {
        Form1 Main = Ui.Start();
        List<string> Titles = Ui.AnswerDialogs(DialogResult.OK);
        Main.ControlledToolStripMenuItem.PerformClick();
        Assert.Equal(new[] { "License" }, Titles);
        Assert.Equal(OperationalMode_e.Inactive, IEC.OperationalMode);
    }
}
