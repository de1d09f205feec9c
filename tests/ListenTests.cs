using System.Diagnostics;
using System.IO;
using IEC60870;
using Xunit;

public class ListenTests
{
    [Fact]
    public void Listen101ShowsTheFramesOfBothStationsWithTheirDirection()
    {
        Form1 Main = Ui.Start();
        // Each pty pair joins the port the program reads (the A path) with a B path the test
        // writes to, so bytes written to B arrive as received frames.
        Process ToControlling = Ui.Line("/tmp/iecla", "/tmp/ieclb");
        Process ToControlled = Ui.Line("/tmp/iecca", "/tmp/ieccb");
        try
        {
            Main.SerialRadioButton.Checked = true;
            Main.ControllingComPortTextBox.Text = "/tmp/iecla";
            Main.ControlledComPortTextBox.Text = "/tmp/iecca";
            // The fixed-length frame sum is control plus address, cut to a byte: with link 3, 0x49
            // + 3 = 0x4C.
            int Link = UserEntries.LinkAdrs;
            Main.ClearMessagesViewToolStripMenuItem.PerformClick();
            Assert.True(Main.StartListening());

            // Request link status from the controlling station, its answer from the controlled station
            File.WriteAllBytes("/tmp/ieclb", new byte[] { 0x10, 0x49, (byte)Link, (byte)(0x49 + Link), 0x16 });
            // Each frame is awaited before the next is written, so their order in the view is
            // known.
            Assert.True(Ui.PumpUntil(() => Main.MessagesRTB.Text.Contains("From Controlling")));
            File.WriteAllBytes("/tmp/ieccb", new byte[] { 0x10, 0x0B, (byte)Link, (byte)(0x0B + Link), 0x16 });
            Assert.True(Ui.PumpUntil(() => Main.MessagesRTB.Text.Contains("From Controlled")));

            string Text = Main.MessagesRTB.Text;
            Assert.True(Text.IndexOf("10 49 ") < Text.IndexOf("From Controlled"));
            Assert.True(Text.IndexOf("From Controlled") < Text.IndexOf("10 0B "));
            Assert.Equal("1", Main.ControllingGoodTextBox.Text);
            Assert.Equal("1", Main.ControlledGoodTextBox.Text);
        }
        finally
        {
            // Killing socat removes its links, and the next run's Line deletes any links left
            // behind.
            Main.StopCommunication();
            ToControlling.Kill();
            ToControlled.Kill();
        }
    }
}
