using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;

namespace IEC60870
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Replaced by a new instance at each TCP start and after a t1 expiry; StopCommunication
        /// closes whichever instance is current.
        /// </summary>
        internal CDOANTCP TCP = new CDOANTCP();
        internal BRAVIRASerial Serial = new BRAVIRASerial();
        /// <summary>
        /// What the link is doing now, kept apart from IEC.OperationalMode, which says which role
        /// is running.
        /// </summary>
        internal CommState_e CommState = CommState_e.Inactive;

        // Bytes received but not yet parsed, one buffer for each station
        private byte[] FromControllingBuffer = new byte[(int)MiscParameters_e.InputBufferSize];
        private byte[] FromControlledBuffer = new byte[(int)MiscParameters_e.InputBufferSize];
        /// <summary>
        /// The count of unparsed bytes at the start of each buffer; each read appends after them
        /// and is given only the room left.
        /// </summary>
        private int FromControllingLength, FromControlledLength;

        /// <summary>
        /// One message each, reused for every frame taken from the receive and transmit queues.
        /// </summary>
        private IECMessage_t RecMessage = new IECMessage_t();
        private IECMessage_t XmtMessage = new IECMessage_t();

        #region Start and stop

        // Every start passes the licence check first; without a valid licence nothing starts
        //
        private bool LicenseCheckPassed()
        {
            if (Security.LicenseValid())
                return true;

            string LicenseText = "";
            Security.RetrieveLicenseText(ref LicenseText);
            Utilities.LocalMessageBox(LicenseText, "License");
            return false;
        }

        private void StartControlledToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (LicenseCheckPassed())
                StartControlled();
        }

        private void StartControllingToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (LicenseCheckPassed())
                StartControlling();
        }

        private void ListenToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (LicenseCheckPassed())
                StartListening();
        }

        private void StopCommToolStripMenuItem_Click(object sender, EventArgs e)
        {
            StopCommunication();
        }

        /// <summary>
        /// Drops bytes and messages left from a previous run, so old bytes are not parsed in front
        /// of the first new frame.
        /// </summary>
        private void PrepareBuffers()
        {
            IEC.InitIECMessage(ref RecMessage);
            IEC.InitIECMessage(ref XmtMessage);
            FromControllingLength = FromControlledLength = 0;
        }

        // Act as the controlled station: listen on TCP (104) or open the port facing the controlling station (101)
        //
        internal bool StartControlled()
        {
            // Only one role at a time: a start while any mode is active returns false and changes
            // nothing.
            if (IEC.OperationalMode != OperationalMode_e.Inactive)
                return false;

            PrepareBuffers();
            IEC.ReadyToStartCommunication(false);
            // The mode is set before SetCommState, because the status text is built from it.
            IEC.OperationalMode = OperationalMode_e.Controlled;

            // The point list takes the grid's values only once the station is no longer inactive
            SetCommState(UserEntries.IEC60870_5_104 ? CommState_e.Listening : CommState_e.SerialActive);
            if (!Controlled.PrepareControlledView(UserEntries.IEC60870_5_104, SinglePointsPacked, BackgroundClass1, RequireSelect, UseShortAck))
            {
                // Nothing has been opened yet, so the mode and state are reset here rather than
                // through StopCommunication.
                IEC.OperationalMode = OperationalMode_e.Inactive;
                SetCommState(CommState_e.Inactive);
                return false;
            }
            // The grid stays locked while the station runs; StopCommunication unlocks it only
            // while the mode is still Controlled.
            Controlled.DisableControlledGrid(true);

            if (UserEntries.IEC60870_5_104)
            {
                // A new instance for every start; the previous one was closed by
                // StopCommunication.
                TCP = new CDOANTCP();
                // On failure StopAndReport closes both links, resets the mode to Inactive and
                // returns false.
                if (!TCP.SetUpListenAsControlledStation())
                    return StopAndReport("Cannot listen on port " + UserEntries.IPPort.ToString());
                SetCommState(CommState_e.Listening);
            }
            else
            {
                if (!Serial.OpenPort(ComPortToControlling, BaudRate, true))
                    return StopAndReport("Cannot open " + ComPortToControlling);
                SetCommState(CommState_e.SerialActive);
            }
            // The worker starts last, once the link is open, so the first poll finds the link
            // ready.
            StartWorker();
            return true;
        }

        // Act as the controlling station: connect to the controlled station (104) or open the port facing it (101)
        //
        internal bool StartControlling()
        {
            if (IEC.OperationalMode != OperationalMode_e.Inactive)
                return false;

            PrepareBuffers();
            IEC.OperationalMode = OperationalMode_e.Controlling;
            IEC.ReadyToStartCommunication(false);

            if (UserEntries.IEC60870_5_104)
            {
                TCP = new CDOANTCP();
                if (!TCP.ConnectTo(ControlledStationIPAddress, UserEntries.IPPort.ToString()))
                    return StopAndReport("Cannot connect to " + ControlledStationIPAddress + ":" + UserEntries.IPPort.ToString());
                SetCommState(CommState_e.ConnectedTo);
            }
            else
            {
                if (!Serial.OpenPort(ComPortToControlled, BaudRate, false))
                    return StopAndReport("Cannot open " + ComPortToControlled);
                SetCommState(CommState_e.SerialActive);
            }
            Controlling.InitControllingStations();
            StartWorker();
            return true;
        }

        // Listen to a link between two other stations: both serial ports (101) or the raw socket (104)
        //
        internal bool StartListening()
        {
            if (IEC.OperationalMode != OperationalMode_e.Inactive)
                return false;

            PrepareBuffers();
            IEC.ReadyToStartCommunication(false);
            IEC.OperationalMode = OperationalMode_e.Listen;

            if (UserEntries.IEC60870_5_104)
            {
                TCP = new CDOANTCP();
                if (!TCP.SetUpListenAsEavesdropping(ControllingStationIPAddress, ControlledStationIPAddress))
                    return StopAndReport("Cannot listen to " + ControllingStationIPAddress + " and " + ControlledStationIPAddress);
                SetCommState(CommState_e.Eavesdropping);
            }
            else
            {
                // Both ports share one Serial object, and the last argument chooses the side; if
                // the first port fails the second is not tried, and StopAndReport closes whichever
                // one opened.
                if (!Serial.OpenPort(ComPortToControlling, BaudRate, true) || !Serial.OpenPort(ComPortToControlled, BaudRate, false))
                    return StopAndReport("Cannot open " + ComPortToControlling + " and " + ComPortToControlled);
                SetCommState(CommState_e.SerialActive);
            }
            StartWorker();
            return true;
        }

        /// <summary>
        /// Always returns false, so a start can return its result directly.
        /// </summary>
        private bool StopAndReport(string Why)
        {
            StopCommunication();
            Utilities.LocalMessageBox(Why, "Communication");
            return false;
        }

        // Close the link and return to Inactive
        //
        internal void StopCommunication()
        {
            // CancelAsync only asks the loop to end; a progress report already queued may still
            // arrive, and the Inactive check in ProgressChanged ignores it.
            if (IECWorker.IsBusy)
                IECWorker.CancelAsync();

            // Both links are closed whatever the medium, which also covers a start that failed
            // halfway.
            TCP.Close();
            Serial.Close();

            if (IEC.OperationalMode == OperationalMode_e.Controlled)
                Controlled.DisableControlledGrid(false);

            IEC.OperationalMode = OperationalMode_e.Inactive;
            // A later connection must start data transfer again.
            IEC.IEC104_DT_Started = false;
            SetCommState(CommState_e.Inactive);
            PointView.CommunicationStopped();
        }

        private void SetCommState(CommState_e NewState)
        {
            CommState = NewState;
            Controlled.SetCommState(NewState);
            // The text reads like "Controlled: Listening"; the mode must be set before this call
            // for the text to be right.
            CommunicationStateInfo.Text = (NewState == CommState_e.Inactive) ? "" : IEC.OperationalMode.ToString() + ": " + NewState.ToString();
            // The t1, t2 and t3 countdown applies only to 104, and only while a link is up.
            TCountdownItems.Visible = UserEntries.IEC60870_5_104 && NewState != CommState_e.Inactive;
        }

        #endregion Start and stop

        #region The link

        private void StartWorker()
        {
            // RunWorkerAsync throws while the worker is busy, so a start while the previous loop
            // still runs adds no second loop.
            if (!IECWorker.IsBusy)
                IECWorker.RunWorkerAsync();
        }

        // The worker only paces the link; the link itself is run on the UI thread through the progress reports
        //
        private void IECWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker Worker = (BackgroundWorker)sender;

            while (!Worker.CancellationPending)
            {
                // ReportProgress throws unless WorkerReportsProgress is set; each report runs one
                // PollLink, at most about fifty a second with the 20 ms sleep.
                Worker.ReportProgress((int)WorkerProgressCodes.GotAMessage);
                Thread.Sleep(20);
            }
        }

        private void IECWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (IEC.OperationalMode != OperationalMode_e.Inactive)
                PollLink();
        }

        // Read what arrived, show and process each frame, then send what is queued
        //
        internal void PollLink()
        {
            bool Disconnected = false;
            DateTime ArrivalTime = DateTime.Now;

            switch (IEC.OperationalMode)
            {
                case OperationalMode_e.Controlled:
                    if (UserEntries.IEC60870_5_104)
                    {
                        if (CommState == CommState_e.Listening)
                        {
                            string ConnectedFrom = "";
                            // No controlling station has connected yet, so nothing is read or sent
                            // on this poll.
                            if (!TCP.AcceptConnection(ref ConnectedFrom))
                                return;
                            // A new connection starts from a fresh state.
                            IEC.ReadyToStartCommunication(false);
                            SetCommState(CommState_e.ConnectedFrom);
                            CommunicationStateInfo.Text += " " + ConnectedFrom;
                        }
                        // The last size argument is the free room left in the buffer, so a read
                        // never overruns it.
                        FromControllingLength += TCP.ReadFromControlling(ref FromControllingBuffer, FromControllingLength, FromControllingBuffer.Length - FromControllingLength, ref Disconnected);
                        if (Disconnected)
                        {
                            // A controlled station outlives its client: the partial bytes are
                            // dropped and it waits for the next connection instead of stopping.
                            FromControllingLength = 0;
                            IEC.IEC104_DT_Started = false;
                            SetCommState(CommState_e.Listening);
                            return;
                        }
                    }
                    else
                        FromControllingLength += Serial.GetMessage(ref FromControllingBuffer, FromControllingLength, FromControllingBuffer.Length - FromControllingLength, true);

                    // Repeated until no complete frame is left, so several frames taken in one
                    // read are all parsed.
                    while (IEC.IsValidMessage(ref FromControllingBuffer, ref FromControllingLength, true) != ParseStatus_e.NoMessageYet) { }
                    break;

                case OperationalMode_e.Controlling:
                    if (UserEntries.IEC60870_5_104)
                    {
                        FromControlledLength += TCP.ReadFromControlled(ref FromControlledBuffer, FromControlledLength, FromControlledBuffer.Length - FromControlledLength, ref Disconnected);
                        if (Disconnected)
                        {
                            // A controlling station ends the run when the controlled station drops
                            // the link.
                            StopCommunication();
                            return;
                        }
                    }
                    else
                        FromControlledLength += Serial.GetMessage(ref FromControlledBuffer, FromControlledLength, FromControlledBuffer.Length - FromControlledLength, false);

                    while (IEC.IsValidMessage(ref FromControlledBuffer, ref FromControlledLength, false) != ParseStatus_e.NoMessageYet) { }
                    break;

                case OperationalMode_e.Listen:
                    if (UserEntries.IEC60870_5_104)
                    {
                        bool FromControllingStation = false, FromControlledStation = false;
                        // A new 512-byte buffer on each poll; each read returns one capture with
                        // its sender and arrival time, and 0 when none is left.
                        byte[] Captured = new byte[512];
                        int Length;

                        while ((Length = TCP.ReadEavesdropInformation(ref Captured, ref FromControllingStation, ref FromControlledStation, ref ArrivalTime)) > 0)
                        {
                            // Captures from neither station are skipped.
                            if (FromControllingStation || FromControlledStation)
                                while (IEC.IsValidMessage(ref Captured, ref Length, FromControllingStation, ArrivalTime) != ParseStatus_e.NoMessageYet) { }
                        }
                    }
                    else
                    {
                        FromControllingLength += Serial.GetMessage(ref FromControllingBuffer, FromControllingLength, FromControllingBuffer.Length - FromControllingLength, true);
                        while (IEC.IsValidMessage(ref FromControllingBuffer, ref FromControllingLength, true) != ParseStatus_e.NoMessageYet) { }
                        FromControlledLength += Serial.GetMessage(ref FromControlledBuffer, FromControlledLength, FromControlledBuffer.Length - FromControlledLength, false);
                        while (IEC.IsValidMessage(ref FromControlledBuffer, ref FromControlledLength, false) != ParseStatus_e.NoMessageYet) { }
                    }
                    break;

                default:
                    // Inactive: nothing is read, processed or sent.
                    return;
            }

            // Received frames are handled before sending, so anything their processing queues goes
            // out on this same poll.
            ProcessReceivedMessages();
            SendQueuedMessages();
            ProcessReceivedMessages();          // the frames just sent are shown too
        }

        // Every frame, received or sent, goes through the receive queue: show it, then hand it to the station
        //
        private void ProcessReceivedMessages()
        {
            while (IEC.GetNextIECRecMessage(ref RecMessage))
            {
                ShowIECMessage(ref RecMessage);

                switch (IEC.OperationalMode)
                {
                    case OperationalMode_e.Controlled:
                        Controlled.ProcessControllingMessage(ref RecMessage);
                        break;
                    case OperationalMode_e.Controlling:
                        // This station's own sent frames come back through this queue marked
                        // Controlling and are only shown.
                        if (!RecMessage.S.Controlling)
                            Controlling.ProcessControlledMessage(ref RecMessage);
                        break;
                }
            }
        }

        private void SendQueuedMessages()
        {
            try
            {
                switch (IEC.OperationalMode)
                {
                    case OperationalMode_e.Controlled:
                        if (UserEntries.IEC60870_5_104)
                        {
                            // Until a connection is accepted, the queue is kept, not sent.
                            if (CommState == CommState_e.ConnectedFrom)
                                while (IEC.GetNextIECXmtMessage(ref XmtMessage))
                                    TCP.SendToControlling(ref XmtMessage);
                        }
                        else
                        {
                            // A 101 controlled station answers only what it was asked for
                            foreach (TransmitType_e Type in new TransmitType_e[] { TransmitType_e.FixedLength, TransmitType_e.Class1, TransmitType_e.Class2 })
                            {
                                // At most one message of each kind per call, in the order fixed
                                // length, class 1, class 2, and only when the station allows that
                                // kind now.
                                if (Controlled.OKToSendAnIEC101Message((int)Type) && IEC.GetNextIECXmtMessage(ref XmtMessage, Type))
                                {
                                    Serial.SendMessage(ref XmtMessage, true);
                                    Controlled.SentAnIEC101Message((int)Type);
                                    Controlled.RecordLastMessageSent(ref XmtMessage);
                                }
                            }
                        }
                        break;

                    case OperationalMode_e.Controlling:
                        while (IEC.GetNextIECXmtMessage(ref XmtMessage))
                        {
                            if (UserEntries.IEC60870_5_104)
                                TCP.SendToControlled(ref XmtMessage);
                            else
                                Serial.SendMessage(ref XmtMessage, false);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any send failure ends the run and tells the user why.
                StopAndReport("Link closed: " + ex.Message);
            }
        }

        #endregion The link

        #region One second timer

        private void OneSecondTimer_Tick(object sender, EventArgs e)
        {
            // The clock runs even while inactive.
            TimeOfDayToolStripMenuItem.Text = DateTime.Now.ToString("HH:mm:ss");

            if (IEC.OperationalMode == OperationalMode_e.Inactive)
                return;

            PointView.PointListViewOneSecondTimer();

            // Listening sends nothing, so it has no station or link timers to run.
            if (IEC.OperationalMode == OperationalMode_e.Listen)
                return;

            // A true result from the controlling timer means an answer timed out, and it is
            // counted.
            if (IEC.OperationalMode == OperationalMode_e.Controlled)
                Controlled.ControlledOneSecondTimer();
            else if (Controlling.ControllingOneSecondTimer())
                CountTimeout();

            if (UserEntries.IEC60870_5_104)
            {
                // t1 ran out: the other station did not confirm in time, so the connection is closed
                if (!IEC.IECOneSecondTimer())
                {
                    CountTimeout();
                    // A controlled station drops only this connection and listens again; if the
                    // listener cannot be set up, the state is left as it was.
                    if (IEC.OperationalMode == OperationalMode_e.Controlled)
                    {
                        TCP.Close();
                        TCP = new CDOANTCP();
                        IEC.IEC104_DT_Started = false;
                        if (TCP.SetUpListenAsControlledStation())
                            SetCommState(CommState_e.Listening);
                    }
                    else
                        StopCommunication();
                }
                TCountdownItems.Text = "t1:" + IEC.IEC104_t1.ToString() + " t2:" + IEC.IEC104_t2.ToString() + " t3:" + IEC.IEC104_t3.ToString();
            }
            // Timers may have queued frames; they are sent, then shown along with any frames
            // received since.
            SendQueuedMessages();
            ProcessReceivedMessages();
        }

        #endregion One second timer
    }
}
