using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

// This class controls what is sent to the controlled stations

public class ControllingUI
{

    // Text displayed in Controlling menu
    public ToolStripMenuItem ControllingEditToolStripMenuItem { get; } = new ToolStripMenuItem();
    private ToolStripMenuItem ControllingNewToolStripMenuItem = new ToolStripMenuItem();
    private ToolStripMenuItem ControllingAddToolStripMenuItem = new ToolStripMenuItem();
    private ToolStripMenuItem ControllingDeleteToolStripMenuItem = new ToolStripMenuItem();


    // Controlling DataGridView
    private DataGridView ControllingStationDataGridView = new DataGridView();

    // Number of requests a controlling station can send
    public enum ControllingStations_e
    {
        /// <summary>
        /// Must equal the number of entries in ControllingRequests, because both combo box fill
        /// loops index that array up to this count.
        /// </summary>
        NumberOfRequests = 13,
    }

    // A controlling station can send (request) any of these
    private struct ControllingRequests_t
    {
        /// <summary>
        /// Shown in both request pull-downs and written into the grid's Request cell, so the combo
        /// box column only accepts a value that is one of these names.
        /// </summary>
        public string Name;
        public bool OKFor101;
        public bool OKFor104;
    }

    // A controlling station can send (request) any of these
    private ControllingRequests_t[] ControllingRequests = {
                                 new ControllingRequests_t() {Name = "Test (Application)", OKFor101=true,OKFor104=true},
                                 new ControllingRequests_t() {Name = "General Interrogation", OKFor101=true,OKFor104=true},
                                 new ControllingRequests_t() {Name = "Counter Interrogation", OKFor101=true,OKFor104=true},
                                 new ControllingRequests_t() {Name = "Read", OKFor101=true,OKFor104=true},
                                 new ControllingRequests_t() {Name = "Single Command", OKFor101=true,OKFor104=true},
                                 new ControllingRequests_t() {Name = "Double Command", OKFor101=true,OKFor104=true},
                                 new ControllingRequests_t() {Name = "Regulating Step Command", OKFor101=true,OKFor104=true},
                                 new ControllingRequests_t() {Name = "Bitstring Command", OKFor101=true,OKFor104=true},
                                 new ControllingRequests_t() {Name = "Class Poll", OKFor101=true,OKFor104=false},
                                 new ControllingRequests_t() {Name = "Reset Link", OKFor101=true,OKFor104=false},
                                 new ControllingRequests_t() {Name = "Reset User", OKFor101=true,OKFor104=false},
                                 new ControllingRequests_t() {Name = "Request Link Status", OKFor101=true,OKFor104=false},
                                 new ControllingRequests_t() {Name = "Test Link", OKFor101=true,OKFor104=false}
    };


    /// <summary>
    /// The first ten values are grid column positions and must follow the order of
    /// ControllingDataGridColumns. The width values are pixels and only MinimumColumnWidth is read
    /// here.
    /// </summary>
    private enum ControllingStationDatagridComponents_e
    {
        EnabledColumnIndex = 0,
        OKFor101ColumnIndex = 1,
        OKFor104ColumnIndex = 2,
        RequestTypeColumnIndex = 3,
        StartTimeColumnIndex = 4,
        RepeatTimeColumnIndex = 5,
        CommonAddressColumnIndex = 6,
        ObjectAddressColumnIndex = 7,
        ValueColumnIndex = 8,
        QualifierColumnIndex = 9,
        /// <summary>
        /// Loop bound for every per-column pass, so it must match the length of
        /// ControllingDataGridColumns or those loops will index past the array.
        /// </summary>
        NumberOfColumns = 10,
        MinimumColumnWidth = 95,
        MaximumCheckBoxWidth = 95,
        MaximumTimeWidth = 100,
        MaximumAddressWidth = 150
    };

    // Types of column in the grid
    public enum ControllingDataGridColumnTypes_e
    {
        ColumnTypeTextBox = 0,
        ColumnTypePullDown = 1,
        ColumnTypeCheckBox = 2
    };

    // Define characteristics for each controlling station column
    public struct ControllingDataGridColumnsInfo_t
    {
        public string Name;
        public ControllingDataGridColumnTypes_e ColumnType;
        public int MinimumWidth;
        public int MaximumWidth;
        public bool ReadOnly;
        /// <summary>
        /// Marks columns that ValidateRowEntries forces to a whole number after each edit.
        /// </summary>
        public bool Integer;
    }


    // An array of these defines all controlling station columns
    // A list of each controlling station item
    ControllingDataGridColumnsInfo_t[] ControllingDataGridColumns;


