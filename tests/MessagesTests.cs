using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using IEC60870;
using Xunit;

/// <summary>
/// The form and the static state are shared by all tests, so Dispose puts back what UseMedium and
/// the pause test change.
/// </summary>
public class MessagesTests : IDisposable
{
    private readonly Form1 Main = Ui.Start();
    private readonly bool Was104 = UserEntries.IEC60870_5_104;
    private readonly int WasObjectAddressSize = UserEntries.ObjectAddressSize;

    // 104 I-frames: a general interrogation to common address 7, and single point 100 = On in answer
    private static readonly byte[] Interrogation = { 0x68, 0x0E, 0x00, 0x00, 0x00, 0x00, 0x64, 0x01, 0x06, 0x00, 0x07, 0x00, 0x00, 0x00, 0x00, 0x14 };
    /// <summary>
    /// N(R) is the second octet pair shifted right by one: 0x0002 gives N(R):1. The information
    /// object address 0x64 0x00 0x00 is 100.
    /// </summary>
    private static readonly byte[] SinglePoint = { 0x68, 0x0E, 0x00, 0x00, 0x02, 0x00, 0x01, 0x01, 0x14, 0x00, 0x07, 0x00, 0x64, 0x00, 0x00, 0x01 };
    // and single command 500 = On after it
    private static readonly byte[] SingleCommand = { 0x68, 0x0E, 0x02, 0x00, 0x02, 0x00, 0x2D, 0x01, 0x06, 0x00, 0x07, 0x00, 0xF4, 0x01, 0x00, 0x01 };

    /// <summary>
    /// The view and point list start empty, so the assertions on text and row counts see only this
    /// test's frames.
    /// </summary>
    public MessagesTests()
    {
        Main.ShowView(Main.MessagesForm);
        Main.ClearMessagesViewToolStripMenuItem.PerformClick();
        PointView.ReInitPointView();
    }

    public void Dispose()
    {
        Main.PauseCommMessagesToolStripMenuItem.Checked = false;
        UserEntries.IEC60870_5_104 = Was104;
        UserEntries.ObjectAddressSize = WasObjectAddressSize;
    }

    /// <summary>
    /// The object address size follows the frames used here: three octets in the 104 frames, two in
    /// the 101 frames.
    /// </summary>
    private static void UseMedium(bool IEC104)
    {
        UserEntries.IEC60870_5_104 = IEC104;
        UserEntries.ObjectAddressSize = IEC104 ? 3 : 2;
        IEC.ReadyToStartCommunication(false);
    }

    // As Form1_Comm does: parse the bytes, then show every frame queued; returns the last one
    private IECMessage_t Feed(bool FromControlling, byte[] Bytes, DateTime ArrivalTime = default(DateTime))
    {
        IECMessage_t Message = new IECMessage_t();
        int Length = Bytes.Length;

        // The parser takes the buffer by ref, so a copy keeps the shared static frames unchanged
        // for later tests.
        Bytes = (byte[])Bytes.Clone();
        // One buffer can hold several frames, so parsing repeats until it reports no further
        // message.
        while (IEC.IsValidMessage(ref Bytes, ref Length, FromControlling, ArrivalTime) != ParseStatus_e.NoMessageYet) { }
        IEC.InitIECMessage(ref Message);
        // Every parsed frame is shown, not only the last, as the two-frame test needs.
        while (IEC.GetNextIECRecMessage(ref Message))
            Main.ShowIECMessage(ref Message);
        return Message;
    }

