using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace IEC60870
{
    // The Messages view: every frame decoded, the statistics, its Edit menu and the message files
    public partial class Form1 : Form
    {
        /// <summary>
        /// This format is shown in the view; the file format below must stay the one OpenMessages
        /// parses, its single space splitting each time into a date field and a time field.
        /// </summary>
        private const string MessageTimeFormat = "dd-MMM-yyyy HH:mm:ss.fff";
        private const string MessageFileTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

        internal RichTextBox MessagesRTB;
        internal TextBox ControllingGoodTextBox, ControllingBadTextBox, ControlledGoodTextBox, ControlledBadTextBox, TimeoutTextBox;
        /// <summary>
        /// Reset only by Clear; each frame counts against the station that sent it.
        /// </summary>
        private int ControllingGood, ControllingBad, ControlledGood, ControlledBad, Timeouts;

        // The last frames shown, oldest first from NextSavedMessage - SavedMessageCount
        internal SavedMessages_t[] SavedMessages = new SavedMessages_t[(int)MiscParameters_e.NumberOfSavedMessages];
        /// <summary>
        /// NextSavedMessage is the slot written next, and SavedMessageCount stops at the array
        /// length; with 10 slots, Next 3 and Count 10, the oldest frame is in slot 3.
        /// </summary>
        internal int SavedMessageCount, NextSavedMessage;

        /// <summary>
        /// Kept between searches and offered again in the Find dialog.
        /// </summary>
        private string SearchText = "";

        #region The view

        private void InitMessagesView()
        {
            int Y = (int)MessagesComponents_e.CommStatistics_Y;

            MessagesForm.Controls.Add(StatisticsLabel("Controlling", (int)MessagesComponents_e.ControllingLabel_X));
            MessagesForm.Controls.Add(StatisticsLabel("Controlled", (int)MessagesComponents_e.ControlledLabel_X));
            MessagesForm.Controls.Add(StatisticsLabel("Timeouts", (int)MessagesComponents_e.TimeoutLabel_X));
            ControllingGoodTextBox = StatisticsTextBox((int)MessagesComponents_e.ControllingGoodTextBox_X, false);
            ControllingBadTextBox = StatisticsTextBox((int)MessagesComponents_e.ControllingBadTextBox_X, true);
            ControlledGoodTextBox = StatisticsTextBox((int)MessagesComponents_e.ControlledGoodTextBox_X, false);
            ControlledBadTextBox = StatisticsTextBox((int)MessagesComponents_e.ControlledBadTextBox_X, true);
            TimeoutTextBox = StatisticsTextBox((int)MessagesComponents_e.TimeoutTextBox_X, true);

            MessagesRTB = new RichTextBox();
            MessagesRTB.Font = new Font("Courier New", 10f, FontStyle.Regular, GraphicsUnit.Point, 0);
            MessagesRTB.Location = new Point((int)MessagesComponents_e.M_X, (int)MessagesComponents_e.M_Y);
            MessagesRTB.ReadOnly = true;
            MessagesRTB.HideSelection = false;
            MessagesForm.Controls.Add(MessagesRTB);
            ShowStatistics();
        }

        private Label StatisticsLabel(string Text, int X)
        {
            Label Lab = new Label();
            Lab.Text = Text;
            Lab.AutoSize = true;
            // Labels sit 3 pixels below the top of the text boxes on the same row.
            Lab.Location = new Point(X, (int)MessagesComponents_e.CommStatistics_Y + 3);
            return Lab;
        }

        // Good counts in black, bad ones and timeouts in red
        private TextBox StatisticsTextBox(int X, bool Bad)
        {
            TextBox Box = new TextBox();
            Box.ReadOnly = true;
            Box.ForeColor = Bad ? Color.Red : Color.Black;
            Box.SetBounds(X, (int)MessagesComponents_e.CommStatistics_Y, (int)MessagesComponents_e.StatisticsTextBox_Width, (int)FormDimensions_e.TextBoxHeight);
            MessagesForm.Controls.Add(Box);
            return Box;
        }

        private void ResizeMessagesView()
        {
            Size Body = ViewBody(MessagesForm).ClientSize;
            // A margin of M_X on both sides and below; Math.Max keeps the size from going negative
            // when the form is made very small.
            MessagesRTB.Size = new Size(Math.Max(0, Body.Width - 2 * (int)MessagesComponents_e.M_X),
                                        Math.Max(0, Body.Height - (int)MessagesComponents_e.M_Y - (int)MessagesComponents_e.M_X));
        }

        private void ShowStatistics()
        {
            ControllingGoodTextBox.Text = ControllingGood.ToString();
            ControllingBadTextBox.Text = ControllingBad.ToString();
            ControlledGoodTextBox.Text = ControlledGood.ToString();
            ControlledBadTextBox.Text = ControlledBad.ToString();
            TimeoutTextBox.Text = Timeouts.ToString();
        }

        internal void CountTimeout()
        {
            Timeouts++;
            ShowStatistics();
        }

        #endregion The view

        #region One frame

        // Show one frame decoded, count it, keep it for Save, and hand its information objects to Events and Point List
        //
        internal void ShowIECMessage(ref IECMessage_t IECMessage)
        {
            bool Bad = (IECMessage.S.IECMessageType == IECMessageType_e.IEC_Error);
            ASDUTypes_e ASDUType = IECMessage.S.ASDUType;
            // Header and data go in one array, so the data error index is shifted by the header
            // length: with a 6-byte header, data error index 2 brackets byte 8.
            byte[] Bytes = new byte[IECMessage.S.HeaderLength + IECMessage.S.DataLength];
            StringBuilder Text = new StringBuilder();
            int Pad = (int)MessagesDisplay_e.Padding;

            Buffer.BlockCopy(IECMessage.IECHeader, 0, Bytes, 0, IECMessage.S.HeaderLength);
            Buffer.BlockCopy(IECMessage.Data, 0, Bytes, IECMessage.S.HeaderLength, IECMessage.S.DataLength);

            if (IECMessage.S.Controlling)
            {
                if (Bad) ControllingBad++; else ControllingGood++;
            }
            else
            {
                if (Bad) ControlledBad++; else ControlledGood++;
            }
            ShowStatistics();

            // Time, direction and the bytes; a byte found in error stands in brackets
            Text.Append(new string('-', (int)MessagesDisplay_e.DividingLineLength) + "\n");
            Text.Append(IECMessage.S.ArrivalTime.ToString(MessageTimeFormat, CultureInfo.InvariantCulture) + "  From " +
                        (IECMessage.S.Controlling ? "Controlling" : "Controlled") + " Station\n");
            for (int i = 0; i < Bytes.Length; i++)
            {
                // A negative data index marks no data byte.
                bool ErrorByte = Bad && (i == IECMessage.S.ErrorIndexHeader || (IECMessage.S.ErrorIndexData >= 0 && i == IECMessage.S.HeaderLength + IECMessage.S.ErrorIndexData));
                Text.Append(ErrorByte ? "[" + Bytes[i].ToString("X2") + "] " : Bytes[i].ToString("X2") + " ");
            }
            Text.Append("\n" + (Bad ? "Bad frame: " : "") + FrameKindText(ref IECMessage) + "\n");

            // Frames without a data part show only the lines above.
            if (IECMessage.S.DataLength > 0)
            {
                Text.Append(IEC.ASDUDescription(ASDUType) + "  Cause:" + IECMessage.S.CauseOfTransmission.ToString() +
                            "  Common Address:" + IECMessage.S.CommonAdrs.ToString() + "\n");
                Text.Append(new string(' ', Pad) + "Object".PadRight((int)MessagesDisplay_e.ObjectAddressWidth) + "Flags".PadRight((int)MessagesDisplay_e.FlagsWidth) +
                            "Value".PadRight((int)MessagesDisplay_e.ValueWidth) + "Time\n");

                for (int i = 0; i < IECMessage.S.ASDUCount; i++)
                {
                    string Address = IECMessage.ASDUInformation[i].ObjectAddress.ToString();
                    string Flags = IEC.FlagsToText(ref IECMessage.ASDUInformation[i], ASDUType);
                    string Value = ValueText(ref IECMessage.ASDUInformation[i], ASDUType);
                    // A seven-octet time carries the date; a shorter one carries only minutes,
                    // seconds and milliseconds.
                    string Time = IECMessage.ASDUInformation[i].EventTime.Defined ?
                                  IECMessage.ASDUInformation[i].EventTime.Time.ToString(IECMessage.ASDUInformation[i].EventTime.SevenOctet ? MessageTimeFormat : "mm:ss.fff", CultureInfo.InvariantCulture) : "";

                    Text.Append(new string(' ', Pad) + Address.PadRight((int)MessagesDisplay_e.ObjectAddressWidth) + Flags.PadRight((int)MessagesDisplay_e.FlagsWidth) +
                                (Value.PadRight((int)MessagesDisplay_e.ValueWidth) + Time).TrimEnd() + "\n");

                    // A bad frame is shown and counted but feeds neither the event log nor the
                    // point list.
                    if (Bad)
                        continue;

                    if (IsEventSelected(ASDUType))
                    {
                        if (IEC.ASDUContainsTime(ASDUType))
                            EventLog.AddEventLogEntry(ref IECMessage, ref Address, ref Value, ref Flags, ref Time);
                        else
                            EventLog.AddEventLogEntry(ref IECMessage, ref Address, ref Value, ref Flags);
                    }

                    // Objects without their own time take the frame's arrival time in the point
                    // list.
                    if (IEC.IsProcessInformationInMonitorDirection(ASDUType))
                        PointView.UpdatePointListView(IECMessage.S.LinkAdrs, IECMessage.S.CommonAdrs, IECMessage.ASDUInformation[i].ObjectAddress, ASDUType,
                                                      IECMessage.S.CauseOfTransmission, Value, Flags,
                                                      Time.Length > 0 ? Time : IECMessage.S.ArrivalTime.ToString(MessageTimeFormat, CultureInfo.InvariantCulture));
                }
            }

            // Add the text; while paused, the view and the selection stay where they were
            bool Paused = PauseCommMessagesToolStripMenuItem.Checked;
            // The character at the top-left corner is the first one visible, used to scroll back
            // after the append.
            int FirstShown = Paused ? MessagesRTB.GetCharIndexFromPosition(new Point(1, 1)) : 0;
            int SelectionStart = MessagesRTB.SelectionStart, SelectionLength = MessagesRTB.SelectionLength;
            // Taken before the append, so it marks where this frame's text begins.
            int FrameStart = MessagesRTB.TextLength;

            MessagesRTB.AppendText(Text.ToString());
            if (Paused)
            {
                MessagesRTB.Select(FirstShown, 0);
                MessagesRTB.ScrollToCaret();
                MessagesRTB.Select(SelectionStart, SelectionLength);
            }
            else
            {
                MessagesRTB.Select(MessagesRTB.TextLength, 0);
                MessagesRTB.ScrollToCaret();
            }

            // The ring entry records this frame's text range in the view, with LastIndex
            // inclusive, and the array Bytes itself, made new for each frame.
            SavedMessages[NextSavedMessage].Shown = true;
            SavedMessages[NextSavedMessage].Rtb = MessagesRTB;
            SavedMessages[NextSavedMessage].FirstIndexIntoRichTextBox = FrameStart;
            SavedMessages[NextSavedMessage].LastIndexIntoRichTextBox = MessagesRTB.TextLength - 1;
            SavedMessages[NextSavedMessage].mt = IECMessage.S.Controlling ? SavedMessageType_e.Controlling : SavedMessageType_e.Controlled;
            SavedMessages[NextSavedMessage].ArrivalTime = IECMessage.S.ArrivalTime;
            SavedMessages[NextSavedMessage].Data = Bytes;
            SavedMessages[NextSavedMessage].DataLength = Bytes.Length;
            // Wraps to slot 0; once the ring is full the oldest entry is overwritten and the count
            // stays at the array length.
            NextSavedMessage = (NextSavedMessage + 1) % SavedMessages.Length;
            if (SavedMessageCount < SavedMessages.Length)
                SavedMessageCount++;
        }

        // 104: the frame format with its sequence numbers or U function; 101: the data link control
        //
        private static string FrameKindText(ref IECMessage_t IECMessage)
        {
            if (!UserEntries.IEC60870_5_104)
                return IEC.IEC101DataLinkText(ref IECMessage);

            switch (IECMessage.S.IECMessageType)
            {
                case IECMessageType_e.IEC104_Information:
                    return "I-Format N(S):" + IECMessage.S.ns.ToString() + " N(R):" + IECMessage.S.nr.ToString();
                case IECMessageType_e.IEC104_Supervisory:
                    return "S-Format N(R):" + IECMessage.S.nr.ToString();
            }

            // A U frame may have several function bits set, and each set bit adds its name.
            IEC104Message_e Function = (IEC104Message_e)IECMessage.S.ControlField;
            string Text = "U-Format";
            if ((Function & IEC104Message_e.Control_StartDT_Ack) != 0) Text += " STARTDT act";
            if ((Function & IEC104Message_e.Control_StartDT_Con) != 0) Text += " STARTDT con";
            if ((Function & IEC104Message_e.Control_StopDT_Ack) != 0) Text += " STOPDT act";
            if ((Function & IEC104Message_e.Control_StopDT_Con) != 0) Text += " STOPDT con";
            if ((Function & IEC104Message_e.Control_TestFR_Ack) != 0) Text += " TESTFR act";
            if ((Function & IEC104Message_e.Control_TestFR_Con) != 0) Text += " TESTFR con";
            return Text;
        }

        // The value of one information object as the type holds it
        //
        private static string ValueText(ref ASDUInformation_t Information, ASDUTypes_e ASDUType)
        {
            switch (ASDUType)
            {
                case ASDUTypes_e.M_SP_NA_1:
                case ASDUTypes_e.M_SP_TA_1:
                case ASDUTypes_e.M_SP_TB_1:
                case ASDUTypes_e.M_PS_NA_1:
                    return IEC.SinglePointValueText((SPI_e)Information.Value);
                case ASDUTypes_e.M_DP_NA_1:
                case ASDUTypes_e.M_DP_TA_1:
                case ASDUTypes_e.M_DP_TB_1:
                case ASDUTypes_e.M_EP_TA_1:
                case ASDUTypes_e.M_EP_TD_1:
                    return IEC.DoublePointValueText((DPI_e)Information.Value);
                case ASDUTypes_e.M_ME_NC_1:
                case ASDUTypes_e.M_ME_TC_1:
                case ASDUTypes_e.M_ME_TF_1:
                case ASDUTypes_e.P_ME_NC_1:
                case ASDUTypes_e.C_SE_NC_1:
                    // ToString uses the current culture, so the decimal separator follows the
                    // user's settings.
                    return Information.FloatValue.ToString();
                case ASDUTypes_e.M_BO_NA_1:
                case ASDUTypes_e.M_BO_TA_1:
                case ASDUTypes_e.M_BO_TB_1:
                case ASDUTypes_e.C_BO_NA_1:
                    return "0x" + Information.Value.ToString("X");
                case ASDUTypes_e.C_SC_NA_1:
                case ASDUTypes_e.C_DC_NA_1:
                case ASDUTypes_e.C_RC_NA_1:
                case ASDUTypes_e.C_RP_NA_1:
                case ASDUTypes_e.C_RD_NA_1:
                case ASDUTypes_e.C_CS_NA_1:
                case ASDUTypes_e.C_CD_NA_1:
                    return "";  // the parser fills no value for these
            }
            // Every other type shows the raw value as a number.
            return Information.Value.ToString();
        }

        #endregion One frame

        #region Edit menu

        private void MessagesFindToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Form Dialog = new Form();
            TextBox SearchBox = new TextBox();
            Button OKButton = new Button(), CancelButton = new Button();

            Dialog.Text = "Find";
            Dialog.Font = Font;
            Dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            Dialog.MinimizeBox = Dialog.MaximizeBox = false;
            Dialog.StartPosition = FormStartPosition.CenterParent;
            Dialog.ClientSize = new Size(320, 80);
            SearchBox.SetBounds(10, 10, 300, (int)FormDimensions_e.TextBoxHeight);
            SearchBox.Text = SearchText;
            OKButton.Text = "OK";
            OKButton.DialogResult = DialogResult.OK;
            OKButton.Location = new Point(150, 45);
            CancelButton.Text = "Cancel";
            CancelButton.DialogResult = DialogResult.Cancel;
            CancelButton.Location = new Point(235, 45);
            Dialog.AcceptButton = OKButton;
            Dialog.CancelButton = CancelButton;
            Dialog.Controls.AddRange(new Control[] { SearchBox, OKButton, CancelButton });

            if (Dialog.ShowDialog() == DialogResult.OK)
            {
                // A new search starts at the top: new frames leave the caret at the end
                SearchText = SearchBox.Text;
                MessagesRTB.Select(0, 0);
                FindInMessages(SearchDirection.Down);
            }
            // A form shown with ShowDialog is not disposed on closing, so it is disposed here.
            Dialog.Dispose();
        }

        private void MessagesFindNextToolStripMenuItem_Click(object sender, EventArgs e) { FindInMessages(SearchDirection.Down); }
        private void MessagesFindPreviousToolStripMenuItem_Click(object sender, EventArgs e) { FindInMessages(SearchDirection.Up); }

        // Select the search text after (Down) or before (Up) the current selection, ignoring case
        //
        private void FindInMessages(SearchDirection Direction)
        {
            int Found = -1;

            // The search starts just after the selection, so Find Next moves past the match
            // already selected.
            if (Direction == SearchDirection.Down)
                Found = MessagesRTB.Text.IndexOf(SearchText, MessagesRTB.SelectionStart + MessagesRTB.SelectionLength, StringComparison.OrdinalIgnoreCase);
            else if (MessagesRTB.SelectionStart > 0)
                Found = MessagesRTB.Text.LastIndexOf(SearchText, MessagesRTB.SelectionStart - 1, StringComparison.OrdinalIgnoreCase);

            if (Found < 0)
            {
                Utilities.LocalMessageBox("\"" + SearchText + "\" not found " + (Direction == SearchDirection.Down ? "below" : "above") + " the selection", "Find");
                return;
            }
            MessagesRTB.Select(Found, SearchText.Length);
            MessagesRTB.ScrollToCaret();
        }

        private void ClearMessagesViewToolStripMenuItem_Click(object sender, EventArgs e)
        {
            MessagesRTB.Clear();
            // The ring's indexes point into the cleared text, so the ring is emptied with it.
            SavedMessageCount = NextSavedMessage = 0;
            ControllingGood = ControllingBad = ControlledGood = ControlledBad = Timeouts = 0;
            ShowStatistics();
        }

        private void PauseCommToolStripMenuItem_Click(object sender, EventArgs e)
        {
            PauseCommMessagesToolStripMenuItem.Checked = !PauseCommMessagesToolStripMenuItem.Checked;
        }

        #endregion Edit menu

        #region Message files

        private void OpenMessagesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            OpenFileDialog Dialog = new OpenFileDialog();
            Dialog.Filter = "Message files (*.txt)|*.txt|All files (*.*)|*.*";
            if (Dialog.ShowDialog() == DialogResult.OK)
                OpenMessages(Dialog.FileName);
        }

        private void SaveMessagesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SaveFileDialog Dialog = new SaveFileDialog();
            Dialog.Filter = "Message files (*.txt)|*.txt|All files (*.*)|*.*";
            if (Dialog.ShowDialog() == DialogResult.OK)
                SaveMessages(Dialog.FileName);
        }

        // One frame a line, oldest first: direction, arrival time, bytes in hex
        //
        internal void SaveMessages(string FileName)
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(FileName))
                {
                    for (int n = 0; n < SavedMessageCount; n++)
                    {
                        // Adding the array length keeps the left side non-negative, since % of a
                        // negative number stays negative in C#; with 10 slots, Next 2 and Count
                        // 10, n 0 reads slot 2.
                        SavedMessages_t Saved = SavedMessages[(NextSavedMessage - SavedMessageCount + n + SavedMessages.Length) % SavedMessages.Length];
                        // BitConverter writes "0A-1B"; the dashes become spaces, so each byte is
                        // its own field when read back.
                        sw.WriteLine(Saved.mt.ToString() + " " + Saved.ArrivalTime.ToString(MessageFileTimeFormat, CultureInfo.InvariantCulture) + " " +
                                     BitConverter.ToString(Saved.Data, 0, Saved.DataLength).Replace('-', ' '));
                    }
                }
            }
            catch (Exception ex)
            {
                Utilities.LocalMessageBox("Cannot write " + FileName + ": " + ex.Message, "Save Messages");
            }
        }

        // Read a saved file whole, then show each frame decoded with its own arrival time, parsed as a received one
        //
        internal void OpenMessages(string FileName)
        {
            List<SavedMessages_t> Frames = new List<SavedMessages_t>();
            IECMessage_t Message = new IECMessage_t();

            // Refused while a link runs, because the frames go through the same parse and receive
            // queue.
            if (Utilities.CannotDoThisWhileRunning())
                return;

            try
            {
                foreach (string Line in File.ReadAllLines(FileName))
                {
                    // Any line that fails rejects the whole file before any frame is shown; a
                    // blank line fails too, since it leaves no Fields[0].
                    string[] Fields = Line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    SavedMessages_t Frame = new SavedMessages_t();

                    // Enum.Parse is case-sensitive here and takes the names Save writes.
                    Frame.mt = (SavedMessageType_e)Enum.Parse(typeof(SavedMessageType_e), Fields[0]);
                    Frame.ArrivalTime = DateTime.ParseExact(Fields[1] + " " + Fields[2], MessageFileTimeFormat, CultureInfo.InvariantCulture);
                    // Every field after the type, date and time is one hex byte.
                    Frame.DataLength = Fields.Length - 3;
                    Frame.Data = new byte[Frame.DataLength];
                    for (int i = 0; i < Frame.DataLength; i++)
                        Frame.Data[i] = Convert.ToByte(Fields[i + 3], 16);
                    Frames.Add(Frame);
                }
            }
            catch (Exception ex)
            {
                Utilities.LocalMessageBox("Cannot read " + FileName + ": " + ex.Message, "Open Messages");
                return;
            }

            IEC.ReadyToStartCommunication(false);           // the frame sizes of the medium chosen
            IEC.InitIECMessage(ref Message);
            foreach (SavedMessages_t Frame in Frames)
            {
                byte[] Bytes = Frame.Data;
                int Length = Frame.DataLength;

                // Each saved frame is parsed alone, with its direction taken from the saved type.
                while (IEC.IsValidMessage(ref Bytes, ref Length, Frame.mt == SavedMessageType_e.Controlling, Frame.ArrivalTime) != ParseStatus_e.NoMessageYet) { }
                // Showing also counts the frame, puts it in the saved ring and feeds the event log
                // and point list, so an opened file can be saved again.
                while (IEC.GetNextIECRecMessage(ref Message))
                    ShowIECMessage(ref Message);
            }
        }

        #endregion Message files
    }
}