    /// <summary>
    /// The column table is built before any grid or menu setup, since InitControllingDataGrid and
    /// AdjustControllingColumns both read it.
    /// </summary>
    public ControllingUI (Font ControllingFont)
    {

        // Populate Controlling station data grid with various parameters

        ControllingDataGridColumns = new ControllingDataGridColumnsInfo_t[]
        {
                                 new ControllingDataGridColumnsInfo_t() {Name="Enabled", ReadOnly=false, Integer=false, ColumnType=ControllingDataGridColumnTypes_e.ColumnTypeCheckBox, MinimumWidth=95, MaximumWidth=95 },
                                 new ControllingDataGridColumnsInfo_t() {Name="Used in 101",ColumnType=ControllingDataGridColumnTypes_e.ColumnTypeCheckBox, MinimumWidth=95, MaximumWidth=95, Integer=false, ReadOnly=true },
                                 new ControllingDataGridColumnsInfo_t() {Name="Used in 104",ColumnType=ControllingDataGridColumnTypes_e.ColumnTypeCheckBox, MinimumWidth=95, MaximumWidth=95, Integer=false, ReadOnly=true },
                                 new ControllingDataGridColumnsInfo_t() {Name="Request", Integer=false, ReadOnly=false, ColumnType=ControllingDataGridColumnTypes_e.ColumnTypePullDown, MinimumWidth=95 },
                                 new ControllingDataGridColumnsInfo_t() {Name="First Time", ReadOnly=false, Integer=true, ColumnType=ControllingDataGridColumnTypes_e.ColumnTypeTextBox, MinimumWidth=95, MaximumWidth=100 },
                                 new ControllingDataGridColumnsInfo_t() {Name="Repeat Time", ReadOnly=false, Integer=true, ColumnType=ControllingDataGridColumnTypes_e.ColumnTypeTextBox, MinimumWidth=95, MaximumWidth=100 },
                                 new ControllingDataGridColumnsInfo_t() {Name="Common Address", ReadOnly=false, Integer=true, ColumnType=ControllingDataGridColumnTypes_e.ColumnTypeTextBox, MinimumWidth=95, MaximumWidth=150 },
                                 new ControllingDataGridColumnsInfo_t() {Name="Object Address", ReadOnly=false, Integer=true, ColumnType=ControllingDataGridColumnTypes_e.ColumnTypeTextBox, MinimumWidth=95, MaximumWidth=150 },
                                 new ControllingDataGridColumnsInfo_t() {Name="Value", ReadOnly=false, Integer=true, ColumnType=ControllingDataGridColumnTypes_e.ColumnTypeTextBox, MinimumWidth=95 },
                                 new ControllingDataGridColumnsInfo_t() {Name="Qualifier", ReadOnly=false, Integer=false, ColumnType=ControllingDataGridColumnTypes_e.ColumnTypeTextBox, MinimumWidth=95}
        };


        //
        // This window will hold a number of controlling station requests
        //

        ControllingStationDataGridView.Font = ControllingFont;

        // Edit menu that holds all the new, add and delete commands
        ControllingEditToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { ControllingAddToolStripMenuItem, ControllingDeleteToolStripMenuItem, ControllingNewToolStripMenuItem});
        // The item Name matters beyond the designer: the context menu copies each Name and
        // ControllingEditClick_handler looks the item up again by that Name.
        this.ControllingEditToolStripMenuItem.Name = "ControllingEditToolStripMenuItem";
        this.ControllingEditToolStripMenuItem.Size = new System.Drawing.Size(39, 20);
        this.ControllingEditToolStripMenuItem.Text = "Edit";

        // This Name is the key ControllingEditClick_handler uses to find Add, so it must stay
        // unique inside the Edit drop-down.
        this.ControllingAddToolStripMenuItem.Name = "ControllingAddToolStripMenuItem";
        this.ControllingAddToolStripMenuItem.Size = new System.Drawing.Size(107, 22);
        this.ControllingAddToolStripMenuItem.Text = "Add";
        this.ControllingAddToolStripMenuItem.ToolTipText = "Add messages";

        // Same as Add: the right-click copy looks up Delete by this Name.
        this.ControllingDeleteToolStripMenuItem.Name = "ControllingDeleteToolStripMenuItem";
        this.ControllingDeleteToolStripMenuItem.Size = new System.Drawing.Size(107, 22);
        this.ControllingDeleteToolStripMenuItem.Text = "Delete";
        this.ControllingDeleteToolStripMenuItem.ToolTipText = "Delete messages";

        // Same as Add: the right-click copy looks up New by this Name.
        this.ControllingNewToolStripMenuItem.Name = "ControllingNewToolStripMenuItem";
        this.ControllingNewToolStripMenuItem.Size = new System.Drawing.Size(107, 22);
        this.ControllingNewToolStripMenuItem.Text = "New";
        this.ControllingNewToolStripMenuItem.ToolTipText = "Erase all messages";