    [Fact]
    public void A104FrameIsShownDecodedCountedAndItsPointListed()
    {
        UseMedium(true);
        IECMessage_t StartDT = new IECMessage_t();
        IEC.InitIECMessage(ref StartDT);
        IEC.BuildIEC104ControlMessage(ref StartDT, IEC104Message_e.Control_StartDT_Ack, true);

        // The time given here must match the one the first assertion expects in the text.
        Feed(true, StartDT.IECHeader, new DateTime(2024, 3, 5, 14, 2, 7, 123));
        Feed(true, Interrogation);
        Feed(false, SinglePoint);
        Feed(true, SingleCommand);

        string Text = Main.MessagesRTB.Text;
        // The STARTDT frame is built locally, so it is the only one with a set arrival time.
        Assert.Contains("05-Mar-2024 14:02:07.123  From Controlling Station\n68 04 07 00 00 00 \nU-Format STARTDT act\n", Text);
        Assert.Contains("68 0E 00 00 00 00 64 01 06 00 07 00 00 00 00 14 \nI-Format N(S):0 N(R):0\nGeneral Interrogation  Cause:Activation  Common Address:7\n", Text);
        Assert.Contains("From Controlled Station\n", Text);
        // This frame comes from the controlled station, so only it counts in ControlledGood. The
        // three others count as Controlling.
        Assert.Contains("I-Format N(S):0 N(R):1\nSingle Point  Cause:StationInterrogation  Common Address:7\n     Object Flags        Value     Time\n     100                 On\n", Text);
        // The command's line shows no value left from an earlier frame
        Assert.Matches("Single Cmd  Cause:Activation  Common Address:7\n     Object Flags        Value     Time\n     500    Execute, On, No Pulse Information *\n", Text);
        Assert.Equal("3", Main.ControllingGoodTextBox.Text);
        Assert.Equal("1", Main.ControlledGoodTextBox.Text);
        Assert.Equal(4, Main.SavedMessageCount);

        // Only the monitor-direction point goes to the Point List
        Assert.Equal(1, PointView.PointListView.Rows.Count);
        DataGridViewRow Row = PointView.PointListView.Rows[0];
        // The seventh cell is empty because this point carried no time.
        Assert.Equal(new object[] { "0", "7", "100", "Single Point", "StationInterrogation", "On", "" }, Row.Cells.Cast<DataGridViewCell>().Take(7).Select(c => c.Value));

    }

    // 104 I-frame of 100 single points in sequence from object address First, all On
    private static byte[] Points(int First)
    {
        // The 115 octets are 2 for start and length, 13 for the rest of the header, and 100
        // one-octet values, all set to 1 (On) by this fill. The length octet 113 is 115 - 2.
        byte[] Frame = Enumerable.Repeat((byte)1, 115).ToArray();
        // 0xE4 is the sequence bit 0x80 plus a count of 100. Cause 0x14 is 20, interrogated by
        // station. First fills the two low octets of the three-octet address, so it must stay
        // below 65536.
        new byte[] { 0x68, 113, 0, 0, 2, 0, 1, 0xE4, 0x14, 0, 7, 0, (byte)First, (byte)(First >> 8), 0 }.CopyTo(Frame, 0);
        return Frame;
    }

    [Fact]
    public void PointListKeepsItsRowsThroughAGeneralInterrogationTickAndAStop()
    {
        UseMedium(true);
        Feed(false, Points(1));
        Feed(false, Points(101));
        Feed(false, Points(201));
        DataGridViewRowCollection Rows = PointView.PointListView.Rows;
        // Three frames of 100 points at addresses 1, 101 and 201 give 300 rows.
        Assert.Equal(300, Rows.Count);

        // 300 points updated in the last seconds stay highlighted through a tick
        PointView.PointListViewOneSecondTimer();
        Assert.All(Rows.Cast<DataGridViewRow>(), r => Assert.True(r.Selected));

        // After a stop the rows stay; the same points update them, with no row added, highlighted for 5 ticks
        Main.StopCommunication();
        // Frame 101 updates rows 101 to 200, which are list indexes 100 to 199 and the only ones
        // selected afterwards.
        Feed(false, Points(101));
        Assert.Equal(300, Rows.Count);
        Assert.Equal(Enumerable.Range(1, 300).Select(i => i.ToString()), Rows.Cast<DataGridViewRow>().Select(r => r.Cells[(int)PointListDatagridComponents_e.ObjectAddressColumnIndex].Value));
        Assert.Equal(Enumerable.Range(0, 300).Select(i => i >= 100 && i < 200), Rows.Cast<DataGridViewRow>().Select(r => r.Selected));
        // Five ticks clear the highlight. The check after one tick above shows that a single tick
        // does not.
        for (int i = 0; i < 5; i++)
            PointView.PointListViewOneSecondTimer();
        Assert.DoesNotContain(Rows.Cast<DataGridViewRow>(), r => r.Selected);
    }

