/*
 * Acts as the controlled station of an IEC 60870-5-101/104 link. A DataGridView holds the point
 * table, which the user edits, saves and loads as XML rows. PrepareControlledView turns the sorted
 * grid into ControlledPointList and into per-common-address ASDU ranges. Messages from the master
 * enter through ProcessControllingMessage, which handles IEC 101 link polls and frame count bits
 * and IEC 104 start and stop, then passes application requests to ProcessInformationRequest.
 * ControlledOneSecondTimer drives alternating values, events, counter freezes and periodic or
 * background reports. Class 1 points are batched by QueueClass1Event, Class 2 points wait in a
 * linked queue drained by SendClass2, and OKToSendAnIEC101Message counters tell the sender which
 * replies the link layer has allowed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// Owns one controlled station: the grid, its point list and the station state are instance fields,
/// while link settings are read through UserEntries and all frame building and sending goes through
/// IEC.
/// </summary>
public class Controlled
{
    //***** if added or deleted update ControlledStationDatagridComponents_e *****
    public enum ControlledDataGridColumnTypes_e
    {
        /// <summary>
        /// Each value picks the DataGridView column class the constructor creates: a text box, a
        /// combo box filled with ControlledASDUPullDownTypes descriptions, or a check box.
        /// </summary>
        ColumnTypeTextBox,
        ColumnTypePullDown,
        ColumnTypeCheckBox
    };

    /// <summary>
    /// Describes one grid column; ControlledDataGridColumns holds one per column in the order of
    /// ControlledStationDatagridComponents_e. A MaximumWidth of 0 marks a column that
    /// AdjustControlledColumns stretches from MinimumWidth, while a nonzero MaximumWidth fixes the
    /// column at that width.
    /// </summary>
    public struct ControlledDataGridColumnsInfo_t
    {
        public string       Name;
        public ControlledDataGridColumnTypes_e ColumnType;
        public int          MinimumWidth;
        public int          MaximumWidth;
    };
          
    /// <summary>
    /// Column indices used to address grid cells; the members before NumberOfColumns must follow
    /// the order of ControlledDataGridColumns, and NumberOfColumns sizes that array. The members
    /// after NumberOfColumns carry explicit values and are not column indices.
    /// </summary>
    private enum ControlledStationDatagridComponents_e
    {
        CommonAddressColumnIndex,
        ObjectAddressColumnIndex,
        ASDUTypeColumnIndex,
        ValueColumnIndex,
        AlternateValueColumnIndex,
        TimeColumnIndex,
        PeriodicColumnIndex,
        BlockedColumnIndex,
        SubstitutedColumnIndex,
        NotTopicalColumnIndex,
        InvalidColumnIndex,
        OverflowColumnIndex,
        CounterOverflowColumnIndex,
        CounterAdjustedColumnIndex,
        NumberOfColumns,
        CheckBoxWidth = 50,
        PeriodicMinimumWidth = 60,
        ASDUTypeMinimumWidth = 110,
    };

    /// <summary>
    /// Pixel positions and sizes for the Add Points dialog built in GetAddressAndPointCounts;
    /// EntryColumnDelta is the horizontal offset of the right-hand column of entries from the left
    /// one, and ObjectRowDelta the vertical step between rows.
    /// </summary>
    private enum ControlledStationDialog_e
    {
        CommonAdrs_Y = 20,
        CommonAdrsLabel_X = 10,
        CommonAdrsText_X = 150,
        Object_Y = 130,
        ObjectName_X = 10,
        EntryColumnDelta = 535,
        ObjectAdrsTextBox_X = 225,
        ObjectCountTextBox_X = 325,
        ObjectPeriodicCheckBox_X = 445,
        ObjectPeriodicLabel_X = 420,
        ObjectTitle_Y = 100,
        ObjectRowDelta = 30,
        ButtonOK_Y = 410,
        ButtonOK_X = 180,
        ButtonCancel_X = 280,
        ButtonCancel_Y = 410,
        FormHeight = 500,
        FormWidth = 1000
    };

    // negative confirmation bit of the cause of transmission
    private const int NegativeConfirm = 0x40;

    // ***** if added or deleted update ControlledStationDataGridColumns *****
    private DataGridView     ControlledStationDataGridView = new DataGridView();
    /// <summary>
    /// The index of each entry is its grid column index. Name becomes both the column name and its
    /// header text, and SaveXMLInformation writes header texts as attribute names that ReadXMLRow
    /// and ControlledXMLLoad match by hand, so renaming an entry changes what saved files can be
    /// read back.
    /// </summary>
    public ControlledDataGridColumnsInfo_t[] ControlledDataGridColumns = new ControlledDataGridColumnsInfo_t[(int)ControlledStationDatagridComponents_e.NumberOfColumns] {
        new ControlledDataGridColumnsInfo_t() {   //  0
                Name = "Common", 
                ColumnType = ControlledDataGridColumnTypes_e.ColumnTypeTextBox,
                MinimumWidth = 50,
                MaximumWidth = 0 },
        new ControlledDataGridColumnsInfo_t() {   //  1
                Name = "Object",
                ColumnType = ControlledDataGridColumnTypes_e.ColumnTypeTextBox,
                MinimumWidth = 50,
                MaximumWidth = 0 },
        new ControlledDataGridColumnsInfo_t() {   //  2
                Name = "Type",
                ColumnType = ControlledDataGridColumnTypes_e.ColumnTypePullDown,
                MinimumWidth = 110,
                MaximumWidth = 0 },
        new ControlledDataGridColumnsInfo_t() {   //  3
                Name = "Value",
                ColumnType = ControlledDataGridColumnTypes_e.ColumnTypeTextBox,
                MinimumWidth = 50,
                MaximumWidth = 0 },
        new ControlledDataGridColumnsInfo_t() {   //  4
                Name = "AltVal_Link",
                ColumnType = ControlledDataGridColumnTypes_e.ColumnTypeTextBox,
                MinimumWidth = 50,
                MaximumWidth = 0 },
        new ControlledDataGridColumnsInfo_t() {   //  5
                Name = "Time",
                ColumnType = ControlledDataGridColumnTypes_e.ColumnTypeTextBox,
                MinimumWidth = 50,
                MaximumWidth = 0 },
        new ControlledDataGridColumnsInfo_t() {   //  6
                Name = "Periodic",
                ColumnType = ControlledDataGridColumnTypes_e.ColumnTypeCheckBox,
                MinimumWidth = 60,
                MaximumWidth = 60 },
        new ControlledDataGridColumnsInfo_t() {   //  7
                Name = "BL",
                ColumnType = ControlledDataGridColumnTypes_e.ColumnTypeCheckBox,
                MinimumWidth = 0,
                MaximumWidth = 50 },
        new ControlledDataGridColumnsInfo_t() {   //  8
                Name = "SB",
                ColumnType = ControlledDataGridColumnTypes_e.ColumnTypeCheckBox,
                MinimumWidth = 0,
                MaximumWidth = 50 },
        new ControlledDataGridColumnsInfo_t() {   //  9
                Name = "NT",
                ColumnType = ControlledDataGridColumnTypes_e.ColumnTypeCheckBox,
                MinimumWidth = 0,
                MaximumWidth = 50 },
        new ControlledDataGridColumnsInfo_t() {   //  10
                Name = "IV",
                ColumnType = ControlledDataGridColumnTypes_e.ColumnTypeCheckBox,
                MinimumWidth = 0,
                MaximumWidth = 50 },
        new ControlledDataGridColumnsInfo_t() {   //  11
                Name = "OV",
                ColumnType = ControlledDataGridColumnTypes_e.ColumnTypeCheckBox,
                MinimumWidth = 0,
                MaximumWidth = 50 },
        new ControlledDataGridColumnsInfo_t() {   //  12
                Name = "CY",
                ColumnType = ControlledDataGridColumnTypes_e.ColumnTypeCheckBox,
                MinimumWidth = 0,
                MaximumWidth = 50 },
        new ControlledDataGridColumnsInfo_t() {   //  13
                Name = "CA",
                ColumnType = ControlledDataGridColumnTypes_e.ColumnTypeCheckBox,
                MinimumWidth = 0,
                MaximumWidth = 50 }
        };

    /// <summary>
    /// Order matters here: a point's ASDUTypeIndex, each CommonAddress_t.ASDUs slot, the combo box
    /// item order and the dialog rows all use positions in this array, so inserting or reordering
    /// types shifts every such index.
    /// </summary>
    public ASDUTypes_e[]   ControlledASDUPullDownTypes = new ASDUTypes_e[] {
        ASDUTypes_e.M_SP_NA_1,
        ASDUTypes_e.M_DP_NA_1,
        ASDUTypes_e.M_ST_NA_1,
        ASDUTypes_e.M_BO_NA_1, 
        ASDUTypes_e.M_ME_NA_1, 
        ASDUTypes_e.M_ME_NB_1, 
        ASDUTypes_e.M_ME_NC_1, 
        ASDUTypes_e.M_IT_NA_1,
        ASDUTypes_e.M_ME_ND_1,
        ASDUTypes_e.C_SC_NA_1,
        ASDUTypes_e.C_DC_NA_1,
        ASDUTypes_e.C_RC_NA_1,
        ASDUTypes_e.C_SE_NA_1,
        ASDUTypes_e.C_SE_NB_1, 
        ASDUTypes_e.C_SE_NC_1,
        ASDUTypes_e.C_BO_NA_1 };

    /// <summary>
    /// Caps distinct common addresses; the CommonAddress table is allocated with this many slots,
    /// RemoveDataGridDuplicates drops rows beyond it and PrepareControlledView refuses to start
    /// with more.
    /// </summary>
    public enum ControlledStations_e
    {
        MaxCommonAddresses = 10,
    };

    /// <summary>
    /// One configured point, built from a grid row by PrepareControlledView and then updated by
    /// grid edits, the one-second timer and received commands.
    /// </summary>
    public struct ControlledPointList_t
    {
        public int                CommonAdrs;
        public int                ObjectAddress;
        public int                ASDUTypeIndex;
        /// <summary>
        /// For monitor points AltValue is the value swapped in when the Time column's timer
        /// expires; for command points it holds the object address of the linked monitor point that
        /// ControlCompletion updates. LastTransmittedValue is the baseline EventOnValueChange
        /// compares against.
        /// </summary>
        public int                Value, AltValue, LastTransmittedValue;

        /// <summary>
        /// Timer counts down in ControlledOneSecondTimer ticks and reloads from InitialTimer; a
        /// Timer of 0 or less is not counted down.
        /// </summary>
        public int                Timer, InitialTimer, LinkIndex;

        /// <summary>
        /// Deadband is filled from UserEntries.AnalogDeadbandValue, and the limits only take part
        /// in event tests when the matching Enabled flag is set, which PrepareControlledView
        /// clears.
        /// </summary>
        public int                LowLimit, HighLimit, Deadband;

        public float              FloatValue, FloatLowLimit, FloatHighLimit,
                                  FloatLastTransmittedValue, FloatDeadband, FloatAltValue;

        public ASDUTypes_e        ASDUType;

        public bool               Periodic;
        public bool               Selected;
        public bool               LowLimitEnabled, HighLimitEnabled;
        /// <summary>
        /// ValueChanged accumulates across edits and swaps; ForceAnEvent makes the next timer
        /// expiry report an event even without a value change.
        /// </summary>
        public bool               ValueChanged, ForceAnEvent;

        public Flags_t            Flags;

        /// <summary>
        /// Countdown to the next background report, reduced by UserEntries.PeriodicPeriod on each
        /// periodic cycle; 0 or less means no background report is scheduled for the point.
        /// </summary>
        public int                BackgroundCountdown;

        /// <summary>
        /// Next point index in the Class 2 queue, or -1 when the point is last or not queued.
        /// </summary>
        public int                Class2Link;

        /// <summary>
        /// Time stamp reported with the event; it is set from GetSyncedTime, so it follows any
        /// clock synchronisation.
        /// </summary>
        public DateTime           EventTime;
    };

    /// <summary>
    /// Sized to the grid row count when a run is prepared; only the first NumberOfPoints entries
    /// are valid, in the sorted grid order of common address then object address.
    /// </summary>
    public ControlledPointList_t[] ControlledPointList;

    private ControlledStation_t    ControlledStation;
    /// <summary>
    /// Count of valid entries at the start of ControlledPointList; every loop over points stops
    /// here.
    /// </summary>
    private int               NumberOfPoints;

    /// <summary>
    /// Transmit queue SendClass2 writes to: Class1 over TCP, Class2 on a serial link, chosen in
    /// PrepareControlledView.
    /// </summary>
    private TransmitType_e    QueueForClass2;
    /// <summary>
    /// Set while SortControlledView runs so a nested call returns at once instead of sorting the
    /// grid again.
    /// </summary>
    private bool              Sorting;

    /// <summary>
    /// Upper bound on grid rows that AddPointsButton_Click enforces before adding anything.
    /// </summary>
    private int               MaxPoints;

    // used to stop all traffic after an error.  reception of StartDataPrimary unlocks this.
    //   this is because controlling master may not know this station has an error and assume 
    //   it's OK to continue.  assumption is error is not transient (i.e. don't waste time stopping)
    private CommState_e       ControlledCurrentCommState = CommState_e.Inactive;

    /// <summary>
    /// Records the state and, on Inactive, marks the station as not started and zeroes the five
    /// IEC104 fields on IEC, so the next session begins from a reset link.
    /// </summary>
    public void SetCommState(CommState_e NewState)
    {
        ControlledCurrentCommState = NewState;
        if (NewState == CommState_e.Inactive)
        {
            ControlledStation.Started = false;
            IEC.IEC104_t1 = IEC.IEC104_t2 = IEC.IEC104_t3 = IEC.IEC104_Xmt = IEC.IEC104_Rcv = 0;
        }
    }

    /// <summary>
    /// Where one ASDU type's points sit in ControlledPointList for one common address: IndexToFirst
    /// and IndexToLast are point indices, Count is the number of points, and Sequential is true
    /// while the object addresses run consecutively with one Periodic setting.
    /// </summary>
    public struct ASDUType_t
    {
        public bool Exists;
        public bool Sequential;
        public int IndexToFirst;
        public int IndexToLast;
        public int Count;
    }

    /// <summary>
    /// QCC and QOI hold the qualifier of a counter or general interrogation in progress for this
    /// address; Inactive means none is running, and a new request for a busy address is skipped.
    /// </summary>
    public struct CommonAddress_t
    {
        public int                Address;
        public QCC_e              QCC;
        public QOI_e              QOI;
        public ASDUType_t[]       ASDUs;
    };

    // =================== High Level Controlled Stations processing ===============================================

    public struct ControlledStation_t
    {
        /// <summary>
        /// SelectedObject holds the object address chosen by a select command, -1 when none;
        /// SelectedObjectTimeout counts seconds until that selection lapses.
        /// </summary>
        public int                CommonAddressCount;
        public int                SelectedObject, SelectedObjectCommonAddress, SelectedObjectTimeout;

        /// <summary>
        /// Fixed at MaxCommonAddresses slots; only the first CommonAddressCount are in use.
        /// </summary>
        public CommonAddress_t[]  CommonAddress;

        /// <summary>
        /// Head and tail point indices of the Class 2 queue, both -1 when it is empty.
        /// </summary>
        public int                Class2Header, Class2Tail;

        /// <summary>
        /// PeriodicCountdown counts seconds to the next periodic cycle; LocalFreezeCountdown counts
        /// down, in steps of the periodic period, to the next local counter freeze.
        /// </summary>
        public int                PeriodicCountdown;
        public int                LocalFreezeCountdown;

        // ********** "ping pong" communication variables ******************
        public TransmitType_e     LastRequestType;

        /// <summary>
        /// Index of the first M_SP_NA_1 point and how many there are; CreateEvent walks this many
        /// entries from that index when single points are packed.
        /// </summary>
        public int                SinglePointListIndex, SinglePointListCount;

        // *********************** Controlled Specific **********************
        public bool               Started, StartedBefore;

        /// <summary>
        /// ExpectedFCB is the frame count bit the next counted IEC 101 primary frame must carry;
        /// EOISent stops the end-of-initialisation messages from going out twice in one start.
        /// </summary>
        public bool               ExpectedFCB, EOISent;

        /// <summary>
        /// Day and hour of the last time message sent ahead of short-time events; -1 makes the
        /// first such event send one.
        /// </summary>
        public int                LastThreeOctetHour, LastThreeOctetDay;

        /// <summary>
        /// One counter per TransmitType_e value of replies the link layer has allowed; incremented
        /// when a poll is accepted and decremented through SentAnIEC101Message.
        /// </summary>
        public int[]              OKToSendAnIEC101Message;
        /// <summary>
        /// Copy of the last frame sent, queued again when a primary frame repeats the previous
        /// frame count bit.
        /// </summary>
        public IECMessage_t       LastSentMessage;
        /// <summary>
        /// Message being filled with Class 1 or Class 2 data; Class1Entries tells whether it holds
        /// Class 1 points not yet sent.
        /// </summary>
        public IECMessage_t       ControlledIECMessage;

        /// <summary>
        /// Together with Class1ASDU, Class1CommonAddress and Class1Sequential this describes the
        /// open Class 1 message; a point that differs in cause, type or address flushes it first.
        /// </summary>
        public CauseOfTransmission_e Class1Cause;

        public bool               Class1Sequential;

        public bool               SinglePacked;
        public bool               BackgroundClass1;

        public bool               RequireSelect;
        public bool               UseShortAck;

        public ASDUTypes_e        Class1ASDU;

        public int                  Class1CommonAddress, Class1Entries;

        /// <summary>
        /// Offset added to the local clock by GetSyncedTime, set by a clock synchronisation
        /// command.
        /// </summary>
        public TimeSpan             SyncedTimeSpan;

        /// <summary>
        /// Milliseconds measured by the last delay acquisition command, added to the time of the
        /// next clock synchronisation.
        /// </summary>
        public int                  DelayAcquisitionTime;
    };

    /// <summary>
    /// Edit menu whose three items also feed the right-click context menu built in
    /// ControlledMouseUp.
    /// </summary>
    public ToolStripMenuItem ControlledEditToolStripMenuItem { get; } = new ToolStripMenuItem();

    private ToolStripMenuItem ControlledNewToolStripMenuItem            = new ToolStripMenuItem();
    private ToolStripMenuItem ControlledAddPointsToolStripMenuItem      = new ToolStripMenuItem();
    private ToolStripMenuItem ControlledDeletePointsToolStripMenuItem   = new ToolStripMenuItem();
    /// <summary>
    /// Builds the grid columns from ControlledDataGridColumns, allocates the station tables and
    /// hooks the grid and menu events. The grid has no rows until points are added through the
    /// dialog or loaded from a file.
    /// </summary>
    public Controlled(System.Drawing.Font ControlledFont)
    {
        MaxPoints = 1000;

        ControlledStationDataGridView.Font = ControlledFont;
        ControlledStationDataGridView.LostFocus += new System.EventHandler(ControlledStationDataGridViewLostFocus);

        // One counter per TransmitType_e value, and for each common address slot one ASDUType_t
        // per pull-down type, so ASDUTypeIndex can index ASDUs directly.
        ControlledStation.OKToSendAnIEC101Message = new int[(int)TransmitType_e.Types];
        ControlledStation.CommonAddress = new CommonAddress_t[(int)ControlledStations_e.MaxCommonAddresses];
        for (int i = 0; i < (int)ControlledStations_e.MaxCommonAddresses; ++i)
        {
            ControlledStation.CommonAddress[i].ASDUs = new ASDUType_t[ControlledASDUPullDownTypes.Length];
        }

        ControlledStation.LastSentMessage               = new IECMessage_t();
        ControlledStation.ControlledIECMessage          = new IECMessage_t();

        IEC.InitIECMessage(ref ControlledStation.ControlledIECMessage);
        IEC.InitIECMessage(ref ControlledStation.LastSentMessage);

        // LastSentMessage starts as a negative acknowledge frame, so a repeated frame count bit
        // before anything else has been sent gets that frame; RecordLastMessageSent replaces it
        // later.
        IEC.BuildIEC101FixedLengthMessage(ref ControlledStation.LastSentMessage, UserEntries.LinkAdrs, (byte)IEC101DataLink_e.DL_Secondary_Func_NACK);

        ControlledStationDataGridView.ScrollBars = System.Windows.Forms.ScrollBars.Both;
        // Columns are added in array order, so the grid column at position i is the one described
        // by ControlledDataGridColumns[i] and by enum index i.
        for (int i = 0; i < (int)ControlledStationDatagridComponents_e.NumberOfColumns; ++i)
        {
            switch (ControlledDataGridColumns[i].ColumnType)
            {
                case ControlledDataGridColumnTypes_e.ColumnTypeCheckBox:
                    ControlledStationDataGridView.Columns.Add(new DataGridViewCheckBoxColumn());
                    break;
                case ControlledDataGridColumnTypes_e.ColumnTypePullDown:
                    // Combo items are the SimpleASDUDescription strings; FindASDUTypeByName and
                    // FindDataGridASDUIndexTypeByName map a cell's text back to a type by matching
                    // these same strings.
                    DataGridViewComboBoxColumn MyCombo = new DataGridViewComboBoxColumn();
                    for (int j = 0; j < ControlledASDUPullDownTypes.Length; ++j)
                    {
                        MyCombo.Items.Add(IEC.SimpleASDUDescription(ControlledASDUPullDownTypes[j]));
                    }
                    ControlledStationDataGridView.Columns.Add(MyCombo);
                    break;
                default:
                    ControlledStationDataGridView.Columns.Add(new DataGridViewTextBoxColumn());
                    break;
            }
            ControlledStationDataGridView.Columns[i].Name = 
                    ControlledStationDataGridView.Columns[i].HeaderText = ControlledDataGridColumns[i].Name;
        }
        // Rows only come from InitControlledRow or ControlledXMLLoad, both of which give every
        // cell a value; the rest of the code calls Value.ToString() on cells without null checks.
        ControlledStationDataGridView.AllowUserToAddRows = false;
        ControlledStationDataGridView.RowHeadersVisible = false;
        ControlledStationDataGridView.AllowUserToDeleteRows = false;

        // CellEndEdit and CurrentCellDirtyStateChanged both push edits into the running point list
        // through PopulateEnterablePointInfoFromTable.
        ControlledStationDataGridView.CellMouseUp += new DataGridViewCellMouseEventHandler(ControlledMouseUp);
        ControlledStationDataGridView.CellEndEdit += new DataGridViewCellEventHandler(Controlled_CellEndEdit);
        ControlledStationDataGridView.CurrentCellDirtyStateChanged += new EventHandler(ControlledDirtyEvent);
        // ControlledMouseUp copies these items, and ControlledEditClick_handler finds the original
        // again by Name, so the Name values must stay unique.
        ControlledEditToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ControlledAddPointsToolStripMenuItem,
            this.ControlledDeletePointsToolStripMenuItem,
            this.ControlledNewToolStripMenuItem});
        ControlledEditToolStripMenuItem.Name = "ControlledEditToolStripMenuItem";
        ControlledEditToolStripMenuItem.Size = new System.Drawing.Size(39, 20);
        ControlledEditToolStripMenuItem.Text = "Edit";

        ControlledAddPointsToolStripMenuItem.Name = "ControlledAddPointsToolStripMenuItem";
        ControlledAddPointsToolStripMenuItem.Size = new System.Drawing.Size(107, 22);
        ControlledAddPointsToolStripMenuItem.Text = "Add";
        ControlledAddPointsToolStripMenuItem.ToolTipText = "Add points";
        ControlledAddPointsToolStripMenuItem.Click += new System.EventHandler(AddPointsButton_Click);

        ControlledNewToolStripMenuItem.Name = "ControlledNewToolStripMenuItem";
        ControlledNewToolStripMenuItem.Size = new System.Drawing.Size(107, 22);
        ControlledNewToolStripMenuItem.Text = "New";
        ControlledNewToolStripMenuItem.ToolTipText = "Add points";
        ControlledNewToolStripMenuItem.Click += new System.EventHandler(NewControlledToolStripMenuItem_Click);

        ControlledDeletePointsToolStripMenuItem.Name = "ControlledDeletePointsToolStripMenuItem";
        ControlledDeletePointsToolStripMenuItem.Size = new System.Drawing.Size(107, 22);
        ControlledDeletePointsToolStripMenuItem.Text = "Delete";
        ControlledDeletePointsToolStripMenuItem.ToolTipText = "Delete points";
        ControlledDeletePointsToolStripMenuItem.Click += new System.EventHandler(DeleteControlledPointsToolStripMenuItem_Click);

    }

    /// <summary>
    /// Deletes the rows holding any selected cell after a confirmation; it is refused while the
    /// program is running or while communication is active.
    /// </summary>
    private void DeleteControlledPointsToolStripMenuItem_Click(object sender, EventArgs e)
    {
        if (Utilities.CannotDoThisWhileRunning())
        {
            return;
        }
        if (ControlledCurrentCommState != CommState_e.Inactive)
        {
            Utilities.LocalMessageBox("Delete operation disabled while communciation is active");
            return;
        }
        // can't to this with SelectedRows...  need to use SelectedCells to identify rows then make rows selected
        int NumberToDelete = ControlledStationDataGridView.GetCellCount(DataGridViewElementStates.Selected);
        // GetCellCount counts selected cells, not rows; any selected cell marks its whole row for
        // deletion below.
        if (NumberToDelete <= 0)
        {
            Utilities.LocalMessageBox("Nothing selected to delete");
            return;
        }
        // Selecting the rows of the selected cells is what makes them appear in SelectedRows.
        foreach (DataGridViewCell selcell in ControlledStationDataGridView.SelectedCells)
        {
            ControlledStationDataGridView.Rows[selcell.RowIndex].Selected = true;
        }
        if (MessageBox.Show("Confirm Delete", " ", MessageBoxButtons.OKCancel) != DialogResult.OK)
        {
            return;
        }
        foreach (DataGridViewRow selrow in ControlledStationDataGridView.SelectedRows)
        {
            ControlledStationDataGridView.Rows.RemoveAt(selrow.Index);
        }
    }

    /// <summary>
    /// Leaving the grid re-sorts it and removes duplicate addresses, so the rows are in order
    /// whenever focus moves elsewhere.
    /// </summary>
    private void ControlledStationDataGridViewLostFocus(object sender, System.EventArgs e)
    {
        SortControlledView();
    }

    /// <summary>
    /// Fills every cell of a new row so later code can call Value.ToString() on any cell; check
    /// boxes start false and Value, AltVal_Link and Time start empty. The Periodic cell receives
    /// the strings True or False, the same text PrepareControlledView compares against.
    /// </summary>
    private void InitControlledRow(int RowIndex, int CommonAddress, int ObjectAddress, bool Periodic, ASDUTypes_e ASDUType)
    {
        bool                     ReadOnly;

        for (int i = 0; i < ControlledStationDataGridView.Columns.Count; ++i)
        {
            if (ControlledStationDataGridView.Columns[i] is DataGridViewCheckBoxColumn)
            {
                ControlledStationDataGridView[i, RowIndex].Value = false;
            }
        }

        ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.CommonAddressColumnIndex, RowIndex].Value = CommonAddress.ToString();
        ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.ObjectAddressColumnIndex, RowIndex].Value = ObjectAddress.ToString();
        ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.ASDUTypeColumnIndex, RowIndex].Value = IEC.SimpleASDUDescription(ASDUType);

        ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.ValueColumnIndex, RowIndex].Value =
            ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.AlternateValueColumnIndex, RowIndex].Value =
            ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.TimeColumnIndex, RowIndex].Value = "";

        ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.PeriodicColumnIndex, RowIndex].Value = Periodic ? "True": "False";

        // For types ordered after HighestInformationASDUInMonitorDirection, which are the command
        // types in the pull-down, the Periodic and quality flag cells are made read-only.
        ReadOnly = ASDUType > ASDUTypes_e.HighestInformationASDUInMonitorDirection;

        ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.PeriodicColumnIndex, RowIndex].ReadOnly = ReadOnly;
        ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.BlockedColumnIndex, RowIndex].ReadOnly = ReadOnly;
        ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.SubstitutedColumnIndex, RowIndex].ReadOnly = ReadOnly;
        ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.NotTopicalColumnIndex, RowIndex].ReadOnly = ReadOnly;
        ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.InvalidColumnIndex, RowIndex].ReadOnly = ReadOnly;
        ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.OverflowColumnIndex, RowIndex].ReadOnly = ReadOnly;
        ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.CounterOverflowColumnIndex, RowIndex].ReadOnly = ReadOnly;
        ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.CounterAdjustedColumnIndex, RowIndex].ReadOnly = ReadOnly;
    }

    /// <summary>
    /// Swaps the values and read-only settings of two rows, cell by cell, using the last grid row
    /// as scratch space. It relies on SortControlledView having appended a temporary row; without
    /// it the last real row's values would be overwritten.
    /// </summary>
    private void SwitchControlledDataGridRow(int First, int Second)
    {
        int     Temp = ControlledStationDataGridView.Rows.Count - 1;

        for (int i = 0; i < ControlledStationDataGridView.Columns.Count; ++i)
        {
            bool    FirstReadOnly = ControlledStationDataGridView[i, First].ReadOnly,
                    SecondReadOnly = ControlledStationDataGridView[i, Second].ReadOnly;

            ControlledStationDataGridView[i, Temp].Value = ControlledStationDataGridView[i, First].Value;
            ControlledStationDataGridView[i, First].Value = ControlledStationDataGridView[i, Second].Value;
            ControlledStationDataGridView[i, Second].Value = ControlledStationDataGridView[i, Temp].Value;

            // Read-only settings move with the values so a command row keeps its locked Periodic
            // and flag cells after it moves.
            ControlledStationDataGridView[i, Second].ReadOnly = FirstReadOnly;
            ControlledStationDataGridView[i, First].ReadOnly = SecondReadOnly;

        }
    }

    /// <summary>
    /// Expects rows already sorted by SortControlledView and compares each row only with the next.
    /// It counts distinct common addresses and, once more than MaxCommonAddresses appear, drops the
    /// row that starts the surplus address and every row after it. Among rows with equal common and
    /// object addresses it removes the earlier one and warns once, whatever their ASDU types.
    /// </summary>
    private void RemoveDataGridDuplicates()
    {
        int     i = 0,
                LastIndex = ControlledStationDataGridView.Rows.Count - 1,
                CommonAddressCount = 1;

        bool    TooManyCommonAddresses = false,
                RemoveDeclared = false;

        // LastIndex is the second-to-last row since each step compares row i with row i + 1; it
        // shrinks by one whenever a row is removed.
        while (i < LastIndex)
        {
            int     Common = Utilities.IntConvertWithDefault(ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.CommonAddressColumnIndex, i].Value.ToString(), -1),
                    NextCommon = Utilities.IntConvertWithDefault(ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.CommonAddressColumnIndex, i + 1].Value.ToString(), -1);
            // A change of common address starts a new group. Example: addresses 1, 1, 2, 3 begin
            // at a count of 1, reach 2 at the step from 1 to 2 and 3 at the step from 2 to 3.
            if (Common != NextCommon)
            {
                ++i;
                ++CommonAddressCount;
                // When the count passes the limit, i already points at the first row of the
                // address that broke it, which is where deletion starts below.
                if (CommonAddressCount > (int)ControlledStations_e.MaxCommonAddresses && i < ControlledStationDataGridView.Rows.Count)
                {
                    Utilities.LocalMessageBox("Discarding points, cannot have more than " + ((int)ControlledStations_e.MaxCommonAddresses).ToString() + " common addresses");
                    TooManyCommonAddresses = true;
                    break;
                }
                continue;
            }
            // Both reads use -1 as the default, so rows whose object text gives no number compare
            // equal to each other.
            int     ObjectAdrs = Utilities.IntConvertWithDefault(ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.ObjectAddressColumnIndex, i].Value.ToString(), -1),
                    NextObjectAdrs = Utilities.IntConvertWithDefault(ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.ObjectAddressColumnIndex, i + 1].Value.ToString(), -1);
            if (ObjectAdrs != NextObjectAdrs)
            {
                ++i;
                continue;
            }
            if (!RemoveDeclared)
            {
                RemoveDeclared = true;
                Utilities.LocalMessageBox("Cannot use same common/object address even with different ASDU types", "POINT(S) BEING REMOVED");
            }
            // Removing row i keeps row i + 1, so the last row of a run of duplicates survives; i
            // is not advanced because the next row has moved into position i.
            ControlledStationDataGridView.Rows.RemoveAt(i);
            --LastIndex;
        }
        // Runs only after the break above, deleting from the first row of the surplus address to
        // the end of the grid.
        if (TooManyCommonAddresses)
        {
            while (i < ControlledStationDataGridView.Rows.Count)
            {
                ControlledStationDataGridView.Rows.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Bubble sorts the grid by common address, then object address, with ASDU type not part of the
    /// key, and then removes duplicates. Swaps go through a temporary row appended at the end and
    /// removed afterwards. Rows with equal keys keep their order because only a positive difference
    /// swaps.
    /// </summary>
    private void SortControlledView()
    {
        // LastIndex is taken before the temporary row is added, so the sort never touches that
        // row.
        int         Temp,
                    LastIndex = ControlledStationDataGridView.Rows.Count - 1;

        if (Sorting)
        {
            return;
        }
        Sorting = true;
        // for convenience in swaps create a temp row - must do init since reference clause in grid (I think)
        InitControlledRow(ControlledStationDataGridView.Rows.Add(1), 0, 0, false, ASDUTypes_e.M_BO_NA_1);
        // bubble sort the readings 
        do
        {
            // Each pass only runs up to the last swap of the previous pass; LastIndex records that
            // position, and a pass with no swaps leaves it 0 and ends the loop. Example: keys 3,
            // 1, 2 swap at 0 and 1 in pass one, giving 1, 2, 3 with LastIndex 1; pass two checks
            // row 0, makes no swap and stops.
            Temp = LastIndex;
            LastIndex = 0;
            for (int i = 0; i < Temp; ++i)
            {
                // Change is the common address difference; only on a tie does the object address
                // decide, and a positive result means the pair is out of order.
                int     Change = Utilities.IntConvertWithDefault(ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.CommonAddressColumnIndex, i].Value.ToString(), -1) -
                                    Utilities.IntConvertWithDefault(ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.CommonAddressColumnIndex, i + 1].Value.ToString(), -1);
                if (Change < 0)
                {
                    continue;
                }
                if (Change == 0)
                {
                    Change = Utilities.IntConvertWithDefault(ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.ObjectAddressColumnIndex, i].Value.ToString(), -1) -
                                        Utilities.IntConvertWithDefault(ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.ObjectAddressColumnIndex, i + 1].Value.ToString(), -1);
                }
                if (Change > 0)
                {
                    SwitchControlledDataGridRow(i, i + 1);
                    LastIndex = i;
                }
            }
        } while (LastIndex > 0);
        // get rid of temp row
        ControlledStationDataGridView.Rows.RemoveAt(ControlledStationDataGridView.Rows.Count - 1);
        // Duplicate removal needs sorted rows because it only compares neighbours.
        RemoveDataGridDuplicates();
        Sorting = false;
    }

    /// <summary>
    /// On a right click, builds a fresh context menu mirroring the Edit menu items by text and
    /// name; each click is forwarded to the matching Edit item.
    /// </summary>
    private void ControlledMouseUp(object sender, DataGridViewCellMouseEventArgs e)
    {
        ContextMenuStrip menu = new System.Windows.Forms.ContextMenuStrip();
        if (e.Button == MouseButtons.Right)
        {
            foreach (ToolStripItem EditItem in ControlledEditToolStripMenuItem.DropDownItems)
            {
                ToolStripMenuItem item = new ToolStripMenuItem(EditItem.Text);
                
                item.Name   = EditItem.Name;
                item.Click += new EventHandler(ControlledEditClick_handler);
                menu.Items.Add(item);
            }
            menu.Show(System.Windows.Forms.Control.MousePosition);
        }
    }

    /// <summary>
    /// Commits a check box change as soon as it is clicked rather than when the cell loses focus,
    /// then applies the row to the running point list so a flag change takes effect right away.
    /// </summary>
    private void ControlledDirtyEvent(object sender, EventArgs e)
    {
        if (ControlledStationDataGridView.CurrentCell.GetType() == typeof(DataGridViewCheckBoxCell) && ControlledStationDataGridView.IsCurrentCellDirty)
        {
            int RowIndex = ControlledStationDataGridView.CurrentCell.RowIndex;
            ControlledStationDataGridView.CommitEdit(DataGridViewDataErrorContexts.Commit);
            PopulateEnterablePointInfoFromTable(RowIndex);
        }
    }

    /// <summary>
    /// Maps a command type to the monitor type that reports its result, used to check the
    /// AltVal_Link of a command row; any other type gives Undefined, which skips the check.
    /// </summary>
    private ASDUTypes_e MeasuredASDUForControlASDU(ASDUTypes_e ControlASDU)
    {
        switch (ControlASDU)
        {
            case ASDUTypes_e.C_BO_NA_1:
                return ASDUTypes_e.M_BO_NA_1;
            case ASDUTypes_e.C_DC_NA_1:
                return ASDUTypes_e.M_DP_NA_1;
            case ASDUTypes_e.C_SC_NA_1:
                return ASDUTypes_e.M_SP_NA_1;
            case ASDUTypes_e.C_RC_NA_1:
                return ASDUTypes_e.M_ST_NA_1;
            case ASDUTypes_e.C_SE_NA_1:
                return ASDUTypes_e.M_ME_NA_1;
            case ASDUTypes_e.C_SE_NB_1:
                return ASDUTypes_e.M_ME_NB_1;
            case ASDUTypes_e.C_SE_NC_1:
                return ASDUTypes_e.M_ME_NC_1;
            default:
                break;
        }
        return ASDUTypes_e.Undefined;
    }

    private void Debugbreakpoint()
    {
        MessageBox.Show("Debugbreakpoint");
    }

    /// <summary>
    /// After an edit, checks AltVal_Link on command rows and then applies the row to the point
    /// list. Example: a single command row at common address 1 with link 5 passes only if a row
    /// with common address 1, object 5 and the single point description exists; otherwise the link
    /// cell is set to 0.
    /// </summary>
    private void Controlled_CellEndEdit(object sender, DataGridViewCellEventArgs e)
    {
        int     RowIndex = e.RowIndex;
        if (RowIndex < 0)
           return;

        // if editing an alternate value then validate the link to the measured object
        if (e.ColumnIndex == (int)ControlledStationDatagridComponents_e.AlternateValueColumnIndex)
        {
            string  ASDU = ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.ASDUTypeColumnIndex, e.RowIndex].Value.ToString();
            // Monitor rows map to Undefined here, so their AltVal_Link text is accepted unchecked
            // as an alternate value.
            ASDUTypes_e ASDUType = MeasuredASDUForControlASDU(FindASDUTypeByName(ASDU));
            if (ASDUType != ASDUTypes_e.Undefined)
            {
                int     ObjectAddress = 0;
                try
                {
                    // Text that is not an address goes to the catch below, which resets
                    // the link to "0".
                    ObjectAddress = int.Parse(ControlledStationDataGridView[e.ColumnIndex, RowIndex].Value.ToString());
                    string Description = IEC.SimpleASDUDescription(ASDUType);
                    int i;
                    // The scan compares cell text, so the common address must be written
                    // identically in both rows to match.
                    for (i = 0; i < ControlledStationDataGridView.Rows.Count; ++i)
                    {
                        if (ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.CommonAddressColumnIndex, i].Value.ToString() == ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.CommonAddressColumnIndex, RowIndex].Value.ToString() &&
                            ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.ObjectAddressColumnIndex, i].Value.ToString() == ObjectAddress.ToString() &&
                            ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.ASDUTypeColumnIndex, i].Value.ToString() == Description)
                        {
                            break;
                        }
                    }
                    // Reaching Rows.Count means no row matched.
                    if (i == ControlledStationDataGridView.Rows.Count)
                    {
                        Utilities.LocalMessageBox(Description + " address " + ObjectAddress.ToString() + " does not exist", "ASDU does not exist");
                        ControlledStationDataGridView[e.ColumnIndex, RowIndex].Value = "0";
                    }
                }
                catch
                {
                    ControlledStationDataGridView[e.ColumnIndex, RowIndex].Value = "0";
                }
            }
        }

        //if anything is not empty then verify that it's a complete line
        if (ControlledStationDataGridView[e.ColumnIndex, RowIndex].Value != null)
        {
            PopulateEnterablePointInfoFromTable(RowIndex);
        }
    }

    /// <summary>
    /// Copies one grid row's flags, values and timer into the point with the same common and object
    /// address. A flag change while connected, in ConnectedFrom or SerialActive, on a point that is
    /// not M_IT_NA_1 forces an event at the next one-second tick.
    /// </summary>
    private void PopulateEnterablePointInfoFromTable(int row)
    {
        //if a key field didn't change then only need to update commands
        bool    FlagChanged = false;

        // This only runs once the point list is built and communication is active. Before then
        // NumberOfPoints does not describe the grid, so grid edits are ignored. Rows that do not
        // parse have no point, so a row finds its point by its common and object address.
        if (row < 0 || row >= ControlledStationDataGridView.Rows.Count ||
                ControlledCurrentCommState == CommState_e.Inactive)
        {
            return;
        }
        int     Point = FindPointIndex(Utilities.IntConvertWithDefault(ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.CommonAddressColumnIndex, row].Value.ToString(), -1),
                                       Utilities.IntConvertWithDefault(ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.ObjectAddressColumnIndex, row].Value.ToString(), -1));
        if (Point < 0)
        {
            return;
        }

        // Check box cells are compared by text, so only a value whose string is True sets a flag;
        // empty text, as left by an XML Index row, reads as false.
        bool    NewValue = ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.BlockedColumnIndex, row].Value.ToString() == "True";
        if (NewValue != ControlledPointList[Point].Flags.BL)
        {
            ControlledPointList[Point].Flags.BL = NewValue;
            FlagChanged = true;
        }

        NewValue = ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.SubstitutedColumnIndex, row].Value.ToString() == "True";
        if (NewValue != ControlledPointList[Point].Flags.SB)
        {
            ControlledPointList[Point].Flags.SB = NewValue;
            FlagChanged = true;
        }

        NewValue = ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.NotTopicalColumnIndex, row].Value.ToString() == "True";
        if (NewValue != ControlledPointList[Point].Flags.NT)
        {
            ControlledPointList[Point].Flags.NT = NewValue;
            FlagChanged = true;
        }

        NewValue = ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.InvalidColumnIndex, row].Value.ToString() == "True";
        if (NewValue != ControlledPointList[Point].Flags.IV)
        {
            ControlledPointList[Point].Flags.IV = NewValue;
            FlagChanged = true;
        }

        NewValue = ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.OverflowColumnIndex, row].Value.ToString() == "True";
        if (NewValue != ControlledPointList[Point].Flags.OV)
        {
            ControlledPointList[Point].Flags.OV = NewValue;
            FlagChanged = true;
        }

        NewValue = ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.CounterOverflowColumnIndex, row].Value.ToString() == "True";
        if (NewValue != ControlledPointList[Point].Flags.CYForced)
        {
            ControlledPointList[Point].Flags.CYForced = NewValue;
            FlagChanged = true;
        }

        NewValue = ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.CounterAdjustedColumnIndex, row].Value.ToString() == "True";
        if (NewValue != ControlledPointList[Point].Flags.CA)
        {
            ControlledPointList[Point].Flags.CA = NewValue;
            FlagChanged = true;
        }

        int     NewInt = Utilities.IntConvertWithDefault(ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.ValueColumnIndex, row].Value.ToString(), 0);

        // ValueChanged is or-ed in, so an earlier unreported change is not cleared by a later
        // edit.
        ControlledPointList[Point].ValueChanged |= NewInt != ControlledPointList[Point].Value;
        ControlledPointList[Point].Value = NewInt;
        ControlledPointList[Point].AltValue = Utilities.IntConvertWithDefault(ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.AlternateValueColumnIndex, row].Value.ToString(), 0);

        // The Value text is read both as an integer and as a float; EventOnValueChange uses the
        // float fields for M_ME_NC_1 and the integer ones for the other types.
        ControlledPointList[Point].FloatValue = Utilities.FloatConvertWithDefault(ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.ValueColumnIndex, row].Value.ToString(), 0);
        ControlledPointList[Point].FloatAltValue = Utilities.FloatConvertWithDefault(ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.AlternateValueColumnIndex, row].Value.ToString(), 0);

        // Writing the Time column restarts the countdown from the new value; 0 turns alternation
        // off.
        ControlledPointList[Point].Timer = ControlledPointList[Point].InitialTimer = Utilities.IntConvertWithDefault(ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.TimeColumnIndex, row].Value.ToString(), 0);
       
        if (ControlledPointList[Point].ASDUType != ASDUTypes_e.M_IT_NA_1 && FlagChanged && 
                (ControlledCurrentCommState == CommState_e.ConnectedFrom || ControlledCurrentCommState == CommState_e.SerialActive))
        {
            // Timer 1 makes the next ControlledOneSecondTimer tick decrement it to 0 and fire, and
            // ForceAnEvent then bypasses the value-change test.
            ControlledPointList[Point].Timer = 1;
            ControlledPointList[Point].ForceAnEvent = true;
        }
    }

    /// <summary>
    /// The grid is created by this class but only shown once a caller adds it to a form here.
    /// </summary>
    public void AddDataGridViewToForm(ref Form frm)
    {
        frm.Controls.Add(ControlledStationDataGridView);
    }

    /// <summary>
    /// Reverse lookup of a pull-down description; returns the first matching type or Undefined.
    /// </summary>
    private ASDUTypes_e FindASDUTypeByName(string ASDUName)
    {
        for (int i = 0; i < ControlledASDUPullDownTypes.Length; ++i)
        {
            if (IEC.SimpleASDUDescription(ControlledASDUPullDownTypes[i]) == ASDUName)
            {
                return ControlledASDUPullDownTypes[i];
            }
        }
        return ASDUTypes_e.Undefined;
    }

    /// <summary>
    /// Clears every grid row after confirmation; the point list built for a run is left as it is.
    /// </summary>
    private void NewControlledToolStripMenuItem_Click(object sender, EventArgs e)
    {
        if (Utilities.CannotDoThisWhileRunning())
        {
            return;
        }
        if (Utilities.LocalMessageBox("This will erase all points", "Erase", "OK", "Cancel") != DialogResult.OK)
        {
            return;
        }
        ControlledStationDataGridView.Rows.Clear();
    }

    /// <summary>
    /// Shows a modal dialog asking for a common address and, for each pull-down type, a start
    /// address, a count and, for monitor types, a Periodic choice. Results come back through the
    /// ref arrays, indexed like ControlledASDUPullDownTypes, whichever button closed the dialog;
    /// text that does not convert comes back as -1.
    /// </summary>
    public DialogResult GetAddressAndPointCounts(ref int CommonAdrs, ref int[] Count, ref int[] StartAddress, ref bool[] Periodic)
    {
        int     LeftColumnY, RightColumnY, RowY, ColumnX;
        Form    frmAddPoints = new System.Windows.Forms.Form();

        Label   CommonAdrsLabel = new System.Windows.Forms.Label(),
                SectorAdrsLabel = new System.Windows.Forms.Label(),
                SectorCountLabel = new System.Windows.Forms.Label(),
                SectorPeriodicLabel = new System.Windows.Forms.Label(),
                SectorAdrsLabel2 = new System.Windows.Forms.Label(),
                SectorCountLabel2 = new System.Windows.Forms.Label();

        TextBox CommonAdrsTextBox = new System.Windows.Forms.TextBox();
        TextBox[] TextBoxList = new TextBox[ControlledASDUPullDownTypes.Length],
                CountTextBoxList = new TextBox[ControlledASDUPullDownTypes.Length];

        CheckBox[] PeriodicCheckBox = new CheckBox[ControlledASDUPullDownTypes.Length];

        Button ButtonOK = new System.Windows.Forms.Button(),
                ButtonCancel = new System.Windows.Forms.Button();

        Label[] TypeLabel = new Label[ControlledASDUPullDownTypes.Length];

        frmAddPoints.Font = ControlledStationDataGridView.Font;

        // Sector Address/Type labels
        SectorAdrsLabel.Text = "Address";
        SectorAdrsLabel.AutoSize = true;
        SectorAdrsLabel.Location = new System.Drawing.Point((int)ControlledStationDialog_e.ObjectAdrsTextBox_X, (int)ControlledStationDialog_e.ObjectTitle_Y);
        frmAddPoints.Controls.Add(SectorAdrsLabel);

        SectorAdrsLabel2.Text = "Address";
        SectorAdrsLabel2.AutoSize = true;
        SectorAdrsLabel2.Location = new System.Drawing.Point((int)ControlledStationDialog_e.ObjectAdrsTextBox_X + (int)ControlledStationDialog_e.EntryColumnDelta, (int)ControlledStationDialog_e.ObjectTitle_Y);
        frmAddPoints.Controls.Add(SectorAdrsLabel2);

        SectorCountLabel.Text = "Count";
        SectorCountLabel.AutoSize = true;
        SectorCountLabel.Location = new System.Drawing.Point((int)ControlledStationDialog_e.ObjectCountTextBox_X, (int)ControlledStationDialog_e.ObjectTitle_Y);
        frmAddPoints.Controls.Add(SectorCountLabel);

        SectorCountLabel2.Text = "Count";
        SectorCountLabel2.AutoSize = true;
        SectorCountLabel2.Location = new System.Drawing.Point((int)ControlledStationDialog_e.ObjectCountTextBox_X + (int)ControlledStationDialog_e.EntryColumnDelta, (int)ControlledStationDialog_e.ObjectTitle_Y);
        frmAddPoints.Controls.Add(SectorCountLabel2);

        SectorPeriodicLabel.Text = "Periodic";
        SectorPeriodicLabel.AutoSize = true;
        SectorPeriodicLabel.Location = new System.Drawing.Point((int)ControlledStationDialog_e.ObjectPeriodicLabel_X, (int)ControlledStationDialog_e.ObjectTitle_Y);
        frmAddPoints.Controls.Add(SectorPeriodicLabel);

        CommonAdrsLabel.Text = "Common Address";
        CommonAdrsLabel.AutoSize = true;
        CommonAdrsLabel.Location = new System.Drawing.Point((int)ControlledStationDialog_e.CommonAdrsLabel_X, (int)ControlledStationDialog_e.CommonAdrs_Y);
        frmAddPoints.Controls.Add(CommonAdrsLabel);

        // The common address box starts at 1 and each count at 0, while start addresses start
        // empty and so come back as -1 unless filled.
        CommonAdrsTextBox.Text = "1";
        CommonAdrsTextBox.Location = new System.Drawing.Point((int)ControlledStationDialog_e.CommonAdrsText_X, (int)ControlledStationDialog_e.CommonAdrs_Y);
        frmAddPoints.Controls.Add(CommonAdrsTextBox);

        LeftColumnY = RightColumnY = (int)ControlledStationDialog_e.Object_Y;
        for (int i = 0; i < ControlledASDUPullDownTypes.Length; i++)
        {
            ColumnX = 0;
            // ASDU codes up to 40 go in the left column of the dialog and the command types go in
            // the right one, which is offset by EntryColumnDelta. LeftColumnY and RightColumnY are
            // separate row cursors for the two columns.
            if (ControlledASDUPullDownTypes[i] <= ASDUTypes_e.HighestInformationASDUInMonitorDirection)
            {
                RowY = LeftColumnY;
                LeftColumnY += (int)ControlledStationDialog_e.ObjectRowDelta;
            }
            else
            {
                RowY = RightColumnY;
                RightColumnY += (int)ControlledStationDialog_e.ObjectRowDelta;
                ColumnX += (int)ControlledStationDialog_e.EntryColumnDelta;
            }

            TypeLabel[i] = new Label();
            TypeLabel[i].Text = IEC.SimpleASDUDescription(ControlledASDUPullDownTypes[i]);
            TypeLabel[i].AutoSize = true;
            TypeLabel[i].Location = new Point(ColumnX + (int)ControlledStationDialog_e.ObjectName_X, RowY);
            frmAddPoints.Controls.Add(TypeLabel[i]);

            TextBoxList[i] = new System.Windows.Forms.TextBox();
            TextBoxList[i].Text = "";
            TextBoxList[i].Location = new System.Drawing.Point(ColumnX + (int)ControlledStationDialog_e.ObjectAdrsTextBox_X, RowY);
            frmAddPoints.Controls.Add(TextBoxList[i]);

            CountTextBoxList[i] = new System.Windows.Forms.TextBox();
            CountTextBoxList[i].Location = new System.Drawing.Point(ColumnX + (int)ControlledStationDialog_e.ObjectCountTextBox_X, RowY);
            CountTextBoxList[i].Text = "0";
            frmAddPoints.Controls.Add(CountTextBoxList[i]);

            PeriodicCheckBox[i] = new CheckBox();
            PeriodicCheckBox[i].Location = new System.Drawing.Point(ColumnX + (int)ControlledStationDialog_e.ObjectPeriodicCheckBox_X, RowY);
            // A Periodic check box is created for every type but only shown for monitor types, so
            // a command type always comes back unchecked.
            if (ControlledASDUPullDownTypes[i] <= ASDUTypes_e.HighestInformationASDUInMonitorDirection)
            {
                frmAddPoints.Controls.Add(PeriodicCheckBox[i]);
            }
            CountTextBoxList[i].Width = TextBoxList[i].Width = 90;
        }

        frmAddPoints.Size = new System.Drawing.Size((int)ControlledStationDialog_e.FormWidth, (int)ControlledStationDialog_e.FormHeight);

        frmAddPoints.Text = "Add Controlled Points";

        ButtonOK.Text = "OK";
        ButtonCancel.Text = "Cancel";
        ButtonOK.DialogResult = DialogResult.OK;
        ButtonCancel.DialogResult = DialogResult.Cancel;
        ButtonOK.Location = new System.Drawing.Point((int)ControlledStationDialog_e.ButtonOK_X, (int)ControlledStationDialog_e.ButtonOK_Y);
        ButtonOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        ButtonCancel.Location = new System.Drawing.Point((int)ControlledStationDialog_e.ButtonCancel_X, (int)ControlledStationDialog_e.ButtonCancel_Y);
        ButtonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        frmAddPoints.Controls.Add(ButtonOK);
        frmAddPoints.Controls.Add(ButtonCancel);

        frmAddPoints.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        frmAddPoints.Location = Control.MousePosition;
        frmAddPoints.MinimizeBox = false;
        frmAddPoints.MaximizeBox = false;
        frmAddPoints.AcceptButton = ButtonOK;
        frmAddPoints.CancelButton = ButtonCancel;
        frmAddPoints.AcceptButton = null;

        // ShowDialog blocks until a button closes the form; the controls are read after it returns
        // and before Dispose.
        DialogResult    ReturnResult = frmAddPoints.ShowDialog();
        for (int i = 0; i < ControlledASDUPullDownTypes.Length; i++)
        {
            Count[i] = Utilities.IntConvertWithDefault(CountTextBoxList[i].Text, -1);
            StartAddress[i] = Utilities.IntConvertWithDefault(TextBoxList[i].Text, -1);
            Periodic[i] = PeriodicCheckBox[i].Checked;
        }
        CommonAdrs = Utilities.IntConvertWithDefault(CommonAdrsTextBox.Text, -1);
        frmAddPoints.Dispose();
        return ReturnResult;
    }

    /// <summary>
    /// While running, the common address, object address, type and Periodic columns become
    /// read-only so the keys of the point list cannot change; value, time and flag cells stay
    /// editable and reach the points through the edit handlers.
    /// </summary>
    public void DisableControlledGrid(bool IsRunning)
    {
        bool            IsReadOnly;

        DataGridViewColumn  PeriodicColumn = ControlledStationDataGridView.Columns[(int)ControlledStationDatagridComponents_e.PeriodicColumnIndex],
                            CommonAddressColumn = ControlledStationDataGridView.Columns[(int)ControlledStationDatagridComponents_e.CommonAddressColumnIndex];

        IsReadOnly = ControlledStationDataGridView.Columns[(int)ControlledStationDatagridComponents_e.ObjectAddressColumnIndex].ReadOnly = 
                ControlledStationDataGridView.Columns[(int)ControlledStationDatagridComponents_e.ASDUTypeColumnIndex].ReadOnly = IsRunning;

        CommonAddressColumn.ReadOnly = PeriodicColumn.ReadOnly = IsReadOnly;
    }

    /// <summary>
    /// Adds rows from the dialog's answers. Each type with a positive count and a start address
    /// gets that many rows at consecutive object addresses; example: start 100 with count 3 gives
    /// objects 100, 101 and 102. The whole request is refused if the grid would then exceed
    /// MaxPoints.
    /// </summary>
    public void AddPointsButton_Click(object sender, EventArgs e)
    {
        if (Utilities.CannotDoThisWhileRunning())
        {
            return;
        }


        int CommonAdrs = 0;
        int[] Count = new int[ControlledASDUPullDownTypes.Length];
        int[] StartAddress = new int[ControlledASDUPullDownTypes.Length];
        bool[] Periodic = new bool[ControlledASDUPullDownTypes.Length];

        if (GetAddressAndPointCounts(ref CommonAdrs, ref Count, ref StartAddress, ref Periodic) != DialogResult.OK)
        {
            return;
        }

        // count number of soon to exist things to make sure that is an OK number to add
        int Temp = ControlledStationDataGridView.Rows.Count;
        // Negative counts from bad text are left out so they cannot lower the total.
        for (int i = 0; i < ControlledASDUPullDownTypes.Length; ++i)
        {
            if (Count[i] > 0)
            {
                Temp += Count[i];
            }

        }

        if (Temp > MaxPoints)
        {
            Utilities.LocalMessageBox("Bad request: maximum number of points is " + MaxPoints.ToString());
            return;
        }
        for (int i = 0; i < ControlledASDUPullDownTypes.Length; ++i)
        {
            if (Count[i] <= 0)
            {
                continue;
            }
            // A type with a count but no usable start address is skipped, since its address came
            // back as -1.
            int ObjectAddress = StartAddress[i];
            if (ObjectAddress < 0)
            {
                continue;
            }
            for (int j = 0; j < Count[i]; ++j)
            {
                InitControlledRow(ControlledStationDataGridView.Rows.Add(), CommonAdrs, ObjectAddress++, Periodic[i], ControlledASDUPullDownTypes[i]);
            }
        }
        // The sort keeps equal keys in their existing order and duplicate removal keeps the later
        // row, so a new row whose addresses match an existing row replaces it.
        SortControlledView();
        RemoveDataGridDuplicates();
    }

    /// <summary>
    /// Position of a description in ControlledASDUPullDownTypes, or -1 if none matches;
    /// PrepareControlledView skips rows that give -1.
    /// </summary>
    public int FindDataGridASDUIndexTypeByName(string Name)
    {
        for (int i = 0; i < ControlledASDUPullDownTypes.Length; ++i)
        {
            if (IEC.SimpleASDUDescription(ControlledASDUPullDownTypes[i]) == Name)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Sizes the grid and its columns. Fixed columns, those with a nonzero MaximumWidth, take that
    /// width; the rest start at MinimumWidth and share what is left equally. Example with the table
    /// as defined and NewWidth 1300: fixed columns use 410, flexible ones 360, so 530 remains and
    /// each of the 6 flexible columns gets 88 more.
    /// </summary>
    public void AdjustControlledColumns(int NewWidth, int NewHeight, int NewX)
    {
        int         Width, i;
        int         currentCols, 
                    currentColUnsetting;

        currentCols = 0;

        //Entire view
        ControlledStationDataGridView.Width = Width = NewWidth;
        ControlledStationDataGridView.Location = new Point(NewX, 0);

        // set up columns sizing
        for (i = 0; i < (int)ControlledStationDatagridComponents_e.NumberOfColumns; ++i)
        {
            if (ControlledDataGridColumns[i].MaximumWidth != 0)
            {
                Width -= ControlledDataGridColumns[i].MaximumWidth;
                ControlledStationDataGridView.Columns[i].Width = ControlledDataGridColumns[i].MaximumWidth;
            }
            else
            {
                ControlledStationDataGridView.Columns[i].Width = ControlledDataGridColumns[i].MinimumWidth;
                Width -= ControlledDataGridColumns[i].MinimumWidth;
                ++currentCols;
            }

        }
        currentColUnsetting = Width / currentCols;
        // A narrow grid would give a small share; below 50 it is raised to 50. Example: NewWidth
        // 1000 leaves 230, and 230 / 6 = 38 becomes 50, so the columns overflow and the horizontal
        // scroll bar set up in the constructor is used.
        if (currentColUnsetting < 50)
        {
            currentColUnsetting = 50;
        }
        // now resize the unsized
        for (i = 0; i < (int)ControlledStationDatagridComponents_e.NumberOfColumns; ++i)
        {
            if (ControlledDataGridColumns[i].MaximumWidth <= 0)
            {
                ControlledStationDataGridView.Columns[i].Width = ControlledStationDataGridView.Columns[i].Width + currentColUnsetting;
            }
        }
        ControlledStationDataGridView.Height = NewHeight;
    }

    public bool ControlledStationDataGridViewFocused()
    {
        return ControlledStationDataGridView.Focused;
    }

    public void Clear ()
    {
        ControlledStationDataGridView.Rows.Clear();
    }

    /// <summary>
    /// Applies one parsed XML attribute to the grid. Index= must equal the current row count, so
    /// rows have to arrive in order starting at 0, and it creates the row with every cell set to
    /// empty text. Other names write the raw value into their column; an unknown name returns
    /// false.
    /// </summary>
    public bool ControlledXMLLoad(string Name, int Row, string Value)
    {
        int     i;
        switch (Name)
        {
            case "Index=":
                if (Row != ControlledStationDataGridView.Rows.Count)
                {
                    return false;
                }
                ControlledStationDataGridView.Rows.Add();
                for (i = 0; i < ControlledStationDataGridView.Columns.Count; ++i)
                {
                    ControlledStationDataGridView[i, Row].Value = "";
                }
                break;
            case "Common=":
                ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.CommonAddressColumnIndex, Row].Value = Value;
                break;
            case "Object=":
                ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.ObjectAddressColumnIndex, Row].Value = Value;
                break;
            case "Type=":
                ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.ASDUTypeColumnIndex, Row].Value = Value;
                break;
            case "Time=":
                ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.TimeColumnIndex, Row].Value = Value;
                break;
            case "Value=":
                ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.ValueColumnIndex, Row].Value = Value;
                break;
            case "AltVal_Link=":
                ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.AlternateValueColumnIndex, Row].Value = Value;
                break;
            case "Periodic=":
                ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.PeriodicColumnIndex, Row].Value = Value;
                break;
            case "BL=":
                ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.BlockedColumnIndex, Row].Value = Value;
                break;
            case "SB=":
                ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.SubstitutedColumnIndex, Row].Value = Value;
                break;
            case "NT=":
                ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.NotTopicalColumnIndex, Row].Value = Value;
                break;
            case "IV=":
                ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.InvalidColumnIndex, Row].Value = Value;
                break;
            case "OV=":
                ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.OverflowColumnIndex, Row].Value = Value;
                break;
            case "CY=":
                ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.CounterOverflowColumnIndex, Row].Value = Value;
                break;
            case "CA=":
                ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.CounterAdjustedColumnIndex, Row].Value = Value;
                break;
            default:
                return false;
        }
        return true;
    }

    //***************************************************************************

    public void SaveXMLInformation(StreamWriter sw)
    {
        // Each row is written with its Index first, then one attribute per column named by its
        // header text in column order; every cell must hold a value for ToString, which
        // InitControlledRow and ControlledXMLLoad provide.
        for (int Row = 0; Row < ControlledStationDataGridView.Rows.Count; ++Row)
        {
            XMLSupport.StartAttribute(sw, "ControlledRow ");
            XMLSupport.AddAttribute(sw, "Index", Row);
            for (int i = 0; i < ControlledStationDataGridView.Columns.Count; ++i)
            {
                XMLSupport.AddAttribute(sw, ControlledStationDataGridView.Columns[i].HeaderText, ControlledStationDataGridView[i, Row].Value.ToString());
            }
            XMLSupport.EndAttribute(sw);
        }
    }

    /// <summary>
    /// Reads tokens for one row until &gt; or the end of input. Values are written to the row named
    /// by the last Index= token, so values before any Index= go to row 0; a failed parse or a
    /// rejected load ends the row early, and tokens not listed here are passed over.
    /// </summary>
    public void ReadXMLRow(StreamReader sr)
    {
        string Token = "";
        string Value = "";
        int    Index = 0;
        while (XMLSupport.GetString(sr, ref Token))
        {
            switch (Token)
            {
                case ">":
                    return;
                case "Index=":
                    XMLSupport.GetString(sr, ref Value);
                    if (!int.TryParse(Value, out Index))
                    {
                        return;
                    }
                    if (!ControlledXMLLoad(Token, Index, ""))
                    {
                        return;
                    }
                    break;
                case "Common=":
                case "Object=":
                case "Type=":
                case "Time=":
                case "Value=":
                case "AltVal_Link=":
                case "Periodic=":
                case "BL=":
                case "SB=":
                case "NT=":
                case "IV=":
                case "OV=":
                case "CY=":
                case "CA=":
                    XMLSupport.GetString(sr, ref Value);
                    if (!ControlledXMLLoad(Token, Index, Value))
                    {
                        return;
                    }
                    break;
            }
        }
    }

    //***************************************************************************

    private void ControlledViewCommit()
    {
        // Commits a pending cell edit so values read from the grid next include what the user was
        // typing.
        if (ControlledStationDataGridView.IsCurrentCellDirty)
        {
            ControlledStationDataGridView.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }
    }

    /// <summary>
    /// Local time shifted by the offset from the last clock synchronisation command; the offset is
    /// zero until one arrives, as PrepareControlledView resets it.
    /// </summary>
    private DateTime GetSyncedTime()
    {
        return DateTime.Now + ControlledStation.SyncedTimeSpan;
    }

    /// <summary>
    /// Turns the grid into the running configuration before communication starts. The grid is
    /// sorted, valid rows are copied into ControlledPointList, and a second pass groups points by
    /// common address and ASDU type, fills the ASDUType_t ranges and resets event state. Returns
    /// false when no valid point exists or there are too many common addresses. On serial the
    /// station starts here; over TCP it starts later from ProcessControllingMessage.
    /// </summary>
    public bool PrepareControlledView(bool UseTCP, bool SinglePacked, bool BackgroundClass1, bool RequireSelect, bool UseShortAck)
    {
        int     PreviousIndexOfType;
        int     LastCommonAddress = -1;
        int     LastCommonAddressIndex = -1;
        int     i;
        int     ASDUIndex;
        bool    LastAddressIsPeriodic = false;

        // Pending edits are committed so the point list is built from what the grid shows.
        ControlledViewCommit();
        ControlledStation.SyncedTimeSpan = new TimeSpan(0);
        ControlledStation.DelayAcquisitionTime = 0;

        // IEC 60870-5-104: 3-Octet event time not admitted
        if ((UserEntries.UseSevenOctetTime == false) && UseTCP)
        {
            // Lets the user switch the global setting to seven-octet time; choosing 3-Octet keeps
            // the current setting.
            if (Utilities.LocalMessageBox("3-Octet event time selected for IEC 60870-5-104. Should this be changed to 7-Octet time?",
                                "Unadmissible time format selected", "7-Octet", "3-Octet") == DialogResult.OK)
            {
                UserEntries.UseSevenOctetTime = true;
            }
        }

        ControlledStation.BackgroundClass1 = BackgroundClass1;
        ControlledStation.RequireSelect = RequireSelect;
        ControlledStation.UseShortAck = UseShortAck;


        // Sized before sorting; the sort can remove duplicate rows, so the array may be longer
        // than the rows that follow.
        ControlledPointList = new ControlledPointList_t[ControlledStationDataGridView.Rows.Count];
        // Sorting puts the points in common then object address order, which the grouping pass and
        // the range fields below rely on.
        SortControlledView();

        // first pass to check that the data is entered correctly
        // number of PointList entries may be less than the ControlledStationDataGridView.Row.Count
        //   since entries are already validated or won't be copied
        NumberOfPoints = 0;
        for (i = 0; i < ControlledStationDataGridView.Rows.Count; ++i)
        {
            //done this way so that it gets compiled as a bool
            ControlledPointList[NumberOfPoints].Periodic = ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.PeriodicColumnIndex, i].Value.ToString() == "True";
            // An invalid row is written into slot NumberOfPoints and then overwritten by the next
            // row, because the count does not advance for it.
            ControlledPointList[NumberOfPoints].CommonAdrs =
                    Utilities.IntConvertWithDefault(ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.CommonAddressColumnIndex, i].Value.ToString(), -1);
            ControlledPointList[NumberOfPoints].ObjectAddress = Utilities.IntConvertWithDefault(ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.ObjectAddressColumnIndex, i].Value.ToString(), -1);
            ControlledPointList[NumberOfPoints].ASDUTypeIndex = FindDataGridASDUIndexTypeByName(ControlledStationDataGridView[(int)ControlledStationDatagridComponents_e.ASDUTypeColumnIndex, i].Value.ToString());
            if (ControlledPointList[NumberOfPoints].ASDUTypeIndex >= 0)
            {
                ControlledPointList[NumberOfPoints].ASDUType = ControlledASDUPullDownTypes[ControlledPointList[NumberOfPoints].ASDUTypeIndex];
            }

            ControlledPointList[NumberOfPoints].Selected = false;

            // repeat here just to make sure it doesn't get changed - it can't, shouldn't, but just a double check anyway
            if (ControlledPointList[NumberOfPoints].CommonAdrs < 0 || ControlledPointList[NumberOfPoints].ObjectAddress < 0 || 
                        ControlledPointList[NumberOfPoints].ASDUTypeIndex < 0)
            {
                continue;
            }
            ++NumberOfPoints;
            // This is called with the grid row index while NumberOfPoints counts only valid rows;
            // the row finds its point by its addresses.
            PopulateEnterablePointInfoFromTable(i);
        }

        if (NumberOfPoints <= 0)
        {
            Utilities.LocalMessageBox("Cannot start as a controlled station without at least one point defined");
            return false;
        }

        // second pass to initialize list structures
        LastCommonAddress = -1;


        // Start-up state: no selection, no common addresses yet, and -1 time markers so the first
        // short-time event sends an hour message.
        ControlledStation.SelectedObjectCommonAddress = ControlledStation.SelectedObject = -1;

        // inital (pre Receive a start) settings
        ControlledStation.Started = ControlledStation.StartedBefore = false;
        ControlledStation.SelectedObjectTimeout = 0;
        ControlledStation.CommonAddressCount = 0;
        ControlledStation.SinglePointListIndex = ControlledStation.SinglePointListCount = 0;

        ControlledStation.LastThreeOctetHour = ControlledStation.LastThreeOctetDay = -1;

        //add manage of Counter Interrogation for automatic and local task at station start.
        ControlledStation.LocalFreezeCountdown = (UserEntries.CounterMode == CounterMode_e.ModeB || UserEntries.CounterMode == CounterMode_e.ModeA) ? UserEntries.LocalFreezePeriod : 0;

        // Second pass over the valid points in sorted order, so each common address appears as one
        // contiguous run and a change from the previous point means a new address.
        for (i = 0; i < NumberOfPoints; ++i)
        {
            ControlledPointList[i].Class2Link = -1;
            // SinglePointListIndex records the first single point; the count covers all of them.
            if (ControlledPointList[i].ASDUType == ASDUTypes_e.M_SP_NA_1)
            {
                if (ControlledStation.SinglePointListCount == 0)
                {
                    ControlledStation.SinglePointListIndex = i;
                }
                ++ControlledStation.SinglePointListCount;
            }
            // A new common address takes the next slot in ControlledStation.CommonAddress and
            // clears its interrogation qualifiers and ASDU ranges; the eleventh address returns
            // false with a message box.
            if (ControlledPointList[i].CommonAdrs != LastCommonAddress)
            {
                // new address
                if ((LastCommonAddressIndex = ControlledStation.CommonAddressCount++) >= (int)ControlledStations_e.MaxCommonAddresses)
                {
                    MessageBox.Show("Too many common addresses, maximum is " + ((int)ControlledStations_e.MaxCommonAddresses).ToString());
                    return false;
                }
                ControlledStation.CommonAddress[LastCommonAddressIndex].Address = LastCommonAddress = ControlledPointList[i].CommonAdrs;
                ControlledStation.CommonAddress[LastCommonAddressIndex].QCC = QCC_e.Inactive;
                ControlledStation.CommonAddress[LastCommonAddressIndex].QOI = QOI_e.Inactive;
                for (ASDUIndex = 0; ASDUIndex < ControlledASDUPullDownTypes.Length; ++ASDUIndex)
                {
                    ControlledStation.CommonAddress[LastCommonAddressIndex].ASDUs[ASDUIndex].Exists = false;
                }
            }

            // first time for this object type
            ASDUIndex = ControlledPointList[i].ASDUTypeIndex;
            // The first point of a type within the address opens its range as sequential with a
            // count of 1.
            if (ControlledStation.CommonAddress[LastCommonAddressIndex].ASDUs[ASDUIndex].Exists == false)
            {
                // always the start
                ControlledStation.CommonAddress[LastCommonAddressIndex].ASDUs[ASDUIndex].Exists = true;
                // will be falsified below if not true
                ControlledStation.CommonAddress[LastCommonAddressIndex].ASDUs[ASDUIndex].Sequential = true;
                ControlledStation.CommonAddress[LastCommonAddressIndex].ASDUs[ASDUIndex].Count = 1;
                ControlledStation.CommonAddress[LastCommonAddressIndex].ASDUs[ASDUIndex].IndexToFirst =
                    ControlledStation.CommonAddress[LastCommonAddressIndex].ASDUs[ASDUIndex].IndexToLast = i;
                LastAddressIsPeriodic = ControlledPointList[i].Periodic;
            }
            else
            {
                // just an additional index for this ASDU type
                PreviousIndexOfType = ControlledStation.CommonAddress[LastCommonAddressIndex].ASDUs[ASDUIndex].IndexToLast;
                // Count and IndexToLast are indexed by ASDUTypeIndex, which equals ASDUIndex here.
                ControlledStation.CommonAddress[LastCommonAddressIndex].ASDUs[ControlledPointList[i].ASDUTypeIndex].Count++;
                ControlledStation.CommonAddress[LastCommonAddressIndex].ASDUs[ControlledPointList[i].ASDUTypeIndex].IndexToLast = i;
                // Sequential is cleared by any gap in object address or a Periodic setting
                // different from LastAddressIsPeriodic. Example: single points at objects 10, 11,
                // 12 give Count 3 and Sequential true; 10, 11, 13 clear Sequential at 13.
                if (ControlledPointList[PreviousIndexOfType].ObjectAddress + 1 != ControlledPointList[i].ObjectAddress || 
                        LastAddressIsPeriodic != ControlledPointList[i].Periodic)
                {
                    ControlledStation.CommonAddress[LastCommonAddressIndex].ASDUs[ASDUIndex].Sequential = false;
                }
            }
            // Every point gets the same deadband, limits are disabled and the current value
            // becomes the baseline, so no change event fires until a value moves.
            ControlledPointList[i].Deadband = UserEntries.AnalogDeadbandValue;
            ControlledPointList[i].FloatDeadband = UserEntries.AnalogDeadbandValue;

            ControlledPointList[i].LowLimitEnabled = ControlledPointList[i].HighLimitEnabled = ControlledPointList[i].ValueChanged = ControlledPointList[i].ForceAnEvent = false;

            ControlledPointList[i].LastTransmittedValue = ControlledPointList[i].Value;
        }

        // Packing is checked once this run's common addresses and ASDU types are known
        if (SinglePacked)
        {
            // Packed single points need a sequential single point range in every common address;
            // one failure turns packing off for this run and shows a message.
            int     PackedIndex = FindASDUTypeIndexByASDUType(ASDUTypes_e.M_SP_NA_1);
            for (i = 0; i < ControlledStation.CommonAddressCount; ++i)
            {
                if (ControlledStation.CommonAddress[i].ASDUs[PackedIndex].Exists && !ControlledStation.CommonAddress[i].ASDUs[PackedIndex].Sequential)
                {
                    Utilities.LocalMessageBox("Cannot report single points as packed if the ASDU indices are not sequential");
                    SinglePacked = false;
                    break;
                }
            }
        }
        ControlledStation.SinglePacked = SinglePacked;

        // UDP only does Class1, serial does random Class2
        if (UseTCP)
        {
            // Over TCP the Class 2 data also goes to the Class 1 queue and the station waits for a
            // start from the master.
            QueueForClass2 = TransmitType_e.Class1;
        }
        else
        {
            // On serial the station starts now, with background and periodic data on the Class 2
            // queue.
            QueueForClass2 = TransmitType_e.Class2;
            StartControlledStation();
        }
        return true;
    }

    /// <summary>
    /// Resets MaxPoints, re-creates the grant counters and the common address tables, and resets
    /// LastSentMessage; common address data from an earlier PrepareControlledView is discarded.
    /// </summary>
    public void InitControlledStations()
    {
        MaxPoints = 1000;

        ControlledStationDataGridView.LostFocus += new System.EventHandler(ControlledStationDataGridViewLostFocus);

        ControlledStation.OKToSendAnIEC101Message = new int[(int)TransmitType_e.Types];
        ControlledStation.CommonAddress = new CommonAddress_t[(int)ControlledStations_e.MaxCommonAddresses];
        for (int i = 0; i < (int)ControlledStations_e.MaxCommonAddresses; ++i)
        {
            ControlledStation.CommonAddress[i].ASDUs = new ASDUType_t[ControlledASDUPullDownTypes.Length];
        }

        ControlledStation.LastSentMessage = new IECMessage_t();
        IEC.InitIECMessage(ref ControlledStation.LastSentMessage);

    }

    /// <summary>
    /// Forwards a context menu click to the Edit menu item with the same Name, so both menus run
    /// the same handler.
    /// </summary>
    private void ControlledEditClick_handler(object sender, EventArgs e)
    {
        ControlledEditToolStripMenuItem.DropDownItems[(sender as ToolStripMenuItem).Name].PerformClick();
    }

    /// <summary>
    /// Index of a type in ControlledASDUPullDownTypes. M_PS_NA_1 is looked up as M_SP_NA_1, since
    /// packed single points use the single point range. A type not in the list returns 0, the first
    /// entry, rather than -1.
    /// </summary>
    private int FindASDUTypeIndexByASDUType(ASDUTypes_e ASDUType)
    {
        if (ASDUType == ASDUTypes_e.M_PS_NA_1)
        {
            ASDUType = ASDUTypes_e.M_SP_NA_1;
        }
        for (int i = 0; i < ControlledASDUPullDownTypes.Length; ++i)
        {
            if (ControlledASDUPullDownTypes[i] == ASDUType)
            {
                return i;
            }
        }
        return 0;
    }

    /// <summary>
    /// Appends a point to the Class 2 queue, a singly linked list through Class2Link with
    /// Class2Header and Class2Tail as its ends. A point already queued is not added again: a queued
    /// point either has a link other than -1 or, being last, is the tail.
    /// </summary>
    private void AddToClass2(int PointIndex)
    {
        int CheckIndex;

        if (ControlledPointList[PointIndex].Class2Link == -1 && ControlledStation.Class2Header != PointIndex
            && ControlledStation.Class2Tail != PointIndex)
        {
            if (ControlledStation.Class2Header == -1)
            {
                ControlledStation.Class2Header = ControlledStation.Class2Tail = PointIndex;
            }
            else
            {
                // add to end of list - end points at itself
                CheckIndex = ControlledStation.Class2Tail;
                // The old tail now links to the new point, which becomes the tail.
                ControlledStation.Class2Tail = ControlledPointList[CheckIndex].Class2Link = PointIndex;
            }
            ControlledPointList[PointIndex].Class2Link = -1;
        }

        CheckIndex = ControlledStation.Class2Header;
        while (CheckIndex >= 0)
        {
            CheckIndex = ControlledPointList[CheckIndex].Class2Link;
        }
    }

    /// <summary>
    /// Slot of a common address in ControlledStation.CommonAddress, or -1; only the first
    /// CommonAddressCount slots are searched.
    /// </summary>
    private int FindCommonAddressIndex(int CommonAddress)
    {
        for (int i = 0; i < ControlledStation.CommonAddressCount; ++i)
        {
            if (ControlledStation.CommonAddress[i].Address == CommonAddress)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Time-tagged form of a monitor type, with short or seven-octet time per UseSevenOctetTime;
    /// types without one give Undefined, which makes QueueClass1Event drop a spontaneous event.
    /// </summary>
    private ASDUTypes_e EventTypeFor(ASDUTypes_e ASDUType)
    {
        switch (ASDUType)
        {
            case ASDUTypes_e.M_SP_NA_1:
                return (UserEntries.UseSevenOctetTime == false) ? ASDUTypes_e.M_SP_TA_1 : ASDUTypes_e.M_SP_TB_1;
            case ASDUTypes_e.M_DP_NA_1:
                return (UserEntries.UseSevenOctetTime == false) ? ASDUTypes_e.M_DP_TA_1 : ASDUTypes_e.M_DP_TB_1;
            case ASDUTypes_e.M_ME_NA_1:
                return (UserEntries.UseSevenOctetTime == false) ? ASDUTypes_e.M_ME_TA_1 : ASDUTypes_e.M_ME_TD_1;
            case ASDUTypes_e.M_ME_NB_1:
                return (UserEntries.UseSevenOctetTime == false) ? ASDUTypes_e.M_ME_TB_1 : ASDUTypes_e.M_ME_TE_1;
            case ASDUTypes_e.M_ME_NC_1:
                return (UserEntries.UseSevenOctetTime == false) ? ASDUTypes_e.M_ME_TC_1 : ASDUTypes_e.M_ME_TF_1;
            case ASDUTypes_e.M_BO_NA_1:
                return (UserEntries.UseSevenOctetTime == false) ? ASDUTypes_e.M_BO_TA_1 : ASDUTypes_e.M_BO_TB_1;
            case ASDUTypes_e.M_IT_NA_1:
                return (UserEntries.UseSevenOctetTime == false) ? ASDUTypes_e.M_IT_TA_1 : ASDUTypes_e.M_IT_TB_1;
            case ASDUTypes_e.M_ST_NA_1:
                return (UserEntries.UseSevenOctetTime == false) ? ASDUTypes_e.M_ST_TA_1 : ASDUTypes_e.M_ST_TB_1;
        }
        return ASDUTypes_e.Undefined;
    }

    /// <summary>
    /// True when the event falls in the day and hour of the last time message; the -1 initial
    /// markers never match.
    /// </summary>
    private bool SameHour(DateTime EventTime)
    {
        if (ControlledStation.LastThreeOctetDay == EventTime.Day && ControlledStation.LastThreeOctetHour == EventTime.Hour)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Adds one point to the open Class 1 message, starting a message when none is open. Points
    /// with the same ASDU type, common address and cause collect in one message, and a point that
    /// differs flushes the current one first. Returns false if the type has no reportable form, the
    /// queue is full after a flush, the message cannot be started, or AddEvent fails. Callers send
    /// the last open message once they have queued everything.
    /// </summary>
    private bool QueueClass1Event(int PointIndex, CauseOfTransmission_e Cause)
    {
        DateTime    EventTime;
        int         Temp;
        ASDUTypes_e ASDUType;
        bool        Result;

        // Packed single points are reported as M_PS_NA_1 whatever the cause; otherwise spontaneous
        // causes use the time-tagged type.
        if (ControlledPointList[PointIndex].ASDUType == ASDUTypes_e.M_SP_NA_1 && ControlledStation.SinglePacked)
        {
            ASDUType = ASDUTypes_e.M_PS_NA_1;
        }
        else if (Cause == CauseOfTransmission_e.Spontaneous)
        {
            ASDUType = EventTypeFor(ControlledPointList[PointIndex].ASDUType);
        }
        else
        {
            ASDUType = ControlledPointList[PointIndex].ASDUType;
        }
        if (ASDUType == ASDUTypes_e.Undefined)
        {
            return false;
        }
        // if wrong type of request or in the middle of filling something else clear previous message before starting
        if (
            ControlledStation.Class1Entries > 0 &&
            (ASDUType != ControlledStation.Class1ASDU || ControlledPointList[PointIndex].CommonAdrs != ControlledStation.Class1CommonAddress ||
                Cause != ControlledStation.Class1Cause)
        )
        {
            // Sending clears Class1Entries so a new message is started below.
            IEC.SendInformationMessage(ref ControlledStation.ControlledIECMessage, TransmitType_e.Class1);
            ControlledStation.Class1Entries = 0;
            if (!IEC.TransmitSpaceLeft(TransmitType_e.Class1))
            {
                return false;
            }
        }
        // Class1Entries of 0 means no open message, so this point opens one with its own type,
        // address and cause.
        if (ControlledStation.Class1Entries <= 0)
        {
            ControlledStation.Class1ASDU = ASDUType;
            ControlledStation.Class1CommonAddress = ControlledPointList[PointIndex].CommonAdrs;
            ControlledStation.Class1Cause = Cause;
            ControlledStation.Class1Sequential = false;

            // for a nonspontaneous response the easiest way to know if the message is an octet with supressed addresses is to check if
            //   all the ASDU's information index addresses are sequential
            if (Cause != CauseOfTransmission_e.Spontaneous)
            {
                // Only for causes other than Spontaneous does the ASDU range decide sequenced
                // addressing; spontaneous messages are always built unsequenced.
                Temp = FindCommonAddressIndex(ControlledStation.Class1CommonAddress);
                int Temp1 = FindASDUTypeIndexByASDUType(ControlledStation.Class1ASDU);
                if (Temp >= 0 && Temp1 >= 0)
                {
                    ControlledStation.Class1Sequential = ControlledStation.CommonAddress[Temp].ASDUs[Temp1].Sequential;
                }
            }
            if (!IEC.StartInformationResponse(ref ControlledStation.ControlledIECMessage, UserEntries.LinkAdrs, ASDUType, ControlledStation.Class1Sequential, 
                    ControlledStation.Class1Cause, ControlledStation.Class1CommonAddress))
            {
                return false;
            }
        }
        // if it's spontaneous and has a time and the time is nonzero and doesn't match most recently transmitted hour then need to queue
        //   a spontaneous set clock command and send that a packet before the main event is sent
        if (Cause == CauseOfTransmission_e.Spontaneous && (int)ASDUType < 30 && !SameHour(ControlledPointList[PointIndex].EventTime))
        {
            // Strips minutes, seconds and milliseconds to get the start of the hour. Example:
            // 10:23:45.678 gives Temp = 678 + 45000 + 1380000 = 1425678 ms, and subtracting it
            // yields 10:00:00.000.
            EventTime = ControlledPointList[PointIndex].EventTime;
            Temp = EventTime.Millisecond + EventTime.Second * 1000 + EventTime.Minute * 60 * 1000;
            EventTime = EventTime.AddMilliseconds(-Temp);

            // The hour message goes to the first common address whatever the point's address, and
            // its day and hour are remembered so later events in the same hour skip it.
            IEC.SendTime(UserEntries.LinkAdrs, ControlledStation.CommonAddress[0].Address, CauseOfTransmission_e.Spontaneous, EventTime);
            ControlledStation.LastThreeOctetDay = EventTime.Day;
            ControlledStation.LastThreeOctetHour = EventTime.Hour;
            // The hour goes out first, then the point is added to the message below.
        }
        // Time-tagged types go through AddEvent with the point's EventTime; the rest are added as
        // process points at position Class1Entries, which matters when the message is sequenced.
        if (IEC.ASDUContainsTime(ASDUType))
        {
            Result = IEC.AddEvent(ref ControlledStation.ControlledIECMessage, ASDUType, ref ControlledPointList[PointIndex]);
        }
        else
        {
            IEC.AddProcessPoint(ref ControlledStation.ControlledIECMessage, ref ControlledPointList[PointIndex], 
                    ControlledStation.Class1Sequential, ControlledStation.Class1Entries, ASDUType);
            Result = true;
        }

        ++ControlledStation.Class1Entries;
        return Result;
    }

    /// <summary>
    /// Reports a command's linked monitor point at once with cause CausedByRemoteCommand in a
    /// message of its own, outside the Class 1 batching in QueueClass1Event.
    /// </summary>
    private void SendControlEvent(int PointIndex)
    {
        ASDUTypes_e     EventASDU = EventTypeFor(ControlledPointList[PointIndex].ASDUType);

        // The event time is taken now, so it reflects the moment the command executed.
        ControlledPointList[PointIndex].EventTime = GetSyncedTime();

        if (IEC.StartInformationResponse(ref ControlledStation.ControlledIECMessage, UserEntries.LinkAdrs, EventASDU, false,
                CauseOfTransmission_e.CausedByRemoteCommand, ControlledPointList[PointIndex].CommonAdrs))
        {
            if (IEC.AddEvent(ref ControlledStation.ControlledIECMessage, EventASDU, ref ControlledPointList[PointIndex]))
            {
                IEC.SendInformationMessage(ref ControlledStation.ControlledIECMessage, TransmitType_e.Class1);
            }
        }
    }

    /// <summary>
    /// Drains the Class 2 queue into messages on QueueForClass2 until it is empty or the queue has
    /// no space. Each message takes the head's ASDU type, common address and Periodic setting and
    /// adds following queue entries while they share all three, up to the count IEC.RoomFor allows.
    /// Every point added is unlinked from the queue and its value becomes the new baseline.
    /// </summary>
    private void SendClass2()
    {
        // for serial connection (queue specified in StartControlledStation) - send one frame Class1, then one Class2 alternating
        int                 PointIndex, TempPointIndex, TempCommonAddress, TempPointListStart, 
                            TempNumberEntries;
        CauseOfTransmission_e   CauseOfTransmission;

        ASDUTypes_e         TempASDUType = ASDUTypes_e.Undefined;

        PointIndex = ControlledStation.Class2Header;
        while (PointIndex >= 0)
        {
            if (!IEC.TransmitSpaceLeft(QueueForClass2))
            {
                break;
            }

            //See if, the common address still exists
            //If common address don't exists any more, then ignore all object addrs.
            TempCommonAddress = ControlledPointList[PointIndex].CommonAdrs;
            // A head whose common address is not configured stops the drain and stays queued.
            int iCommonIndex = FindCommonAddressIndex(TempCommonAddress);
            if (iCommonIndex < 0)
            {
                break;
            }
            int iASDUIndex = ControlledPointList[PointIndex].ASDUTypeIndex;
            bool Sequential = ControlledStation.CommonAddress[iCommonIndex].ASDUs[iASDUIndex].Sequential;
            // Sequential comes from the head's ASDU range, and RoomFor bounds how many entries the
            // loop below adds to one message.
            TempNumberEntries = IEC.RoomFor(ControlledPointList[PointIndex].ASDUType, Sequential);
            TempPointListStart = 0;
            TempASDUType = ControlledPointList[PointIndex].ASDUType;
            // Single points go out packed when packing is on, as in QueueClass1Event.
            if (TempASDUType == ASDUTypes_e.M_SP_NA_1 && ControlledStation.SinglePacked)
            {
                TempASDUType = ASDUTypes_e.M_PS_NA_1;
            }
            if (TempNumberEntries > 0)
            {
                bool            Periodic = ControlledPointList[PointIndex].Periodic;

                // Periodic points go out with cause Periodic, others with BackgroundScan.
                CauseOfTransmission = Periodic ? CauseOfTransmission_e.Periodic : CauseOfTransmission_e.BackgroundScan;

                if (!IEC.StartInformationResponse(ref ControlledStation.ControlledIECMessage, UserEntries.LinkAdrs, TempASDUType,
                        Sequential, CauseOfTransmission, TempCommonAddress))
                {
                    return;
                }
                // The run stops at the first queued point with another type, Periodic setting or
                // common address, or when the room is used up.
                while (TempNumberEntries-- > 0 && ControlledPointList[PointIndex].ASDUTypeIndex == iASDUIndex
                        && ControlledPointList[PointIndex].Periodic == Periodic && ControlledPointList[PointIndex].CommonAdrs == TempCommonAddress)
                {
                    IEC.AddProcessPoint(ref ControlledStation.ControlledIECMessage, ref ControlledPointList[PointIndex], Sequential, 
                            TempPointListStart++, TempASDUType);
                    ControlledPointList[PointIndex].LastTransmittedValue = ControlledPointList[PointIndex].Value;
                    TempPointIndex = PointIndex;
                    // The head advances past the point just added, and that point's link is
                    // cleared so AddToClass2 can queue it again later.
                    PointIndex = ControlledStation.Class2Header = ControlledPointList[PointIndex].Class2Link;
                    ControlledPointList[TempPointIndex].Class2Link = -1;
                    if (PointIndex < 0)
                    {
                        ControlledStation.Class2Tail = -1;
                        break;
                    }
                }
                IEC.SendInformationMessage(ref ControlledStation.ControlledIECMessage, QueueForClass2);
            }
            // Continues with whatever is now at the head; a run that ended on a differing point
            // starts a new message for it.
            PointIndex = ControlledStation.Class2Header;
        }
    }

    /// <summary>
    /// Called on a local freeze pulse or a freezing counter interrogation; AltValue serves as the
    /// increment added on each freeze.
    /// </summary>
    public void FreezeIntegratedTotal(int PointIndex)
    {
        // The total is read as unsigned 32 bits and AltValue added as the increment in long, so
        // the sum cannot overflow. A result over 32 bits is masked and raises CY. For example,
        // 0xFFFFFFF0 + 0x20 becomes 0x10 with CY set.
        long        Total = (long)(uint)ControlledPointList[PointIndex].Value + ControlledPointList[PointIndex].AltValue;

        // TotalsSeqNo counts freezes in five bits, so 31 wraps to 0.
        ControlledPointList[PointIndex].Flags.TotalsSeqNo =
                (ControlledPointList[PointIndex].Flags.TotalsSeqNo + 1) & 0x1f;
        if (Total > 0xffffffff)
        {	
            Total &= 0xffffffff;
            ControlledPointList[PointIndex].Flags.CY = true;
        }
        else
        {
            // Without overflow CY follows CYForced, the CounterOverflow column, so the user can
            // set it by hand.
            ControlledPointList[PointIndex].Flags.CY = ControlledPointList[PointIndex].Flags.CYForced;
        }
        ControlledPointList[PointIndex].Value = (int)Total;
    }

    /// <summary>
    /// Called once a second. Handles alternating values and forced events per point, flushes Class
    /// 1, lets a select lapse, and every UserEntries.PeriodicPeriod seconds runs the periodic
    /// cycle: periodic points to Class 2, local counter freezes, background reports, then
    /// SendClass2. Does nothing unless IEC is in controlled mode and the station has started.
    /// </summary>
    public void ControlledOneSecondTimer()
    {
        if (IEC.OperationalMode != OperationalMode_e.Controlled || !ControlledStation.Started)
        {
            return;
        }

        for (int i = 0; i < NumberOfPoints; ++i)
        {
            // Skips counters, points whose Timer is 0 or less, and points whose Timer is still
            // positive after the decrement. Example: InitialTimer 5 fires on every fifth tick.
            if (ControlledPointList[i].ASDUType == ASDUTypes_e.M_IT_NA_1 || ControlledPointList[i].Timer <= 0 || --ControlledPointList[i].Timer > 0)
            {
                continue;
            }
            ControlledPointList[i].Timer = ControlledPointList[i].InitialTimer;
            // Value and AltValue are swapped on each expiry, so the point toggles between the two
            // values every InitialTimer seconds. With alternation off (InitialTimer 0) the expiry
            // only reports a forced event, and the value stays.
            if (ControlledPointList[i].InitialTimer > 0)
            {
                ControlledPointList[i].ValueChanged = ControlledPointList[i].Value != ControlledPointList[i].AltValue;
                int TempInt = ControlledPointList[i].Value;
                float TempFloat = ControlledPointList[i].FloatValue;
                ControlledPointList[i].Value = ControlledPointList[i].AltValue;
                ControlledPointList[i].FloatValue = ControlledPointList[i].FloatAltValue;
                ControlledPointList[i].AltValue = TempInt;
                ControlledPointList[i].FloatAltValue = TempFloat;
            }
            // GenerateEvent still applies the value-change test unless ForceAnEvent was set, and
            // it ignores periodic points.
            GenerateEvent(i, ControlledPointList[i].ForceAnEvent);
            ControlledPointList[i].ForceAnEvent = false;
        }

        // Sends the Class 1 message left open by events queued in this tick or by earlier calls
        // such as a read request.
        if (ControlledStation.Class1Entries > 0)
        {
            IEC.SendInformationMessage(ref ControlledStation.ControlledIECMessage, TransmitType_e.Class1);
            ControlledStation.Class1Entries = 0;
        }

        // A select lapses after UserEntries.ResponseTimeout ticks without an execute; 0 means no
        // select timeout is running.
        if (ControlledStation.SelectedObjectTimeout > 0 && --ControlledStation.SelectedObjectTimeout == 0)
        {
            ControlledStation.SelectedObject = -1;
        }

        // The periodic cycle runs when the countdown reaches 0 and is then reloaded from
        // PeriodicPeriod.
        if (--ControlledStation.PeriodicCountdown <= 0)
        {
            bool        GeneratePulse = false;
            //add manage of Counter Interrogation for automatic and local task at station start.
            if (ControlledStation.LocalFreezeCountdown > 0)
            {
                // LocalFreezeCountdown drops by the periodic period each cycle. Example:
                // PeriodicPeriod 10 and LocalFreezePeriod 60 freeze the counters on every sixth
                // cycle. It is only nonzero when PrepareControlledView found CounterMode ModeA or
                // ModeB.
                ControlledStation.LocalFreezeCountdown -= UserEntries.PeriodicPeriod;
                if (ControlledStation.LocalFreezeCountdown <= 0)
                {
                    ControlledStation.LocalFreezeCountdown = UserEntries.LocalFreezePeriod;
                    GeneratePulse = true;
                }
            }
            ControlledStation.PeriodicCountdown = UserEntries.PeriodicPeriod;

            for (int i = 0; i < NumberOfPoints; ++i)
            {
                // Periodic points are queued for Class 2 on every cycle and skip the counter and
                // background handling.
                if (ControlledPointList[i].Periodic)
                {
                    AddToClass2(i);
                    continue;
                }
                // Counters only act on the local freeze pulse, and report the freeze as an event
                // only in ModeA or ModeD.
                if (ControlledPointList[i].ASDUType == ASDUTypes_e.M_IT_NA_1)
                {
                    if (GeneratePulse == true)
                    {
                        FreezeIntegratedTotal(i);
                        if(UserEntries.CounterMode == CounterMode_e.ModeA || UserEntries.CounterMode == CounterMode_e.ModeD)
                        {
                            GenerateEvent(i, true);
                        }
                    }
                    continue;
                }
                // A point with BackgroundCountdown 0 or less is skipped, so its background
                // reporting only starts once CreateEvent or an interrogation has set the
                // countdown; otherwise the countdown drops by the periodic period and reloads when
                // it expires.
                if (ControlledPointList[i].BackgroundCountdown <= 0 || (ControlledPointList[i].BackgroundCountdown -= UserEntries.PeriodicPeriod) > 0)
                {
                    continue;
                }
                ControlledPointList[i].BackgroundCountdown = UserEntries.BackgroundPeriod;
                // BackgroundClass1 sends background data through the Class 1 message with cause
                // BackgroundScan instead of the Class 2 queue.
                if (ControlledStation.BackgroundClass1)
                {
                    QueueClass1Event(i, CauseOfTransmission_e.BackgroundScan);
                }
                else
                {
                    AddToClass2(i);
                }
            }

            if (ControlledStation.Class1Entries > 0)
            {
                IEC.SendInformationMessage(ref ControlledStation.ControlledIECMessage, TransmitType_e.Class1);
                ControlledStation.Class1Entries = 0;
            }
            // The Class 2 queue is only drained here, once per periodic cycle.
            SendClass2();
        }
    }

    public int NumberOfSinglePoints()
    {
        return ControlledStation.SinglePointListCount;
    }

    /// <summary>
    /// Queues an event for one point. With packed single points, any single point event queues
    /// every single point for Class 2, starting at SinglePointListIndex and counting
    /// SinglePointListCount consecutive entries, so the whole packed set is reported. Otherwise the
    /// point's value becomes the baseline, it is time-stamped and queued as a spontaneous Class 1
    /// event.
    /// </summary>
    private void CreateEvent(int PointIndex)
    {
        if (ControlledPointList[PointIndex].ASDUType == ASDUTypes_e.M_SP_NA_1 && ControlledStation.SinglePacked)
        {
            int TempPointIndex = 0;
            PointIndex = ControlledStation.SinglePointListIndex;
            while (TempPointIndex < ControlledStation.SinglePointListCount)
            {
                ControlledPointList[PointIndex].BackgroundCountdown = UserEntries.BackgroundPeriod;
                AddToClass2(PointIndex);
                ++TempPointIndex;
                ++PointIndex;

            }
        }
        else
        {
            // Resetting BackgroundCountdown puts off the next background report of this point by a
            // full period.
            ControlledPointList[PointIndex].BackgroundCountdown = UserEntries.BackgroundPeriod;
            ControlledPointList[PointIndex].LastTransmittedValue = ControlledPointList[PointIndex].Value;
            ControlledPointList[PointIndex].FloatLastTransmittedValue = ControlledPointList[PointIndex].FloatValue;
            ControlledPointList[PointIndex].EventTime = GetSyncedTime();
            QueueClass1Event(PointIndex, CauseOfTransmission_e.Spontaneous);
        }
    }

    /// <summary>
    /// Decides whether a point's value differs enough from LastTransmittedValue to report. M_SP,
    /// M_DP, M_ST, M_BO and M_IT report any change. M_ME_NA_1 and M_ME_NB_1 report when the move
    /// reaches the deadband or the value crosses an enabled limit; M_ME_NC_1 does the same with the
    /// float fields.
    /// </summary>
    private bool EventOnValueChange(ref ControlledPointList_t PointItem)
    {
        switch (PointItem.ASDUType)
        {
            case ASDUTypes_e.M_SP_NA_1:
            case ASDUTypes_e.M_DP_NA_1:
            case ASDUTypes_e.M_ST_NA_1:
            case ASDUTypes_e.M_BO_NA_1:
            case ASDUTypes_e.M_IT_NA_1:
                return PointItem.Value != PointItem.LastTransmittedValue;
            case ASDUTypes_e.M_ME_NA_1:
            case ASDUTypes_e.M_ME_NB_1:
                // Example with Deadband 10: a baseline of 100 and a Value of 109 give no event,
                // 110 gives one. A deadband of 0 turns this test off.
                if (PointItem.Deadband > 0 && Math.Abs(PointItem.Value - PointItem.LastTransmittedValue) >= PointItem.Deadband)
                {
                    return true;
                }
                // A limit test fires when the value and the baseline lie on different sides of the
                // limit; with HighLimit 500 and Deadband 10, a move from 495 to 502 reports even
                // though it is under the deadband.
                if (PointItem.HighLimitEnabled && PointItem.Value >= PointItem.HighLimit != PointItem.LastTransmittedValue >= PointItem.HighLimit)
                {
                    return true;
                }
                if (PointItem.LowLimitEnabled && PointItem.Value <= PointItem.LowLimit != PointItem.LastTransmittedValue <= PointItem.LowLimit)
                {
                    return true;
                }
                return false;
            case ASDUTypes_e.M_ME_NC_1:
                if (PointItem.FloatDeadband > 0 && Math.Abs(PointItem.FloatValue - PointItem.FloatLastTransmittedValue) >= PointItem.FloatDeadband)
                {
                    return true;
                }
                if (PointItem.HighLimitEnabled && PointItem.FloatValue >= PointItem.FloatHighLimit != PointItem.FloatLastTransmittedValue >= PointItem.FloatHighLimit)
                {
                    return true;
                }
                if (PointItem.LowLimitEnabled && PointItem.FloatValue <= PointItem.FloatLowLimit != PointItem.FloatLastTransmittedValue <= PointItem.FloatLowLimit)
                {
                    return true;
                }
                return false;
        }
        return false;
    }

    /// <summary>
    /// Reports a point if forced or if EventOnValueChange finds a change. Periodic points never
    /// produce events here, as they are reported on each periodic cycle instead, and types outside
    /// the listed monitor set are ignored.
    /// </summary>
    private void GenerateEvent(int index, bool Force)
    {
        if (ControlledPointList[index].Periodic)
        {
            return;
        }
        if (!Force && !EventOnValueChange(ref ControlledPointList[index]))
        {
            return;
        }

        switch (ControlledPointList[index].ASDUType)
        {
            case ASDUTypes_e.M_SP_NA_1:
            case ASDUTypes_e.M_DP_NA_1:
            case ASDUTypes_e.M_ST_NA_1:
            case ASDUTypes_e.M_BO_NA_1:
            case ASDUTypes_e.M_ME_NA_1:
            case ASDUTypes_e.M_ME_NB_1:
            case ASDUTypes_e.M_ME_NC_1:
            case ASDUTypes_e.M_IT_NA_1:
                break;
            default:
                return;         // oops
        }

        CreateEvent(index);
    }

    /// <summary>
    /// Answers a general interrogation. For each configured common address that matches, or every
    /// address for the broadcast 0xffff, with no interrogation already running, it sends an
    /// activation confirm, queues the matching non-periodic, non-counter monitor points, flushes
    /// them and sends an activation termination. With no such address, a negative confirm with
    /// UnknownCommonAddress goes back.
    /// </summary>
    private void GeneralInterrogation(ref IECMessage_t IECMessage)
    {
        int         i, j, CommonAddress;
        bool        FoundCommonAddress = false;

        if (IECMessage.S.CauseOfTransmission == CauseOfTransmission_e.Activation)
        {
            if (ControlledStation.CommonAddressCount > 0)
            {
                for (j = 0; j < ControlledStation.CommonAddressCount; ++j)
                {
                    if (IECMessage.S.CommonAdrs == 0xffff || ControlledStation.CommonAddress[j].Address == IECMessage.S.CommonAdrs)
                    {
                        // A QOI other than Inactive means this address is already in an
                        // interrogation, so it is skipped and does not count as found.
                        if (ControlledStation.CommonAddress[j].QOI == QOI_e.Inactive)
                        {
                            FoundCommonAddress = true;
                            CommonAddress = ControlledStation.CommonAddress[j].Address;
                            // The qualifier byte after the object address is stored and the same
                            // value is cast to the cause used for every point in the reply.
                            ControlledStation.CommonAddress[j].QOI = (QOI_e)IECMessage.Data[IECMessage.S.PostFirstObjectAddressOffset];
                            IEC.SendInterrogationResponse(ref ControlledStation.ControlledIECMessage, IECMessage.S.LinkAdrs, CommonAddress, 
                                    ASDUTypes_e.C_IC_NA_1, (byte)ControlledStation.CommonAddress[j].QOI, CauseOfTransmission_e.ActivationConfirm);
                            for (i = 0; i < NumberOfPoints; i++)
                            {
                                if (ControlledPointList[i].Periodic == false && ControlledPointList[i].ASDUType != ASDUTypes_e.M_IT_NA_1 &&
                                        (int)ControlledPointList[i].ASDUType < 40 && ControlledPointList[i].CommonAdrs == CommonAddress)
                                {
                                    QueueClass1Event(i, (CauseOfTransmission_e)ControlledStation.CommonAddress[j].QOI);
                                    // Each reported point waits a full background period before
                                    // its next background report.
                                    ControlledPointList[i].BackgroundCountdown = UserEntries.BackgroundPeriod;
                                }
                            }
                            if (ControlledStation.Class1Entries > 0)
                            {
                                IEC.SendInformationMessage(ref ControlledStation.ControlledIECMessage, TransmitType_e.Class1);
                                ControlledStation.Class1Entries = 0;

                            }
                            IEC.SendInterrogationResponse(ref ControlledStation.ControlledIECMessage, IECMessage.S.LinkAdrs, CommonAddress,
                                    ASDUTypes_e.C_IC_NA_1, (byte)ControlledStation.CommonAddress[j].QOI, CauseOfTransmission_e.ActivationTermination);
                            // Back to Inactive so a later interrogation of this address is
                            // accepted.
                            ControlledStation.CommonAddress[j].QOI = QOI_e.Inactive;
                        }
                    }
                }
                // Also reached for a broadcast when every address is already busy. With no
                // configured common address at all nothing is sent.
                if (!FoundCommonAddress)
                {
                    IEC.SendInterrogationResponse(ref ControlledStation.ControlledIECMessage, IECMessage.S.LinkAdrs, IECMessage.S.CommonAdrs, 
                            ASDUTypes_e.C_IC_NA_1, IECMessage.Data[IECMessage.S.PostFirstObjectAddressOffset],
                            (CauseOfTransmission_e)((int)CauseOfTransmission_e.UnknownCommonAddress | NegativeConfirm));
                    return;
                }
            }
        }
        else
        {
            // Causes other than Activation get a negative confirm with UnknownCause;
            // ProcessInformationRequest only calls this for Activation.
            IEC.SendInterrogationResponse(ref ControlledStation.ControlledIECMessage, IECMessage.S.LinkAdrs, IECMessage.S.CommonAdrs, 
                    ASDUTypes_e.C_IC_NA_1, IECMessage.Data[IECMessage.S.PostFirstObjectAddressOffset],
                    (CauseOfTransmission_e)((int)CauseOfTransmission_e.UnknownCause | NegativeConfirm));
        }
    }


    /// <summary>
    /// Answers a counter interrogation for each matching idle common address in the same way as
    /// GeneralInterrogation, acting on that address's M_IT_NA_1 points according to the freeze bits
    /// of the qualifier.
    /// </summary>
    private void CounterInterrogation(ref IECMessage_t IECMessage)
    {
        int         j, i, CommonAddress;
        bool        FoundCommonAddress = false;
        QCC_e       QCC;

        if (IECMessage.S.CauseOfTransmission == CauseOfTransmission_e.Activation)
        {
            if (ControlledStation.CommonAddressCount > 0)
            {
                for (j = 0; j < ControlledStation.CommonAddressCount; ++j)
                {
                    if (IECMessage.S.CommonAdrs == 0xffff || ControlledStation.CommonAddress[j].Address == IECMessage.S.CommonAdrs)
                    {
                        if (ControlledStation.CommonAddress[j].QCC == QCC_e.Inactive)
                        {
                            FoundCommonAddress = true;
                            CommonAddress = ControlledStation.CommonAddress[j].Address;
                            ControlledStation.CommonAddress[j].QCC = (QCC_e)IECMessage.Data[IECMessage.S.PostFirstObjectAddressOffset];
                            IEC.SendInterrogationResponse(ref ControlledStation.ControlledIECMessage, IECMessage.S.LinkAdrs, CommonAddress,
                                    ASDUTypes_e.C_CI_NA_1, IECMessage.Data[IECMessage.S.PostFirstObjectAddressOffset], CauseOfTransmission_e.ActivationConfirm);

                            QCC = ControlledStation.CommonAddress[j].QCC;	// quicker self-documention 
                            for (i = 0; i < NumberOfPoints; ++i)
                            {
                                if (ControlledPointList[i].ASDUType != ASDUTypes_e.M_IT_NA_1 || ControlledPointList[i].CommonAdrs != CommonAddress)
                                {
                                    continue;
                                }
                                // The freeze bits choose the action: none reads the counters with
                                // the cause from CounterCauseForQCC, both bits reset them to 0,
                                // Freeze freezes them, and FreezeAndReset freezes them and then
                                // sets them to 0. A freeze reports an event only in ModeA or
                                // ModeD.
                                switch (QCC & QCC_e.FreezeMask)
                                {
                                    case QCC_e.Inactive:
                                        QueueClass1Event(i, IEC.CounterCauseForQCC(QCC));
                                        break;
                                    case QCC_e.FreezeMask:
                                        ControlledPointList[i].Value = 0;
                                        break;
                                    case QCC_e.Freeze:
                                        FreezeIntegratedTotal(i);
                                        if (UserEntries.CounterMode == CounterMode_e.ModeA || UserEntries.CounterMode == CounterMode_e.ModeD)
                                        {
                                            GenerateEvent(i, true);
                                        }
                                        break;
                                    case QCC_e.FreezeAndReset:
                                        FreezeIntegratedTotal(i);
                                        if (UserEntries.CounterMode == CounterMode_e.ModeA || UserEntries.CounterMode == CounterMode_e.ModeD)
                                        {
                                            GenerateEvent(i, true);
                                        }
                                        ControlledPointList[i].Value = 0;
                                        break;
                                }
                            }
                            if (ControlledStation.Class1Entries > 0)
                            {
                                IEC.SendInformationMessage(ref ControlledStation.ControlledIECMessage, TransmitType_e.Class1);
                                ControlledStation.Class1Entries = 0;
                            }

                            IEC.SendInterrogationResponse(ref ControlledStation.ControlledIECMessage, IECMessage.S.LinkAdrs, CommonAddress, 
                                    ASDUTypes_e.C_CI_NA_1, IECMessage.Data[IECMessage.S.PostFirstObjectAddressOffset], CauseOfTransmission_e.ActivationTermination);
                            ControlledStation.CommonAddress[j].QCC = QCC_e.Inactive;
                        }
                    }
                }
                // Sends any Class 1 entries still open after all addresses were handled.
                if (FoundCommonAddress)
                {
                    if (ControlledStation.Class1Entries > 0)
                    {
                        IEC.SendInformationMessage(ref ControlledStation.ControlledIECMessage, TransmitType_e.Class1);
                        ControlledStation.Class1Entries = 0;
                    }
                    return;
                }
                // No matching idle address gives a negative confirm with UnknownCommonAddress.
                IEC.SendInterrogationResponse(ref ControlledStation.ControlledIECMessage, IECMessage.S.LinkAdrs, IECMessage.S.CommonAdrs,
                        ASDUTypes_e.C_CI_NA_1, IECMessage.Data[IECMessage.S.PostFirstObjectAddressOffset],
                        (CauseOfTransmission_e)((int)CauseOfTransmission_e.UnknownCommonAddress | NegativeConfirm));
                return;
            }
        }
        else
        {
            IEC.SendInterrogationResponse(ref ControlledStation.ControlledIECMessage, IECMessage.S.LinkAdrs, IECMessage.S.CommonAdrs,
                    ASDUTypes_e.C_CI_NA_1, IECMessage.Data[IECMessage.S.PostFirstObjectAddressOffset],
                    (CauseOfTransmission_e)((int)CauseOfTransmission_e.UnknownCause | NegativeConfirm));
        }
    }

    /// <summary>
    /// Linear search of the valid points; returns the first with both addresses matching, or -1.
    /// Sorting and duplicate removal leave at most one grid row per address pair.
    /// </summary>
    private int FindPointIndex(int CommonAdrs, int ObjectAdrs)
    {
        for (int i = 0; i < NumberOfPoints; ++i)
        {
            if (ControlledPointList[i].ObjectAddress == ObjectAdrs && ControlledPointList[i].CommonAdrs == CommonAdrs)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Resets link and queue state for a new session: no grants pending, an empty Class 2 queue,
    /// the periodic countdown reloaded, no background reports scheduled, and ExpectedFCB true.
    /// </summary>
    private void StartControlledStation()
    {
        // EOISent copies StartedBefore, so end-of-initialisation goes out only after the first
        // start following PrepareControlledView, not after restarts.
        ControlledStation.EOISent = ControlledStation.StartedBefore;
        ControlledStation.Started = true;
        ControlledStation.ExpectedFCB = true;
        for (int i = 0; i < (int)TransmitType_e.Types; ++i)
        {
            ControlledStation.OKToSendAnIEC101Message[i] = 0;
        }
        ControlledStation.Class2Header = ControlledStation.Class2Tail = -1;
        ControlledStation.PeriodicCountdown = UserEntries.PeriodicPeriod;
        ControlledStation.LastRequestType = TransmitType_e.FixedLength;
        for (int i = 0; i < NumberOfPoints; ++i)
        {
            ControlledPointList[i].BackgroundCountdown = 0;
            ControlledPointList[i].Class2Link = -1;
        }
        ControlledStation.StartedBefore = true;
    }

    /// <summary>
    /// Executes a command: shows it in the point view, clears any selection, updates the linked
    /// monitor point named by the command point's AltValue, confirms the command by echo and
    /// reports the monitor point. Without a usable link only the confirm is sent.
    /// </summary>
    private void ControlCompletion(ref IECMessage_t IECMessage, int PointIndex)
    {
        // Only the first information object of the command is used.
        int                 Value = IECMessage.ASDUInformation[0].Value,
                            Qualifier = IECMessage.ASDUInformation[0].Qualifier,
                            Temp;
        string              Text = "";
        ASDUTypes_e         ASDUType = IECMessage.S.ASDUType;

        switch (ASDUType)
        {
            case ASDUTypes_e.C_SE_NA_1:
            case ASDUTypes_e.C_SE_NB_1:
                 Text = Value.ToString();
                 break;
            case ASDUTypes_e.C_SE_NC_1:
                Text = IECMessage.ASDUInformation[0].FloatValue.ToString();
                break;
            default:
                Text = "0x" + Value.ToString("X");
                break;
        }

        // The point view shows set-point values in decimal and any other command value in hex,
        // stamped with the synced time.
        PointView.UpdatePointListView(IECMessage.S.LinkAdrs, IECMessage.S.CommonAdrs, IECMessage.S.FirstObjectAdrs, IECMessage.S.ASDUType, CauseOfTransmission_e.ActivationConfirm, Text,
                IEC.FlagsToText(ref IECMessage.ASDUInformation[0], IECMessage.S.ASDUType), GetSyncedTime().ToString("dd-MMM-yyyy HH:mm:ss.fff"));

        ControlledStation.SelectedObject = -1;

        // The link is an object address in the same common address as the command; an AltValue of
        // 0 or less, or an address with no point, means no linked monitor point.
        if ((Temp = ControlledPointList[PointIndex].AltValue) > 0)
        {
            if ((Temp = FindPointIndex(IECMessage.S.CommonAdrs, Temp)) >= 0)
            {
                switch (ASDUType)
                {
                    case ASDUTypes_e.C_RC_NA_1:
                        // A step command moves the linked value one step within 0 to 127, and the
                        // low two qualifier bits choose Higher or Lower. Example: 127 stays 127 on
                        // Higher, 0 stays 0 on Lower.
                        if ((Qualifier & 3) == (int)RCO_e.Higher)
                        {
                            if (ControlledPointList[Temp].Value != 127)
                            {
                                ++ControlledPointList[Temp].Value;
                            }
                        }
                        else if ((Qualifier & 3) == (int)RCO_e.Lower)
                        {
                            if (ControlledPointList[Temp].Value != 0)
                            {
                                --ControlledPointList[Temp].Value;
                            }
                        }
                        break;
                    case ASDUTypes_e.C_SC_NA_1:
                    case ASDUTypes_e.C_DC_NA_1:
                        // Single and double commands copy the low two qualifier bits as the new
                        // state.
                        ControlledPointList[Temp].Value = (IECMessage.ASDUInformation[0].Qualifier & 3);
                        break;
                    case ASDUTypes_e.C_SE_NA_1:
                    case ASDUTypes_e.C_SE_NB_1:
                    case ASDUTypes_e.C_BO_NA_1:
                        ControlledPointList[Temp].Value = IECMessage.ASDUInformation[0].Value;
                        break;
                    case ASDUTypes_e.C_SE_NC_1:
                        ControlledPointList[Temp].FloatValue = IECMessage.ASDUInformation[0].FloatValue;
                        break;
                    default:
                        ControlledPointList[Temp].Value = IECMessage.ASDUInformation[0].Value;
                        break;
                }
                // The confirm is issued before the monitor point event is built and sent.
                IEC.EchoRequestWithCause(ref IECMessage, CauseOfTransmission_e.ActivationConfirm);
                SendControlEvent(Temp);
                return;
            }
        }
        IEC.EchoRequestWithCause(ref IECMessage, CauseOfTransmission_e.ActivationConfirm);	// control without an feedback measure
    }

    /// <summary>
    /// Handles application requests from the master by ASDU type. Commands need Activation or
    /// Deactivation; an activation is checked for a known common address, object address and
    /// matching point type, then dispatched. Interrogations go to GeneralInterrogation and
    /// CounterInterrogation, reads queue the point for Class 1, and any other type is echoed with
    /// UnknownType.
    /// </summary>
    private void ProcessInformationRequest(ref IECMessage_t IECMessage)
    {
        int     PointIndex;

        switch (IECMessage.S.ASDUType)
        {
            case ASDUTypes_e.C_SC_NA_1:
            case ASDUTypes_e.C_DC_NA_1:
            case ASDUTypes_e.C_SE_NA_1:
            case ASDUTypes_e.C_SE_NB_1:
            case ASDUTypes_e.C_SE_NC_1:
            case ASDUTypes_e.C_RC_NA_1:
            case ASDUTypes_e.C_BO_NA_1:
            case ASDUTypes_e.C_CS_NA_1:
            case ASDUTypes_e.C_TS_NA_1:
            case ASDUTypes_e.C_RP_NA_1:
            case ASDUTypes_e.C_CD_NA_1:
            case ASDUTypes_e.C_TS_TA_1:
                switch (IECMessage.S.CauseOfTransmission)
                {
                    case CauseOfTransmission_e.Activation:
                        // An unknown common address is answered before any object check.
                        if (FindCommonAddressIndex(IECMessage.S.CommonAdrs) < 0)
                        {
                            IEC.EchoRequestWithCause(ref IECMessage, CauseOfTransmission_e.UnknownCommonAddress);
                            return;
                        }
                        // For types IEC.WantInformationObjectAddressofZero accepts, the object
                        // address must be 0 and no point is looked up.
                        if (IEC.WantInformationObjectAddressofZero(IECMessage.S.ASDUType))
                        {
                            if (IECMessage.S.FirstObjectAdrs != 0)
                            {
                                IEC.EchoRequestWithCause(ref IECMessage, CauseOfTransmission_e.UnknownObjectAddress);
                                return;
                            }
                            PointIndex = 0;
                        }
                        else
                        {
                            if ((PointIndex = FindPointIndex(IECMessage.S.CommonAdrs, IECMessage.S.FirstObjectAdrs)) == -1)
                            {
                                IEC.EchoRequestWithCause(ref IECMessage, CauseOfTransmission_e.UnknownObjectAddress);
                                return;
                            }
                            // The point at that address must be configured with the same command
                            // type; a wrong type is rejected as an unknown object address.
                            if (ControlledPointList[PointIndex].ASDUType != IECMessage.S.ASDUType)
                            {
                                IEC.EchoRequestWithCause(ref IECMessage, CauseOfTransmission_e.UnknownObjectAddress);
                                return;
                            }
                        }

                        switch (IECMessage.S.ASDUType)
                        {
                            case ASDUTypes_e.C_CD_NA_1:
                                // Delay acquisition: the milliseconds between arrival and now are
                                // written back as two bytes after the object address and kept for
                                // the next clock sync. Example: arrival 12:00:00.000 and now
                                // 12:00:00.035 give 35.
                                ControlledStation.DelayAcquisitionTime = (int)(DateTime.Now - IECMessage.S.ArrivalTime).TotalMilliseconds;
                                IECMessage.S.OffsetToChecksum = IECMessage.S.DataLength - 2;
                                IEC.ChangeIECMessageDataBytes(ref IECMessage, IECMessage.S.PostFirstObjectAddressOffset,
                                        ControlledStation.DelayAcquisitionTime, 2);
                                IEC.EchoRequestWithCause(ref IECMessage, CauseOfTransmission_e.ActivationConfirm);
                                break;
                            case ASDUTypes_e.C_CS_NA_1:
                                IEC.GetEventTime(ref IECMessage, 0, IECMessage.S.PostFirstObjectAddressOffset, 7);
                                DateTime    NewDateTime = IECMessage.ASDUInformation[0].EventTime.Time;
                                NewDateTime = NewDateTime.AddMilliseconds(ControlledStation.DelayAcquisitionTime);
                                // The master's time plus the measured delay becomes station time,
                                // stored as an offset to the local clock. Example: master time
                                // 12:00:00.000, delay 20 ms and local 11:59:59.000 give an offset
                                // of 1.020 s, so GetSyncedTime reads 12:00:00.020 at that moment.
                                // The adjusted time is written into the echoed confirm.
                                ControlledStation.SyncedTimeSpan = NewDateTime - DateTime.Now;
                                IECMessage.S.OffsetToChecksum = IECMessage.S.DataLength - 2;
                                IEC.ChangeIECMessageDataBytes(ref IECMessage, IECMessage.S.PostFirstObjectAddressOffset,
                                        IEC.TimeOctets(NewDateTime, 7), 7);
                                IEC.EchoRequestWithCause(ref IECMessage, CauseOfTransmission_e.ActivationConfirm);
                                break;
                            case ASDUTypes_e.C_BO_NA_1:
                                ControlCompletion(ref IECMessage, PointIndex);
                                break;
                            case ASDUTypes_e.C_TS_NA_1:
                            case ASDUTypes_e.C_TS_TA_1:
                                // Test command: only the value 0x55AA gets a positive confirm; any
                                // other gets the confirm with the negative bit.
                                IEC.EchoRequestWithCause(ref IECMessage, IECMessage.ASDUInformation[0].Value == 0x55AA ? 
                                        CauseOfTransmission_e.ActivationConfirm :
                                        (CauseOfTransmission_e)((int)CauseOfTransmission_e.ActivationConfirm | NegativeConfirm));
                                break;
                            case ASDUTypes_e.C_RP_NA_1:
                                IEC.EchoRequestWithCause(ref IECMessage, CauseOfTransmission_e.ActivationConfirm);
                                break;
                            default:
                                // Qualifier bit 0x80 marks a select: the object and common address
                                // are remembered for UserEntries.ResponseTimeout seconds and
                                // confirmed without executing anything.
                                if (Utilities.BitIsSet(IECMessage.ASDUInformation[0].Qualifier, 0x80))
                                {
                                    // select
                                    ControlledStation.SelectedObject = IECMessage.S.FirstObjectAdrs;
                                    ControlledStation.SelectedObjectCommonAddress = IECMessage.S.CommonAdrs;
                                    ControlledStation.SelectedObjectTimeout = UserEntries.ResponseTimeout;
                                    IEC.EchoRequestWithCause(ref IECMessage, CauseOfTransmission_e.ActivationConfirm);
                                    return;
                                }
                                // With RequireSelect, an execute must name the selected object and
                                // common address or it gets a negative confirm. ControlCompletion
                                // clears the selection after each execute, so every execute needs
                                // its own select.
                                if (ControlledStation.RequireSelect)
                                {
                                    if (ControlledStation.SelectedObject != IECMessage.S.FirstObjectAdrs || ControlledStation.SelectedObjectCommonAddress != IECMessage.S.CommonAdrs)
                                    {
                                        IEC.EchoRequestWithCause(ref IECMessage, (CauseOfTransmission_e)((int)CauseOfTransmission_e.ActivationConfirm | NegativeConfirm));
                                        break;
                                    }
                                }
                                ControlCompletion(ref IECMessage, PointIndex);
                                break;
                        }
                        break;
                    case CauseOfTransmission_e.Deactivation:
                        // Deactivation cancels any selection.
                        ControlledStation.SelectedObject = -1;
                        IEC.EchoRequestWithCause(ref IECMessage, CauseOfTransmission_e.DeactivationConfirm);
                        break;
                    default:
                        // no others that I know of were defined in original code
                        IEC.EchoRequestWithCause(ref IECMessage, CauseOfTransmission_e.UnknownCause);
                        break;
                }
                break;
            case ASDUTypes_e.C_IC_NA_1:
                if (IECMessage.S.CauseOfTransmission == CauseOfTransmission_e.Activation)
                {
                    IECMessage.S.InternallyGeneratedMessage = true;
                    GeneralInterrogation(ref IECMessage);
                }
                break;
            case ASDUTypes_e.C_CI_NA_1:
                if (IECMessage.S.CauseOfTransmission == CauseOfTransmission_e.Activation)
                {
                    IECMessage.S.InternallyGeneratedMessage = true;
                    CounterInterrogation(ref IECMessage);
                }
                else
                {
                    IEC.EchoRequestWithCause(ref IECMessage, CauseOfTransmission_e.UnknownCause);
                }
                break;
            case ASDUTypes_e.C_RD_NA_1:
                // A read needs cause Requested, a known address and a monitor-direction point; it
                // is queued for Class 1 and goes out with the next flush, such as the one in
                // ControlledOneSecondTimer.
                if (IECMessage.S.CauseOfTransmission != CauseOfTransmission_e.Requested)
                {
                    IEC.EchoRequestWithCause(ref IECMessage, CauseOfTransmission_e.UnknownCause);
                    return;
                }
                if (FindCommonAddressIndex(IECMessage.S.CommonAdrs) < 0)
                {
                    IEC.EchoRequestWithCause(ref IECMessage, CauseOfTransmission_e.UnknownCommonAddress);
                    return;
                }
                if ((PointIndex = FindPointIndex(IECMessage.S.CommonAdrs, IECMessage.S.FirstObjectAdrs)) < 0)
                {
                    IEC.EchoRequestWithCause(ref IECMessage, CauseOfTransmission_e.UnknownObjectAddress);
                    return;
                }
                if (!IEC.IsProcessInformationInMonitorDirection(ControlledPointList[PointIndex].ASDUType))
                {
                    IEC.EchoRequestWithCause(ref IECMessage, CauseOfTransmission_e.UnknownObjectAddress);
                    return;
                }
                QueueClass1Event(PointIndex, CauseOfTransmission_e.Requested);  
                break;
            default:
                IEC.EchoRequestWithCause(ref IECMessage, CauseOfTransmission_e.UnknownType);
                break;
        }
    }

    /// <summary>
    /// Sends a fixed-length frame with the given function code to the link address the request came
    /// from.
    /// </summary>
    private void FixedLengthResponse(ref IECMessage_t IECMessage, byte Function)
    {
        IEC.SendIEC101FixedLengthMessage(IECMessage.S.LinkAdrs, Function);
    }

    /// <summary>
    /// Keeps a copy of the last frame sent so a repeated frame count bit can be answered by sending
    /// it again.
    /// </summary>
    public void RecordLastMessageSent(ref IECMessage_t IECMessage)
    {
        IEC.CopyIECMessage(ref IECMessage, ref ControlledStation.LastSentMessage);
    }

    /// <summary>
    /// Entry point for every message from the controlling station. It starts the station on first
    /// contact, handles IEC 101 fixed-length link requests and frame count bits and IEC 104 start
    /// and stop, and passes information frames to ProcessInformationRequest. It then sends
    /// end-of-initialisation once per start for every common address and calls
    /// RespondToControllingStation, except on paths that return early.
    /// </summary>
    public void ProcessControllingMessage(ref IECMessage_t IECMessage)
    {
        // Messages not marked as from the controlling side are ignored.
        if (!IECMessage.S.Controlling)
        {
            return;
        }
        // only know controlled stations are started by receiving a specific message, but how do they know that they should my asdu will ever work?
        if (!ControlledStation.Started)
        {
            // Any controlling message starts a stopped station, which resets the link state and
            // the queues.
            StartControlledStation();
        }
        switch (IECMessage.S.IECMessageType)
        {
            case IECMessageType_e.IEC101_FixedLength:
                // Frames for another link address get no link reply.
                if (IECMessage.S.LinkAdrs == UserEntries.LinkAdrs)
                {
                    switch (IECMessage.S.IEC101DataLinkFunctionCode)
                    {
                        case IEC101DataLink_e.DL_PRM_Func_Reset_Link_States:
                            // Reset link and request link status are only accepted without FCV; a
                            // reset makes the next counted frame expect FCB true.
                            if (!IECMessage.S.IEC101DataLinkFCV)
                            {
                                ControlledStation.ExpectedFCB = true;
                                FixedLengthResponse(ref IECMessage, (byte)IEC101DataLink_e.DL_Secondary_Func_ACK);
                                ++ControlledStation.OKToSendAnIEC101Message[(int)TransmitType_e.FixedLength];
                            }
                            break;
                        case IEC101DataLink_e.DL_PRM_Func_Reset_User:
                            if (!IECMessage.S.IEC101DataLinkFCV)
                            {
                                FixedLengthResponse(ref IECMessage, (byte)IEC101DataLink_e.DL_Secondary_Func_ACK);
                                ++ControlledStation.OKToSendAnIEC101Message[(int)TransmitType_e.FixedLength];
                            }
                            break;
                        case IEC101DataLink_e.DL_PRM_Func_Test:
                            if (IECMessage.S.IEC101DataLinkFCV)
                            {
                                // Counted frames follow the alternating frame count bit: a frame
                                // with the expected bit is new, so the bit flips and it is
                                // answered; a frame with the old bit is a repeat, and the last
                                // frame sent is queued again instead.
                                if (IECMessage.S.IEC101DataLinkFCB == ControlledStation.ExpectedFCB)
                                {
                                    ControlledStation.ExpectedFCB = !ControlledStation.ExpectedFCB;
                                    FixedLengthResponse(ref IECMessage, (byte)IEC101DataLink_e.DL_Secondary_Func_ACK);
                                }
                                else
                                {
                                    IEC.QueueIECMessageToSend(ref ControlledStation.LastSentMessage, TransmitType_e.FixedLength);
                                }
                                ++ControlledStation.OKToSendAnIEC101Message[(int)TransmitType_e.FixedLength];
                            }
                            break;
                        case IEC101DataLink_e.DL_PRM_Func_Class1:
                            if (IECMessage.S.IEC101DataLinkFCV)
                            {
                                if (IECMessage.S.IEC101DataLinkFCB == ControlledStation.ExpectedFCB)
                                {
                                    ControlledStation.ExpectedFCB = !ControlledStation.ExpectedFCB;
                                    // A class 1 poll earns a Class 1 reply when there is data,
                                    // otherwise the fixed negative acknowledge answers it. Each
                                    // accepted poll adds one grant, which the sender spends
                                    // through SentAnIEC101Message.
                                    if (IEC.SomethingToSend(TransmitType_e.Class1))
                                    {
                                        ++ControlledStation.OKToSendAnIEC101Message[(int)TransmitType_e.Class1];
                                    }
                                    else
                                    {
                                        FixedLengthResponse(ref IECMessage, (byte)IEC101DataLink_e.DL_Secondary_Func_NACK);
                                        ++ControlledStation.OKToSendAnIEC101Message[(int)TransmitType_e.FixedLength];
                                    }
                                }
                                else
                                {
                                    IEC.QueueIECMessageToSend(ref ControlledStation.LastSentMessage, TransmitType_e.FixedLength);
                                    ++ControlledStation.OKToSendAnIEC101Message[(int)TransmitType_e.FixedLength];
                                }
                            }
                            break;
                        case IEC101DataLink_e.DL_PRM_Func_Class2:
                            if (IECMessage.S.IEC101DataLinkFCV)
                            {
                                if (IECMessage.S.IEC101DataLinkFCB == ControlledStation.ExpectedFCB)
                                {
                                    ControlledStation.ExpectedFCB = !ControlledStation.ExpectedFCB;
                                    // A class 2 poll is answered with Class 2 data when there is
                                    // any.
                                    if (IEC.SomethingToSend(TransmitType_e.Class2))
                                    {
                                        ++ControlledStation.OKToSendAnIEC101Message[(int)TransmitType_e.Class2];
                                    }
                                    else if (IEC.SomethingToSend(TransmitType_e.Class1))
                                    {
                                        // No class 2 data: the answer is the fixed one, whose ACD
                                        // asks for a class 1 poll
                                        FixedLengthResponse(ref IECMessage, (byte)IEC101DataLink_e.DL_Secondary_Func_NACK);
                                        ++ControlledStation.OKToSendAnIEC101Message[(int)TransmitType_e.FixedLength];
                                    }
                                    else
                                    {
                                        FixedLengthResponse(ref IECMessage, (byte)IEC101DataLink_e.DL_Secondary_Func_NACK);
                                        ++ControlledStation.OKToSendAnIEC101Message[(int)TransmitType_e.FixedLength];
                                    }
                                }
                                else
                                {
                                    IEC.QueueIECMessageToSend(ref ControlledStation.LastSentMessage, TransmitType_e.FixedLength);
                                    ++ControlledStation.OKToSendAnIEC101Message[(int)TransmitType_e.FixedLength];
                                }
                            }
                            break;
                        case IEC101DataLink_e.DL_PRM_Func_Request_Link_States:
                            if (!IECMessage.S.IEC101DataLinkFCV)
                            {
                                FixedLengthResponse(ref IECMessage, (byte)IEC101DataLink_e.DL_Secondary_Func_Link_Status);
                                ++ControlledStation.OKToSendAnIEC101Message[(int)TransmitType_e.FixedLength];
                            }
                            break;
                    }
                }
                break;
            case IECMessageType_e.IEC104_Control:
                // StartDT: confirm, restart the station and send end-of-initialisation for every
                // address if not yet sent; the early return skips the common reply at the end.
                if (Utilities.BitIsSet(IECMessage.S.ControlField, (int)IEC104Message_e.Control_StartDT_Ack))
                {
                    IEC.RespondToControllingStation(ref IECMessage);
                    StartControlledStation();
                    if (!ControlledStation.EOISent)
                    {
                        for (int i = 0; i < ControlledStation.CommonAddressCount; ++i)
                        {
                            IEC.SendEOI(UserEntries.LinkAdrs, ControlledStation.CommonAddress[i].Address);
                        }
                        ControlledStation.EOISent = true;
                    }
                    return;
                }
                if (Utilities.BitIsSet(IECMessage.S.ControlField, (int)IEC104Message_e.Control_StopDT_Ack))
                {
                    // StopDT stops the station, and ControlledOneSecondTimer then does nothing
                    // until a new start.
                    ControlledStation.Started = false;
                }
                break;
            case IECMessageType_e.IEC101_VariableLength:
                if (IECMessage.S.LinkAdrs == UserEntries.LinkAdrs)
                {
                    switch (IECMessage.S.IEC101DataLinkFunctionCode)
                    {
                        case IEC101DataLink_e.DL_PRM_Func_Confirmed_User_Data:
                            // User data without FCV is dropped, and a repeated FCB gets a negative
                            // acknowledge instead of being processed twice.
                            if (!IECMessage.S.IEC101DataLinkFCV)
                            {
                                return;
                            }
                            else if (IECMessage.S.IEC101DataLinkFCB != ControlledStation.ExpectedFCB)
                            {
                                // don't ack the retry - otherwise fill through to ProcessControlRequest
                                FixedLengthResponse(ref IECMessage, (byte)IEC101DataLink_e.DL_Secondary_Func_NACK);
                                return;
                            }
                            // A new frame flips the expected bit and is acknowledged, short or
                            // long per UseShortAck, before its request is processed.
                            ControlledStation.ExpectedFCB = !ControlledStation.ExpectedFCB;
                            IEC.SendIEC101Ack(ref IECMessage, ControlledStation.UseShortAck);
                            ++ControlledStation.OKToSendAnIEC101Message[(int)TransmitType_e.FixedLength];
                            break;
                        // Unconfirmed user data is processed without a link acknowledge.
                        case IEC101DataLink_e.DL_PRM_Func_Unconfirmed_User_Data:
                            break;
                        default:
                            return;

                    }
                    ProcessInformationRequest(ref IECMessage);
                }
                break;
            case IECMessageType_e.IEC104_Information:
                ProcessInformationRequest(ref IECMessage);
                break;
            case IECMessageType_e.IEC_Error:
                break;
        }
        // this extra Send EoI is just to cover the case of situation where the destination is not in the command yet, but will be soon
        if (!ControlledStation.EOISent)
        {
            // Covers sessions that never see a StartDT, such as a serial link; EOISent keeps this
            // to once per start.
            for (int i = 0; i < ControlledStation.CommonAddressCount; ++i)
            {
                IEC.SendEOI(UserEntries.LinkAdrs, ControlledStation.CommonAddress[i].Address);
            }
            ControlledStation.EOISent = true;
        }
        IEC.RespondToControllingStation(ref IECMessage);	// all received packets need to be responded to at the Application Layer
    }

    /// <summary>
    /// Checks that a request has the expected cause, a known common address and a configured
    /// object, returning the first failing reason as a cause to echo, or RequestedCause on success.
    /// ObjectIndex is only written once the common address check has passed.
    /// </summary>
    private CauseOfTransmission_e FindActivationObject(ref IECMessage_t IECMessage, ref int ObjectIndex, CauseOfTransmission_e RequestedCause)
    {
        if (IECMessage.S.CauseOfTransmission != RequestedCause)
        {
            return CauseOfTransmission_e.UnknownCause;
        }
        if (FindCommonAddressIndex(IECMessage.S.CommonAdrs) < 0)
        {
            return CauseOfTransmission_e.UnknownCommonAddress;
        }
        if ((ObjectIndex = FindPointIndex(IECMessage.S.CommonAdrs, IECMessage.S.FirstObjectAdrs)) < 0)
        {
            return CauseOfTransmission_e.UnknownObjectAddress;
        }
        return RequestedCause;
    }

    /// <summary>
    /// True while at least one reply of this TransmitType_e index has been allowed and not yet
    /// sent.
    /// </summary>
    public bool OKToSendAnIEC101Message(int Index)
    {
        return ControlledStation.OKToSendAnIEC101Message[Index] > 0;
    }

    /// <summary>
    /// Spends one grant after a reply of this type went out; pairs with OKToSendAnIEC101Message.
    /// </summary>
    public void SentAnIEC101Message(int Index)
    {
        --ControlledStation.OKToSendAnIEC101Message[Index];
    }
};