        // Events
        ControllingAddToolStripMenuItem.Click += new System.EventHandler(this.ControllingAdd_Click);
        ControllingNewToolStripMenuItem.Click += new EventHandler(this.ControllingNew_Click);
        ControllingDeleteToolStripMenuItem.Click += new System.EventHandler(this.ControllingDelete_Click);
    }


    //
    // Add the DataGridView Form
    //

    public void AddDataGridViewToForm(ref Form frm)
    {
        frm.Controls.Add(ControllingStationDataGridView);
    }

    //
    // Check if focused
    //

    public bool IsControllingStationDataGridViewFocused()
    {
        return ControllingStationDataGridView.Focused;
    }

    //
    // Reset the window
    //

    public void ControllingNew_Click(object sender, EventArgs e)
    {
        // Only an OK answer clears the grid; any other result leaves every row in place.
        if (Utilities.LocalMessageBox("This will erase all entries", "Erase", "OK", "Cancel") == DialogResult.OK)
        {
            // Erase all controlling station entries
            ControllingStationDataGridView.Rows.Clear();
        }
    }

    //
    // Allow delete of selected rows
    //

    public void ControllingDelete_Click(object sender, EventArgs e)
    {
        // Nothing selected to delete?
        if (ControllingStationDataGridView.GetCellCount(DataGridViewElementStates.Selected) <= 0)
        {
            Utilities.LocalMessageBox("Nothing selected to delete");
            return;
        }

        // Add row selects
        foreach (DataGridViewCell Cell in ControllingStationDataGridView.SelectedCells)
        {
            // Selecting a whole row for every selected cell means a row with any one selected cell
            // is deleted in full.
            ControllingStationDataGridView.Rows[Cell.RowIndex].Selected = true;
        }

        // Confirm delete
        if (Utilities.LocalMessageBox("Confirm Delete", " ", "OK", "Cancel") == DialogResult.OK)
        {
            // Now delete all the selected rows
            foreach (DataGridViewRow row in ControllingStationDataGridView.SelectedRows)
            {
                // Rows are removed by their current index at the moment of removal, so an index
                // shifted by an earlier removal is never reused.
                ControllingStationDataGridView.Rows.RemoveAt(row.Index);
            }
        }
    }

    /// <summary>
    /// Clears the rows without asking, unlike ControllingNew_Click. The columns stay.
    /// </summary>
    public void Reset ()
    {
        ControllingStationDataGridView.Rows.Clear();
    }

    //
    // Initialise the DataGridView table to store the formatted controlling station messages to transmit
    //

    public void InitControllingDataGrid()
    {

        // The number of columns is set when the grid is created, NOT when the rows are added
        ControllingStationDataGridView.ScrollBars = System.Windows.Forms.ScrollBars.Both;

        // Each pass adds exactly one column, so column i of the grid matches entry i of
        // ControllingDataGridColumns and the index enum.
        for (int i = 0; i < (int)ControllingStationDatagridComponents_e.NumberOfColumns; i++)
        {
            int j;
            DataGridViewComboBoxColumn ColumnCombo;

            switch (ControllingDataGridColumns[i].ColumnType)
            {
                case ControllingDataGridColumnTypes_e.ColumnTypeCheckBox:
                    {
                        ControllingStationDataGridView.Columns.Add(new DataGridViewCheckBoxColumn());
                        break;
                    }
                case ControllingDataGridColumnTypes_e.ColumnTypePullDown:
                    {

                        // Create combo box and add the features
                        ColumnCombo = new DataGridViewComboBoxColumn();
                        // The pull-down holds request names in array order. Rows store the name,
                        // not the index.
                        for (j = 0; j < (int)ControllingStations_e.NumberOfRequests; j++)
                        {
                            ColumnCombo.Items.Add(ControllingRequests[j].Name);
                        }
                        ControllingStationDataGridView.Columns.Add(ColumnCombo);
                        break;
                    }
                default:
                    ControllingStationDataGridView.Columns.Add(new DataGridViewTextBoxColumn());
                    break;
            }

            // Fill the header
            ControllingStationDataGridView.Columns[i].Name = ControllingStationDataGridView.Columns[i].HeaderText = ControllingDataGridColumns[i].Name;
            // The two "Used in" columns are read-only, so they change only when
            // ControllingAdd_Click writes them from the request table.
            ControllingStationDataGridView.Columns[i].ReadOnly = ControllingDataGridColumns[i].ReadOnly;
        }

        // Rows come only through the Add and Delete menu items, so every row is filled with all
        // its values.
        ControllingStationDataGridView.AllowUserToAddRows = false;
        ControllingStationDataGridView.RowHeadersVisible = false;
        ControllingStationDataGridView.AllowUserToDeleteRows = false;

        ControllingStationDataGridView.CellMouseUp += new System.Windows.Forms.DataGridViewCellMouseEventHandler(this.ControllingMouseUp);
        ControllingStationDataGridView.CellEndEdit += new System.Windows.Forms.DataGridViewCellEventHandler(this.Controlling_CellEndEdit);
        ControllingStationDataGridView.CurrentCellDirtyStateChanged += new System.EventHandler(this.ControllingDirtyEvent);

        // Runs only after the columns exist, so any rows it adds would find them.
        InitControllingStations();
    }


    // Change size depending on the size of the window

    public void AdjustControllingColumns(int NewWidth, int NewHeight, int NewX)
    {
        int NotMaximumWidth;
        int k;
        int NotMaximumCount = 0;

        // Overall width of the datagrid
        NotMaximumWidth = ControllingStationDataGridView.Width = NewWidth;

        // Position of the whole grid
        ControllingStationDataGridView.Location = new Point(NewX, 0);

        // A column with a MaximumWidth gets exactly that width. Every other column starts at its
        // MinimumWidth and is counted so it can share the space left over.
        for (k = 0; k < (int)ControllingStationDatagridComponents_e.NumberOfColumns; k++)
        {
            // There is a maximum width defined for this column
            if (ControllingDataGridColumns[k].MaximumWidth != 0)
            {
                // NotMaximumWidth can go negative when the window is narrower than the fixed
                // columns. The clamp below then keeps growing columns from shrinking.
                NotMaximumWidth -= ControllingDataGridColumns[k].MaximumWidth;
                ControllingStationDataGridView.Columns[k].Width = ControllingDataGridColumns[k].MaximumWidth;
            }
            else
            {
                ControllingStationDataGridView.Columns[k].Width = ControllingDataGridColumns[k].MinimumWidth;
                NotMaximumWidth -= ControllingDataGridColumns[k].MinimumWidth;
                NotMaximumCount++;
            }
        }

        // Divide up the remaining real estate for each of the columns without a max. width
        int ActualMaximum = NotMaximumWidth / NotMaximumCount;
        // Floor on the extra width, so each growing column ends up at least MinimumWidth + 95
        // wide.
        if (ActualMaximum < (int)ControllingStationDatagridComponents_e.MinimumColumnWidth)
        {
            ActualMaximum = (int)ControllingStationDatagridComponents_e.MinimumColumnWidth;
        }

        // Set up the new view for the datagrid
        for (k = 0; k < (int)ControllingStationDatagridComponents_e.NumberOfColumns; k++)
        {
            // Uses <= 0 to pick the same columns the first loop treated as having no maximum
            // (MaximumWidth of 0).
            if (ControllingDataGridColumns[k].MaximumWidth <= 0)
            {
                ControllingStationDataGridView.Columns[k].Width += ActualMaximum;
            }
        }

        // Height of the grid
        ControllingStationDataGridView.Height = NewHeight;
    }

    // Create a form to capture the controlling station request information
    public DialogResult GetControllingRowInformation
        (
        ref int RequestIndex,
          ref string FirstTime,
          ref string RepeatTime,
          ref string CommonAddress,
        ref string ObjectAddress,
          ref string Value
        )
    {
        // RequestIndex picks the starting entry of the pull-down and must lie in
        // 0..NumberOfRequests-1.
        int i;

        //
        // Roll the actual form
        //

        var frm = new Form();
        // Copies the grid font so the dialog matches the table.
        frm.Font = ControllingStationDataGridView.Font;      // Copy over from parent!
        var LabelRequestType = new Label();
        var LabelStartTime = new Label();
        var LabelRepeatTime = new Label();
        var LabelCommonAddress = new Label();
        var LabelObjectAddress = new Label();
        var LabelValue = new Label();

        var TextBoxStartTime = new TextBox();
        var TextBoxRepeatTime = new TextBox();
        var TextBoxCommonAddress = new TextBox();
        var TextBoxObjectAddress = new TextBox();
        var TextBoxValue = new TextBox();

        var btnOK = new Button();
        var btnCancel = new Button();


        var RequestTypeCombobox = new ComboBox();


        // Create a pull down list based on existing requests allowed
        for (i = 0; i < (int)ControllingStations_e.NumberOfRequests; i++)
        {
            RequestTypeCombobox.Items.Add(ControllingRequests[i].Name);
        }

        // Each row in the DataGridView
        frm.Text = "Controlling Station Request";
        LabelRequestType.Text = "Request";
        LabelStartTime.Text = "First Time";
        LabelRepeatTime.Text = "Repeat Time";
        LabelCommonAddress.Text = "Common Address";
        LabelObjectAddress.Text = "Object Address";
        LabelValue.Text = "Value";

        // SelectedItem is given the name string, which matches because the items were added from
        // the same array.
        RequestTypeCombobox.SelectedItem = ControllingRequests[RequestIndex].Name;
        TextBoxStartTime.Text = FirstTime;
        TextBoxRepeatTime.Text = RepeatTime;
        TextBoxCommonAddress.Text = CommonAddress;
        TextBoxObjectAddress.Text = ObjectAddress;
        TextBoxValue.Text = Value;

        btnOK.Text = "OK";
        btnCancel.Text = "Cancel";

        // These DialogResult values let ShowDialog close and return OK or Cancel without click
        // handlers.
        btnOK.DialogResult = DialogResult.OK;
        btnCancel.DialogResult = DialogResult.Cancel;


        //
        // Set the rows to be a nice size
        //

        LabelRequestType.SetBounds(15, 50, 75, 20);
        LabelStartTime.SetBounds(15, 80, 75, 20);
        LabelRepeatTime.SetBounds(15, 110, 75, 20);
        LabelCommonAddress.SetBounds(15, 140, 75, 20);
        LabelObjectAddress.SetBounds(15, 170, 75, 20);
        LabelValue.SetBounds(15, 200, 75, 20);

        RequestTypeCombobox.SetBounds(150, 50, 200, 20);
        TextBoxStartTime.SetBounds(150, 80, 200, 20);
        TextBoxRepeatTime.SetBounds(150, 110, 200, 20);
        TextBoxCommonAddress.SetBounds(150, 140, 200, 20);
        TextBoxObjectAddress.SetBounds(150, 170, 200, 20);
        TextBoxValue.SetBounds(150, 200, 200, 20);
        btnOK.SetBounds(25, 250, 75, 23);
        btnCancel.SetBounds(125, 250, 75, 23);


        //
        // Anchor buttons
        //

        btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;


        //
        // Finish off with some form formalities
        //
        frm.ClientSize = new Size(400, 300);
        // Fixed screen position. StartPosition is left at its default.
        frm.Location = new Point(400, 400);

        //
        // Place all controls on the form
        //

        frm.Controls.AddRange(new Control[] {
                                            LabelRequestType, LabelStartTime, LabelRepeatTime, LabelCommonAddress, LabelObjectAddress, LabelValue,
                                            RequestTypeCombobox, TextBoxStartTime,
                                            TextBoxRepeatTime, TextBoxCommonAddress, TextBoxObjectAddress, TextBoxValue,
                                            btnOK, btnCancel });

        //
        // Show the form, then hand back what was entered and release it
        //
        DialogResult Result = frm.ShowDialog();
        RequestIndex = Math.Max(RequestTypeCombobox.SelectedIndex, 0);
        FirstTime = TextBoxStartTime.Text;
        RepeatTime = TextBoxRepeatTime.Text;
        CommonAddress = TextBoxCommonAddress.Text;
        ObjectAddress = TextBoxObjectAddress.Text;
        Value = TextBoxValue.Text;
        frm.Dispose();
        return Result;
    }


    //
    // Add an entry
    //

    public void ControllingAdd_Click(object sender, EventArgs e)
    {

        // Dummy values
        int RequestType = 0;
        // Starting values shown in the dialog. RequestType 0 is the first entry of
        // ControllingRequests.
        string FirstTime = "0";
        string RepeatTime = "0";
        string CommonAddress = "1";
        string ObjectAddress = "1";
        string Value = "0";

        // Get data from dialog box to create controlling message
        if (GetControllingRowInformation(
            ref RequestType,
            ref FirstTime,
            ref RepeatTime,
            ref CommonAddress,
            ref ObjectAddress,
            ref Value) == DialogResult.OK)
        {

            // Rows.Add returns the index of the new row, and every cell below is addressed by that
            // index.
            int NewRow = ControllingStationDataGridView.Rows.Add();

            ControllingStationDataGridView[(int)ControllingStationDatagridComponents_e.EnabledColumnIndex, NewRow].Value = true;
            // The request is stored by its name so the combo box column accepts it.
            ControllingStationDataGridView[(int)ControllingStationDatagridComponents_e.RequestTypeColumnIndex, NewRow].Value = ControllingRequests[RequestType].Name;
            ControllingStationDataGridView[(int)ControllingStationDatagridComponents_e.StartTimeColumnIndex, NewRow].Value = FirstTime;
            ControllingStationDataGridView[(int)ControllingStationDatagridComponents_e.RepeatTimeColumnIndex, NewRow].Value = RepeatTime;
            ControllingStationDataGridView[(int)ControllingStationDatagridComponents_e.CommonAddressColumnIndex, NewRow].Value = CommonAddress;
            ControllingStationDataGridView[(int)ControllingStationDatagridComponents_e.ObjectAddressColumnIndex, NewRow].Value = ObjectAddress;
            ControllingStationDataGridView[(int)ControllingStationDatagridComponents_e.ValueColumnIndex, NewRow].Value = Value;
            // Set to an empty string, not null, because ValidateRowEntries calls ToString on cell
            // values.
            ControllingStationDataGridView[(int)ControllingStationDatagridComponents_e.QualifierColumnIndex, NewRow].Value = "";
            // Written as the text "True" or "False" into a check box column, from the request
            // table.
            ControllingStationDataGridView[(int)ControllingStationDatagridComponents_e.OKFor101ColumnIndex, NewRow].Value = ControllingRequests[RequestType].OKFor101.ToString();
            ControllingStationDataGridView[(int)ControllingStationDatagridComponents_e.OKFor104ColumnIndex, NewRow].Value = ControllingRequests[RequestType].OKFor104.ToString();
        }
    }


    //
    // Initialise controlling stations
    //

    // Frame of each request, in ControllingRequests order: the ASDU of the first eight (Test is C_TS_TA_1 on 104),
    // the 101 data link function of the rest (a Class Poll with Value 1 polls class 1)
    private ASDUTypes_e[] RequestASDU = { ASDUTypes_e.C_TS_NA_1, ASDUTypes_e.C_IC_NA_1, ASDUTypes_e.C_CI_NA_1, ASDUTypes_e.C_RD_NA_1,
                                          ASDUTypes_e.C_SC_NA_1, ASDUTypes_e.C_DC_NA_1, ASDUTypes_e.C_RC_NA_1, ASDUTypes_e.C_BO_NA_1 };
    private IEC101DataLink_e[] RequestFunction = { IEC101DataLink_e.DL_PRM_Func_Class2, IEC101DataLink_e.DL_PRM_Func_Reset_Link_States, IEC101DataLink_e.DL_PRM_Func_Reset_User,
                                                   IEC101DataLink_e.DL_PRM_Func_Request_Link_States, IEC101DataLink_e.DL_PRM_Func_Test };

    // 104: Down until STARTDT con. 101: Down until the link status comes back, then the link is reset
    private enum LinkState_e { Down, GotLinkStatus, Up }

    private LinkState_e LinkState;
    private int SecondsUp;                                          // Seconds since the link came up; rows are due from it
    private Queue<DataGridViewRow> DueRows = new Queue<DataGridViewRow>();
    private IECMessage_t Frame;                                     // Frame being built; on 101 kept until answered, to be repeated
    private bool Waiting, NextFCB, PollClass1;                      // 101: a frame is outstanding, FCB of the next FCV frame, ACD seen
    private int AnswerTimer, Timeouts, ClassPollCountdown;
    private int AcknowledgedNR;                                     // 104: N(R) of the last S-frame sent

    // Start the link; does nothing unless this station is starting as the controlling station
    public void InitControllingStations()
    {
        if (IEC.OperationalMode != OperationalMode_e.Controlling)
            return;

        IEC.InitIECMessage(ref Frame);
        LinkState = LinkState_e.Down;
        Waiting = PollClass1 = false;
        Timeouts = 0;

        if (UserEntries.IEC60870_5_104)
        {
            IEC.IEC104_ns = IEC.IEC104_nr = IEC.IEC104_LastConfirmed_ns = AcknowledgedNR = 0;
            IEC.BuildIEC104ControlMessage(ref Frame, IEC104Message_e.Control_StartDT_Ack, true);
            IEC.QueueIECMessageToSend(ref Frame, TransmitType_e.Class1);
        }
        else
            SendNext101();
    }

    // Queue the rows that are due, count down the 104 t2 and the 101 answer and poll timers, and send what can go.
    // Returns true when a 101 frame went unanswered this second
    public bool ControllingOneSecondTimer()
    {
        bool TimedOut = false;

        if (LinkState == LinkState_e.Up)
        {
            foreach (DataGridViewRow Row in ControllingStationDataGridView.Rows)
            {
                if (RowIsDue(Row))
                    DueRows.Enqueue(Row);
            }
            SecondsUp++;
            ClassPollCountdown--;
        }

        if (UserEntries.IEC60870_5_104)
        {
            if (IEC.IEC104_t2 > 0 && --IEC.IEC104_t2 == 0)
                Acknowledge(-1);
            while (LinkState == LinkState_e.Up && DueRows.Count > 0 && SendRow(DueRows.Peek()))
                DueRows.Dequeue();
            return false;
        }

        // No answer in time: repeat the frame as it was (same FCB), or start the link again after too many
        if (Waiting && --AnswerTimer < 0)
        {
            TimedOut = true;
            Waiting = false;
            if (++Timeouts >= UserEntries.ControlledStationFailureLimit)
            {
                Timeouts = 0;
                LinkState = LinkState_e.Down;
            }
            else
            {
                IEC.QueueIECMessageToSend(ref Frame, TransmitType_e.Class1);
                Wait();
            }
        }
        SendNext101();
        return TimedOut;
    }

    // A frame from the controlled station (its points are listed by ShowIECMessage): on 104 STARTDT con starts the
    // requests, I-frames are acknowledged, N(R) confirms what was sent and TESTFR act is answered; on 101 it answers
    // the outstanding frame
    public void ProcessControlledMessage(ref IECMessage_t IECMessage)
    {
        if (UserEntries.IEC60870_5_104)
        {
            if (IECMessage.S.IECMessageType == IECMessageType_e.IEC104_Control && Utilities.BitIsSet(IECMessage.S.ControlField, (int)IEC104Message_e.Control_StartDT_Con))
            {
                IEC.IEC104_DT_Started = true;
                LinkIsUp();
            }
            else if (IECMessage.S.IECMessageType == IECMessageType_e.IEC104_Information)
                Acknowledge(IECMessage.S.ns);

            // RespondToControllingStation does the N(R), t1 and TESTFR bookkeeping of the controlled station; it only takes
            // frames marked as coming from the controlling station, and the bookkeeping is the same in this direction
            IECMessage_t Confirm = IECMessage;
            Confirm.S.Controlling = true;
            IEC.RespondToControllingStation(ref Confirm);

            while (LinkState == LinkState_e.Up && DueRows.Count > 0 && SendRow(DueRows.Peek()))
                DueRows.Dequeue();
        }
        else if (Waiting && IECMessage.S.IECMessageType != IECMessageType_e.IEC_Error)
        {
            Waiting = false;
            Timeouts = 0;
            PollClass1 = IECMessage.S.IEC101DataLinkACD;

            if (LinkState == LinkState_e.Down && IECMessage.S.IEC101DataLinkFunctionCode == IEC101DataLink_e.DL_Secondary_Func_Link_Status)
                LinkState = LinkState_e.GotLinkStatus;
            else if (LinkState == LinkState_e.GotLinkStatus && IECMessage.S.IEC101DataLinkFunctionCode == IEC101DataLink_e.DL_Secondary_Func_ACK)
            {
                LinkIsUp();
                ClassPollCountdown = UserEntries.Class12PollPeriod;
            }
            SendNext101();
        }
    }

    private void LinkIsUp()
    {
        LinkState = LinkState_e.Up;
        SecondsUp = 0;
        DueRows.Clear();
    }

    // A row is due when it is enabled and used on this medium, First Time seconds after the link came up, then every
    // Repeat Time seconds (0: once)
    private bool RowIsDue(DataGridViewRow Row)
    {
        int Elapsed = SecondsUp - CellValue(Row, ControllingStationDatagridComponents_e.StartTimeColumnIndex, 0);
        int Repeat = CellValue(Row, ControllingStationDatagridComponents_e.RepeatTimeColumnIndex, 0);

        return Row.Cells[(int)ControllingStationDatagridComponents_e.EnabledColumnIndex].Value.ToString() == "True"
            && Row.Cells[(int)(UserEntries.IEC60870_5_104 ? ControllingStationDatagridComponents_e.OKFor104ColumnIndex : ControllingStationDatagridComponents_e.OKFor101ColumnIndex)].Value.ToString() == "True"
            && (Elapsed == 0 || (Repeat > 0 && Elapsed > 0 && Elapsed % Repeat == 0));
    }

    private int CellValue(DataGridViewRow Row, ControllingStationDatagridComponents_e Column, int DefaultValue)
    {
        return Utilities.IntConvertWithDefault(Row.Cells[(int)Column].Value.ToString(), DefaultValue);
    }

    // Build and queue the request of a row; false when the 104 k window has no room for it
    private bool SendRow(DataGridViewRow Row)
    {
        int Request = Array.FindIndex(ControllingRequests, r => r.Name == Row.Cells[(int)ControllingStationDatagridComponents_e.RequestTypeColumnIndex].Value.ToString());
        int Value = CellValue(Row, ControllingStationDatagridComponents_e.ValueColumnIndex, 0);

        if (Request >= RequestASDU.Length)
        {
            IEC101DataLink_e Function = RequestFunction[Request - RequestASDU.Length];
            if (Function == IEC101DataLink_e.DL_PRM_Func_Class2 && Value == 1)
                Function = IEC101DataLink_e.DL_PRM_Func_Class1;
            Send101Fixed(Function);
            return true;
        }

        ASDUTypes_e Type = (Request == 0 && UserEntries.IEC60870_5_104) ? ASDUTypes_e.C_TS_TA_1 : RequestASDU[Request];
        int Qualifier = CellValue(Row, ControllingStationDatagridComponents_e.QualifierColumnIndex,
                                  Type == ASDUTypes_e.C_IC_NA_1 ? (int)QOI_e.GeneralInterrogation : Type == ASDUTypes_e.C_CI_NA_1 ? (int)QCC_e.GeneralInterrogation : 0);

        // A read is a request; the others are activations
        if (!IEC.StartInformationResponse(ref Frame, UserEntries.LinkAdrs, Type, false, Type == ASDUTypes_e.C_RD_NA_1 ? CauseOfTransmission_e.Requested : CauseOfTransmission_e.Activation,
                                          CellValue(Row, ControllingStationDatagridComponents_e.CommonAddressColumnIndex, 0)))
            return false;

        Frame.Data[1] = 1;                      // One information object
        Frame.S.RunningChecksum++;
        // The test and the interrogations are for the whole station: object address 0
        IEC.AddToIECMessageData(ref Frame, Request <= 2 ? 0 : CellValue(Row, ControllingStationDatagridComponents_e.ObjectAddressColumnIndex, 0), UserEntries.ObjectAddressSize);

        switch (Type)
        {
            case ASDUTypes_e.C_TS_NA_1:
            case ASDUTypes_e.C_TS_TA_1:
                IEC.AddToIECMessageData(ref Frame, 0x55AA, 2);             // Test pattern
                if (Type == ASDUTypes_e.C_TS_TA_1)
                    IEC.AddToIECMessageData(ref Frame, IEC.TimeOctets(DateTime.Now, 7), 7);
                break;
            case ASDUTypes_e.C_IC_NA_1:
            case ASDUTypes_e.C_CI_NA_1:
                IEC.AddToIECMessageData(ref Frame, Qualifier, 1);
                break;
            case ASDUTypes_e.C_BO_NA_1:
                IEC.AddToIECMessageData(ref Frame, Value, 4);
                break;
            case ASDUTypes_e.C_RD_NA_1:
                break;
            default:                                                        // Command state with its qualifier
                IEC.AddToIECMessageData(ref Frame, Value | Qualifier, 1);
                break;
        }
        Frame.S.Controlling = true;

        if (UserEntries.IEC60870_5_104)
        {
            if (IEC.IEC104_t1 <= 0)
                IEC.IEC104_t1 = UserEntries.Baseline_T1;
        }
        else
        {
            // StartInformationResponse wrote a secondary's control octet: put this station's in its place
            bool Confirmed = UserEntries.UseDataLinkConfirm;
            byte Control = ControlOctet(Confirmed ? IEC101DataLink_e.DL_PRM_Func_Confirmed_User_Data : IEC101DataLink_e.DL_PRM_Func_Unconfirmed_User_Data, Confirmed);
            int Offset = (int)IEC101Message_e.OffsetToVariableLengthControlOctet;

            Frame.S.RunningChecksum = (byte)(Frame.S.RunningChecksum - Frame.IECHeader[Offset] + Control);
            Frame.IECHeader[Offset] = Frame.S.ControlField = Control;
            Frame.S.LinkAdrs = UserEntries.LinkAdrs;
            IEC.Expand101ControlOctet(ref Frame);
            if (Confirmed)
                Wait();
        }
        IEC.SendInformationMessage(ref Frame, TransmitType_e.Class1);
        return true;
    }

    // 104: count an I-frame received (ReceivedNS < 0: t2 ran out) and send an S-frame at w unacknowledged or at t2.
    // IEC104_LastConfirmed_ns holds what the controlled station confirmed (k window, t1); while the receive side is
    // counted, it holds the N(R) this station last acknowledged instead
    private void Acknowledge(int ReceivedNS)
    {
        int Confirmed = IEC.IEC104_LastConfirmed_ns;

        IEC.IEC104_LastConfirmed_ns = AcknowledgedNR;
        if (ReceivedNS >= 0)
            IEC.GotAControlledStationInformationMessage(ReceivedNS);
        if (ReceivedNS < 0 || IEC.IEC104_Rcv >= UserEntries.BaseLine_W)
        {
            IEC.BuildIEC104SupervisoryMessage(ref Frame);
            IEC.QueueIECMessageToSend(ref Frame, TransmitType_e.Class1);
            IEC.IEC104_t2 = IEC.IEC104_Rcv = 0;
        }
        AcknowledgedNR = IEC.IEC104_LastConfirmed_ns;
        IEC.IEC104_LastConfirmed_ns = Confirmed;
    }

    // 101: one frame outstanding at a time. Link status, then reset, then class 1 polls while ACD is set, the rows that
    // are due, and a class 2 poll every class poll period
    private void SendNext101()
    {
        if (Waiting)
            return;

        if (LinkState == LinkState_e.Down)
            Send101Fixed(IEC101DataLink_e.DL_PRM_Func_Request_Link_States);
        else if (LinkState == LinkState_e.GotLinkStatus)
            Send101Fixed(IEC101DataLink_e.DL_PRM_Func_Reset_Link_States);
        else if (PollClass1)
            Send101Fixed(IEC101DataLink_e.DL_PRM_Func_Class1);
        else if (DueRows.Count > 0)
            SendRow(DueRows.Dequeue());
        else if (ClassPollCountdown <= 0)
        {
            Send101Fixed(IEC101DataLink_e.DL_PRM_Func_Class2);
            ClassPollCountdown = UserEntries.Class12PollPeriod;
        }
    }

    // 101: a fixed length frame, answered by the controlled station; class polls and test link carry FCV
    private void Send101Fixed(IEC101DataLink_e Function)
    {
        bool FCV = (Function == IEC101DataLink_e.DL_PRM_Func_Class1 || Function == IEC101DataLink_e.DL_PRM_Func_Class2 || Function == IEC101DataLink_e.DL_PRM_Func_Test);

        IEC.BuildIEC101FixedLengthMessage(ref Frame, UserEntries.LinkAdrs, ControlOctet(Function, FCV));
        IEC.QueueIECMessageToSend(ref Frame, TransmitType_e.Class1);
        if (Function == IEC101DataLink_e.DL_PRM_Func_Reset_Link_States)
            NextFCB = true;
        Wait();
    }

    // 101 primary control octet; the FCB toggles on each new frame with FCV
    private byte ControlOctet(IEC101DataLink_e Function, bool FCV)
    {
        int Control = (int)IEC101DataLink_e.PRM | (int)Function;

        if (FCV)
        {
            Control |= (int)IEC101DataLink_e.FCV | (NextFCB ? (int)IEC101DataLink_e.FCB : 0);
            NextFCB = !NextFCB;
        }
        return (byte)Control;
    }

    private void Wait()
    {
        Waiting = true;
        AnswerTimer = UserEntries.ResponseTimeout;
    }


    // Right click in datagrid
    private void ControllingEditClick_handler(object sender, EventArgs e)
    {
        // Looks the Edit item up by the Name copied in ControllingMouseUp, so a right-click runs
        // the same Click handler as the menu bar.
        ControllingEditToolStripMenuItem.DropDownItems[((ToolStripMenuItem)sender).Name].PerformClick();
    }


    /// <summary>
    /// A new ContextMenuStrip is built on every mouse-up, including left clicks, but it is only
    /// filled and shown for the right button.
    /// </summary>
    private void ControllingMouseUp(object sender, System.Windows.Forms.DataGridViewCellMouseEventArgs e)
    {
        // This is the context menu that pops up over the body of the window when you right click
        var TempMenu = new ContextMenuStrip();

        // Right click
        if (e.Button == System.Windows.Forms.MouseButtons.Right)
        {

            // Same as controlling menu
            foreach (ToolStripItem tsi in ControllingEditToolStripMenuItem.DropDownItems)
            {
                // Create new menu item
                var tsmi = new ToolStripMenuItem(tsi.Text);
                // Copying the Name is what lets ControllingEditClick_handler find the matching
                // Edit item.
                tsmi.Name = tsi.Name;
                tsmi.Click += new EventHandler(ControllingEditClick_handler);

                // Display it
                TempMenu.Items.Add(tsmi);
            }

            // Place the menu - we can't use the mouse location as we just accessed right mouse click
            TempMenu.Show(ControllingStationDataGridView.Parent,
                          ControllingStationDataGridView.Location.X +
                          ControllingStationDataGridView.Width / 2,
                          ControllingStationDataGridView.Location.Y +
                          ControllingStationDataGridView.Height / 2);
        }

    }


    // Dirty flags when changed
    private void ControllingDirtyEvent(object sender, EventArgs e)
    {
    }

    //
    // Do test on row to fix any invalid numerical entries
    //

    private void ValidateRowEntries(int Row)
    {
        // Force all numerical entries to be valid
        for (int j = 0; j < ControllingStationDataGridView.Columns.Count; j++)
        {
            // Columns are indexed by position, assuming grid columns and
            // ControllingDataGridColumns share the same order and length.
            if (ControllingDataGridColumns[j].Integer == true)
            {
                // Calls ToString on the cell value, so every Integer cell in the row must hold a
                // value. A value that is not a whole number is replaced with "0".
                if (int.TryParse(ControllingStationDataGridView[j, Row].Value.ToString(), out _) == false)
                {
                    ControllingStationDataGridView[j, Row].Value = "0";
                }
            }
        }
    }


    //
    // This function validates cell entries
    //

    private void Controlling_CellEndEdit(object sender, DataGridViewCellEventArgs e)
    {
        // After user changes a cell, validate all numerical entries
        ValidateRowEntries(e.RowIndex);
    }
}