    [Fact]
    public void EventsLogTheSelectedTypesWithTheirTime()
    {
        UseMedium(true);
        // Event logging is per ASDU type. The label entries in ASDUEvents have no type and are
        // skipped.
        CheckBox Timed = Main.ASDUEvents.First(a => !a.IsLabel && a.ASDUType == ASDUTypes_e.M_SP_TB_1).CB;
        CheckBox Untimed = Main.ASDUEvents.First(a => !a.IsLabel && a.ASDUType == ASDUTypes_e.M_SP_NA_1).CB;
        // The checkbox states are shared by every test, so they are put back after the feeds.
        bool WasTimed = Timed.Checked, WasUntimed = Untimed.Checked;
        Timed.Checked = true;
        Untimed.Checked = false;
        RichTextBox Events = Ui.Find<RichTextBox>(Main.EventForm);
        // The event log keeps text from earlier tests, so only what comes after this length is
        // checked.
        int Logged = Events.TextLength;

        // Single point 101 = On at 05-Mar-2024 14:34:12.345 (seven-octet time)
        Feed(false, new byte[] { 0x68, 0x15, 0x00, 0x00, 0x02, 0x00, 0x1E, 0x01, 0x03, 0x00, 0x07, 0x00, 0x65, 0x00, 0x00, 0x01,
                                 0x39, 0x30, 0x22, 0x0E, 0x05, 0x03, 0x18 });
        // This untimed point's type is unchecked here, so it must add no event line.
        Feed(false, SinglePoint);
        Timed.Checked = WasTimed;
        Untimed.Checked = WasUntimed;

        Assert.Contains("     101                 On        05-Mar-2024 14:34:12.345\n", Main.MessagesRTB.Text);
        string[] Lines = Events.Text.Substring(Logged).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Single(Lines);
        Assert.EndsWith("] Single Point Event (7-Octet Time) Index:101, Cause:Spontaneous, Value:On, At:05-Mar-2024 14:34:12.345", Lines[0]);
    }

    [Fact]
    public void A101FrameWithABadChecksumIsCountedBadAndMarked()
    {
        UseMedium(false);
        IECMessage_t Fixed = new IECMessage_t();
        IEC.InitIECMessage(ref Fixed);
        IEC.BuildIEC101FixedLengthMessage(ref Fixed, 3, 0x49);      // request link status to link 3
        byte[] Bytes = Fixed.IECHeader.Take(Fixed.S.HeaderLength).ToArray();
        // The checksum is octet 3: 0x49 + 3 = 0x4C, and adding one gives the 0x4D shown in
        // brackets as bad.
        Bytes[3]++;

        Feed(true, Bytes);

        Assert.Equal("1", Main.ControllingBadTextBox.Text);
        Assert.Equal("0", Main.ControllingGoodTextBox.Text);
        Assert.Contains("\n10 49 03 [4D] 16 \nBad frame: Request Link States, DIR:0, PRM:1, FCV:0, Data Link Address:3\n", Main.MessagesRTB.Text);
    }

    [Fact]
    public void Two101FramesInOneBufferWithATwoOctetLinkAddressAreBothShown()
    {
        // The size choices are set before UseMedium, so they are in force when the frames are
        // parsed.
        Main.SerialRadioButton.Checked = true;
        Main.DataLinkAddressSizeComboBox.SelectedItem = "2";
        Main.CauseOfTransmissionSizeComboBox.SelectedItem = Main.CommonAddressSizeComboBox.SelectedItem = "1";
        UseMedium(false);

        // From link 258: single points 40000 = On and 40001 = Off, then a protection event of object 5 that lasted 1234 ms
        IECMessage_t Last = Feed(false, new byte[] { 0x68, 0x0D, 0x0D, 0x68, 0x08, 0x02, 0x01, 0x01, 0x02, 0x03, 0x07, 0x40, 0x9C, 0x01, 0x41, 0x9C, 0x00, 0xD2, 0x16,
                                                     0x68, 0x0F, 0x0F, 0x68, 0x08, 0x02, 0x01, 0x11, 0x01, 0x03, 0x07, 0x05, 0x00, 0x02, 0xD2, 0x04, 0x39, 0x30, 0x22, 0x8F, 0x16 });

        string Text = Main.MessagesRTB.Text;
        Assert.Contains("Length:13, Data Link Address:258\nSingle Point  Cause:Spontaneous  Common Address:7\n", Text);
        Assert.Contains("\n     40000               On\n     40001               Off\n", Text);
        Assert.Contains("Length:15, Data Link Address:258\nProtection equipment event (3-Octet time)  Cause:Spontaneous  Common Address:7\n", Text);
        Assert.Equal("2", Main.ControlledGoodTextBox.Text);
        // Feed returns the last frame queued, so this checks the second of the two.
        Assert.Equal(TimeSpan.FromMilliseconds(1234), Last.ASDUInformation[0].EventTime.TimeSpan);
    }

