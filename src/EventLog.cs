using System;
using System.Windows.Forms;
using System.Drawing;

/// <summary>
/// A single static text box shared by the whole program. It records received messages, one line
/// each.
/// </summary>
public static class EventLog
{

    //
    // Event log window
    //

    private static RichTextBox EventLogRTB = new RichTextBox();


    /// <summary>
    /// Clears any earlier text and moves the one shared box onto the given form.
    /// </summary>
    public static void AddEventLog(ref Form frm, int X, int Y)
    {
        EventLogRTB.Clear();
        // Fixed-width font so log columns line up.
        EventLogRTB.Font = new Font("Courier New", 10f, FontStyle.Regular, GraphicsUnit.Point, 0);
        EventLogRTB.Location = new Point(X, Y);

        frm.Controls.Add(EventLogRTB);
    }

    public static void SetLocationAndSize(int X, int Y, int Width, int Height)
    {
        EventLogRTB.Location = new Point(X, Y);
        EventLogRTB.Size = new Size(Width, Height);
    }

    // One entry bar one extra column for flags
    public static void AddEventLogEntry(ref IECMessage_t IECMessage,
                                        ref string ObjectAddressString,
                                        ref string ObjectValueString,
                                        ref string ObjectFlagsString)
    {

        // The timestamp is local time at logging, with milliseconds, for example [05-Mar-2021
        // 14:02:07.123].
        EventLogRTB.AppendText("[" + DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss.fff") +
                                "] " +
                                IEC.ASDUDescription(IECMessage.S.ASDUType) +
                                " Index:" +
                                ObjectAddressString +
                                ", Cause:" +
                                IECMessage.S.CauseOfTransmission.ToString()
        );

        // A part is added only when its text is not empty, so an empty Flags or Value leaves no
        // label behind. A null string would throw here.
        if (ObjectFlagsString.Length != 0)
        {
            EventLogRTB.AppendText(", Flags:" +
                                    ObjectFlagsString);
        }

        if (ObjectValueString.Length != 0)
        {
            EventLogRTB.AppendText(", Value:" +
                                    ObjectValueString);
        }

        // New line
        EventLogRTB.AppendText("\n");
    }

    // One entry bar one extra column for flags and time
    public static void AddEventLogEntry(ref IECMessage_t IECMessage,
                                        ref string ObjectAddressString,
                                        ref string ObjectValueString,
                                        ref string ObjectFlagsString,
                                        ref string ObjectTimeString)
    {

        // Same prefix as the other overloads. The object time string is added at the end.
        EventLogRTB.AppendText("[" + DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss.fff") +
                                "] " +
                                IEC.ASDUDescription(IECMessage.S.ASDUType) +
                                " Index:" +
                                ObjectAddressString +
                                ", Cause:" +
                                IECMessage.S.CauseOfTransmission.ToString()
        );

        if (ObjectFlagsString.Length != 0)
        {
            EventLogRTB.AppendText(", Flags:" +
                                    ObjectFlagsString);
        }

        if (ObjectValueString.Length != 0)
        {
            EventLogRTB.AppendText(", Value:" +
                                    ObjectValueString);
        }

        // ", At:" is the time carried by the message object, apart from the local log stamp at the
        // start of the line.
        if (ObjectTimeString.Length != 0)
        {
            EventLogRTB.AppendText(", At:" +
                                    ObjectTimeString);
        }

        // New line
        EventLogRTB.AppendText("\n");
    }


    // No enties
    public static void AddEventLogEntry(ref IECMessage_t IECMessage)
    {

        // For messages without object entries. There is no Index part, and the newline is part of
        // the same append.
        EventLogRTB.AppendText("[" + DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss.fff") +
                                "] " +
                                IEC.ASDUDescription(IECMessage.S.ASDUType) +
                                ", Cause:" +
                                IECMessage.S.CauseOfTransmission.ToString() + "\n"
        );
    }
}