    [Fact]
    public void FindFindNextAndFindPreviousSelectTheOccurrences()
    {
        UseMedium(true);
        Feed(false, SinglePoint);
        Feed(true, Interrogation);
        Feed(false, SinglePoint);
        RichTextBox Rtb = Main.MessagesRTB;
        // There are two "Single Point" headers, one per SinglePoint frame. The interrogation frame
        // shows "General Interrogation" only.
        int First = Rtb.Text.IndexOf("Single Point"), Second = Rtb.Text.IndexOf("Single Point", First + 1);
        Rtb.Select(Rtb.TextLength, 0);                                      // where new frames leave the caret

        Ui.AnswerDialogs(DialogResult.OK, Dialog => Dialog.Controls.OfType<TextBox>().First().Text = "single point");
        Main.MessagesFindToolStripMenuItem.PerformClick();
        // The lower-case text still finds "Single Point", at 12 characters. Find goes to the first
        // one even though the caret sits at the end.
        Assert.Equal(new[] { First, 12 }, new[] { Rtb.SelectionStart, Rtb.SelectionLength });

        Main.MessagesFindNextToolStripMenuItem.PerformClick();
        Assert.Equal(Second, Rtb.SelectionStart);

        // With no further occurrence, Find Next shows a dialog titled "Find" and keeps the
        // selection.
        var Titles = Ui.AnswerDialogs(DialogResult.OK);
        Main.MessagesFindNextToolStripMenuItem.PerformClick();
        Assert.Equal(new[] { "Find" }, Titles);
        Assert.Equal(Second, Rtb.SelectionStart);

        Main.MessagesFindPreviousToolStripMenuItem.PerformClick();
        Assert.Equal(First, Rtb.SelectionStart);
    }

    [Fact]
    public void PauseScrollingKeepsTheViewWhereItIs()
    {
        UseMedium(true);
        // Forty frames give more lines than the box shows, so it can scroll.
        for (int i = 0; i < 40; i++)
            Feed(false, SinglePoint);
        RichTextBox Rtb = Main.MessagesRTB;
        Rtb.Select(0, 0);
        Rtb.ScrollToCaret();

        Main.PauseCommMessagesToolStripMenuItem.PerformClick();
        Assert.True(Main.PauseCommMessagesToolStripMenuItem.Checked);
        int Length = Rtb.TextLength;
        Feed(false, SinglePoint);
        Assert.True(Rtb.TextLength > Length);
        // The character at the top-left corner is still index 0, so the view did not move while
        // paused.
        Assert.Equal(0, Rtb.GetCharIndexFromPosition(new Point(1, 1)));

        Main.PauseCommMessagesToolStripMenuItem.PerformClick();
        Feed(false, SinglePoint);
        Assert.True(Rtb.GetCharIndexFromPosition(new Point(1, 1)) > 0);
    }

    [Fact]
    public void SaveClearOpenShowsTheSameFramesWithTheirTimes()
    {
        UseMedium(true);
        // Arrival times are given so that the reopened text, which carries them, can equal the
        // text shown.
        Feed(true, Interrogation, new DateTime(2023, 5, 6, 7, 8, 9, 120));
        Feed(false, SinglePoint, new DateTime(2023, 5, 6, 7, 8, 9, 345));
        string Shown = Main.MessagesRTB.Text, FileName = Path.GetTempFileName();

        Main.SaveMessages(FileName);
        Main.ClearMessagesViewToolStripMenuItem.PerformClick();
        Assert.Equal("", Main.MessagesRTB.Text);
        Assert.Equal("0", Main.ControlledGoodTextBox.Text);
        Assert.Equal(0, Main.SavedMessageCount);

        Main.OpenMessages(FileName);
        Assert.Equal(Shown, Main.MessagesRTB.Text);

        // A file with a line that cannot be read: a message, and nothing shown from it
        File.AppendAllText(FileName, "Controlled 2023-05-06 xx 68 04 07 00 00 00\n");
        var Titles = Ui.AnswerDialogs(DialogResult.OK);
        Main.OpenMessages(FileName);
        Assert.Equal(new[] { "Open Messages" }, Titles);
        // The unreadable line adds nothing. The text shown is the same as before it was appended.
        Assert.Equal(Shown, Main.MessagesRTB.Text);
        File.Delete(FileName);
    }
}
