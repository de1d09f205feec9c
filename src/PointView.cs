using System;
using System.Drawing;
using System.Windows.Forms;


/// <summary>
/// Displays received point data:
///   PointListView: Sorted by link address,common address and object address 
///      There is a tic timer that runs every second to countdown display of rows active.
///      When counter reaches 0, row is deactivated. 
///      Counter is reset if any ASDUs pertaining to that point are received.
///      Change counters are linked together.
/// </summary>
public static class PointView
{
    static int NumberOfPointsShown = 0;
    static int LastMatch = 0;
    static int ChangeTimerLink = -1;   /* Link for change counters.    */
    public struct PointInfo_t
    {
        public int LinkAdrs;         
        public int CommonAdrs;
        public int ObjectAdrs;
        public int Countdown;        /* Time countdown until deactivation  */
        public int CountDownLink;    /* Link to next countdown     */
    }

    /// <summary>
    /// Link Address, Common Address, Object Address sorted array
    /// </summary>
    static PointInfo_t[] PointInfo;

    /// <summary>
    /// Gets or sets a DataGridView for displaying point change events. 
    /// </summary>
    public static DataGridView PointListView { get; set; }  /* Displays incoming data change events per point */


    public enum PointDataGridColumnTypes_e
    {
        ColumnTypeTextBox,
        ColumnTypePullDown,
        ColumnTypeCheckBox
    }

    public struct PointDataGridColumnsInfo_t
    {
        public string Name;
        public PointDataGridColumnTypes_e ColumnType;
        public int MinimumWidth;
    }

    private static PointDataGridColumnsInfo_t[] PointDataGridColumnsInfo =
    {
        new PointDataGridColumnsInfo_t() {Name="Link Adrs",ColumnType=PointDataGridColumnTypes_e.ColumnTypeTextBox, MinimumWidth=(int)PointListDatagridComponents_e.ColumnMinimumWidth},
        new PointDataGridColumnsInfo_t() {Name="Common Adrs",ColumnType=PointDataGridColumnTypes_e.ColumnTypeTextBox, MinimumWidth=(int)PointListDatagridComponents_e.ColumnMinimumWidth},
        new PointDataGridColumnsInfo_t() {Name="Object Adrs",ColumnType=PointDataGridColumnTypes_e.ColumnTypeTextBox, MinimumWidth=(int)PointListDatagridComponents_e.ColumnMinimumWidth},
        new PointDataGridColumnsInfo_t() {Name="ASDUType",ColumnType=PointDataGridColumnTypes_e.ColumnTypeTextBox, MinimumWidth=(int)PointListDatagridComponents_e.ASDUTypeMinimumWidth},
        new PointDataGridColumnsInfo_t() {Name="Cause",ColumnType=PointDataGridColumnTypes_e.ColumnTypeTextBox, MinimumWidth=(int)PointListDatagridComponents_e.CauseMinimumWidth},
        new PointDataGridColumnsInfo_t() {Name="Value",ColumnType=PointDataGridColumnTypes_e.ColumnTypeTextBox, MinimumWidth=(int)PointListDatagridComponents_e.ColumnMinimumWidth},
        new PointDataGridColumnsInfo_t() {Name="Flags",ColumnType=PointDataGridColumnTypes_e.ColumnTypeTextBox, MinimumWidth=(int)PointListDatagridComponents_e.FlagsMinimumWidth},
        new PointDataGridColumnsInfo_t() {Name="Time",ColumnType=PointDataGridColumnTypes_e.ColumnTypeTextBox, MinimumWidth=(int)PointListDatagridComponents_e.TimeColumnMinimumWidth},
   };


    /// <summary>
    /// Initializes PointListView.
    /// </summary>
    public static void Init_PointView()
    {
        PointListView = new DataGridView();
        PointListView.ScrollBars = ScrollBars.Both;
        PointListView.AllowUserToAddRows = false;
        PointListView.ReadOnly = true;
        PointListView.Rows.Clear();
        // Column names are read from PointDataGridColumnsInfo by the same index, so NumberOfColumns
        // must not exceed that table's length.
        for (int clmn = 0; clmn < (int)PointListDatagridComponents_e.NumberOfColumns; clmn++)   /* Point List View  */
        {
            PointListView.Columns.Add(new DataGridViewTextBoxColumn());
            PointListView.Columns[clmn].Name = PointListView.Columns[clmn].HeaderText = PointDataGridColumnsInfo[clmn].Name;
        }

        PointListView.Font = new Font("Courier New", 10, FontStyle.Regular, GraphicsUnit.Point, 0);

        // Fixed capacity that matches the row cap in UpdatePointListView; element i always
        // describes grid row i.
        PointInfo = new PointInfo_t[(int)PointListDatagridComponents_e.MaxPoints];

        ReInitPointView();
    }

    /// <summary>
    /// One second timer - countdown for point list view
    /// </summary>
    public static void PointListViewOneSecondTimer()
    {
        int ptr;          /* Points to point info */
        int dlptr = -1;   /* Points to last link for deletion  */
        int sanity = PointListView.Rows.Count + 1;

        // ChangeTimerLink heads a singly linked chain of row indices with a positive Countdown,
        // ending at -1.
        for (ptr = ChangeTimerLink; ptr >= 0; ptr = PointInfo[ptr].CountDownLink)
        {
            // A corrupted chain could loop forever; after more steps than there are rows everything is
            // reset instead.
            if (--sanity <= 0)
            {
                CommunicationStopped();
                return;
            }
            int linkptr = PointInfo[ptr].CountDownLink;
            // A row linking to itself would cycle, so it is treated the same way.
            if (linkptr == ptr)
            {
                CommunicationStopped();   /* Something broke  */
                return;
            }

            // At zero the row is unlinked; dlptr is the last row kept, so its link skips the
            // expired row. The expired row's own link is left stale, which is harmless because its
            // Countdown <= 0 makes UpdatePointListView relink it before it is used again.
            if (--PointInfo[ptr].Countdown <= 0)
            {
                PointListView.Rows[ptr].Selected = false;

                if (dlptr < 0)
                {
                    ChangeTimerLink = linkptr;
                }
                else
                {
                    PointInfo[dlptr].CountDownLink = linkptr;
                }
            }
            else
            {
                dlptr = ptr;
            }
        }
    }

    /// <summary>
    /// Shuts down point listview 
    /// </summary>
    public static void CommunicationStopped()
    {
        // Empties the change chain and clears all highlighting and countdowns so no stale row index
        // is followed. The rows stay shown, and searched by later updates.
        LastMatch = 0;
        ChangeTimerLink = -1;
        for (int i = 0; i < PointListView.Rows.Count; i++)
        {
            PointInfo[i].Countdown = 0;
            PointListView.Rows[i].Selected = false;
        }
    }


    /// <summary>
    /// Fixes reference links for PointListView timers / row selection.
    /// </summary>
    public static void FixPointListViewTimers()
    {
        // Inserting a row shifts PointInfo entries down by one, which invalidates every stored
        // index, so the chain is rebuilt from the current countdowns.
        ChangeTimerLink = -1;
        for (int rowCount = 0; rowCount < PointListView.Rows.Count; rowCount++)
        {
            if (PointInfo[rowCount].Countdown <= 0)
            {
                PointListView.Rows[rowCount].Selected = false;
            }
            else
            {
                PointListView.Rows[rowCount].Selected = true;
                PointInfo[rowCount].CountDownLink = ChangeTimerLink;
                ChangeTimerLink = rowCount;
            };
        }
    }

    /// <summary>
    /// Initializes point listview. 
    /// </summary>
    public static void ReInitPointView()
    {
        LastMatch = NumberOfPointsShown = 0;
        ChangeTimerLink = -1;
        PointListView.Rows.Clear();
    }


    public static void AdjustPointListColumns(int Width, int Height)
    {
        PointListView.Size = new Size(Width, Height);

        int deltaWidth = PointListView.Width;
        for (int i = 0; i < PointListView.Columns.Count; i++)
        {
            // Every column starts at its minimum, and any spare width is then shared equally. For
            // example, a 1000 px grid with minimums summing to 1000 leaves 0 spare, so nothing
            // changes. With 8 columns and 58 px spare, each column gains 7 px and 2 px are
            // dropped. If the grid is narrower than the minimums, the columns stay at their
            // minimums.
            PointListView.Columns[i].Width = PointDataGridColumnsInfo[i].MinimumWidth;
            deltaWidth -= PointDataGridColumnsInfo[i].MinimumWidth;
        }

        int incrWidth = deltaWidth / PointListView.Columns.Count;
        if (incrWidth > 0)
        {
            for (int i = 0; i < PointListView.Columns.Count; i++)
            {
                PointListView.Columns[i].Width += incrWidth;
            }
        }
    }

    /// <summary>
    /// Compares the key with the row at LastMatch: 1 means the key sorts after it, -1 before it,
    /// and 0 means equal. Order is link, then common, then object address.
    /// </summary>
    public static int CompareEntries(int LinkAdrs, int CommonAdrs, int ObjectAdrs)
    {
        if (LinkAdrs > PointInfo[LastMatch].LinkAdrs) return 1;
        if (LinkAdrs < PointInfo[LastMatch].LinkAdrs) return -1;
        if (CommonAdrs > PointInfo[LastMatch].CommonAdrs) return 1;
        if (CommonAdrs < PointInfo[LastMatch].CommonAdrs) return -1;
        if (ObjectAdrs > PointInfo[LastMatch].ObjectAdrs) return 1;
        if (ObjectAdrs < PointInfo[LastMatch].ObjectAdrs) return -1;
        return 0;
    }

    public static void UpdatePointListView(int LinkAdrs,  
                                            int CommonAdrs,
                                            int ObjectAdrs,
                                            ASDUTypes_e ASDUType, 
                                             CauseOfTransmission_e Cause, 
                                             string ValueString, 
                                             string FlagsString, 
                                             string TimeString)
    {
        int ulim = NumberOfPointsShown - 1;
        int llim = 0;

        // Relies on the enum order: M_EI_NA_1 and every type after it are skipped.
        if (ASDUType >= ASDUTypes_e.M_EI_NA_1)                     /* Not interested in anything this or higher */
            return;

        // Tries the row after the previous match first, since consecutive updates often arrive in
        // address order. If that guess is out of range, the search starts at the midpoint.
        LastMatch++;
        if (LastMatch < llim || LastMatch > ulim)       /* Check last match first  */
            LastMatch = (ulim + llim + 1) / 2;

        // Binary search over rows llim..ulim. With no rows, ulim is -1, so the loop is skipped and
        // the insert goes at row 0.
        while (ulim >= llim)
        {
            switch (CompareEntries(LinkAdrs, CommonAdrs, ObjectAdrs))
            {
                case 0:                 /* Found entry matching link/common/object adrs */

                    PointListView[(int)PointListDatagridComponents_e.CauseColumnIndex, LastMatch].Value = Cause.ToString();
                    PointListView[(int)PointListDatagridComponents_e.ASDUTypeColumnIndex, LastMatch].Value = IEC.SimpleASDUDescription(ASDUType);
                    PointListView[(int)PointListDatagridComponents_e.ValueColumnIndex, LastMatch].Value = ValueString;
                    PointListView[(int)PointListDatagridComponents_e.TimeColumnIndex, LastMatch].Value = TimeString;
                    PointListView[(int)PointListDatagridComponents_e.FlagsColumnIndex, LastMatch].Value = FlagsString;

                    // Link the row only if it is not already in the chain; linking it twice would
                    // create a cycle.
                    if (PointInfo[LastMatch].Countdown <= 0)
                    {
                        PointInfo[LastMatch].CountDownLink = ChangeTimerLink;
                        ChangeTimerLink = LastMatch;
                    }
                    PointListView.Rows[LastMatch].Selected = true;
                    // Keeps the row highlighted for about 5 one-second ticks after its last
                    // update.
                    PointInfo[LastMatch].Countdown = (int)PointListDatagridComponents_e.SelectRowTimer;
                    return;

                case 1:
                    llim = LastMatch + 1;
                    break;

                case -1:
                    ulim = LastMatch - 1;
                    break;
            }
            // When the search fails, llim is ulim + 1, so this yields llim, the insertion point.
            // For example, llim 3 and ulim 2 gives (2+3+1)/2 = 3.
            LastMatch = (ulim + llim + 1) / 2;
        }

        if (LastMatch < 0)   /* Position for insertion */
            LastMatch = 0;

        // At 1000 rows new points are dropped silently; existing points still update.
        if (PointListView.Rows.Count >= (int)PointListDatagridComponents_e.MaxPoints)
            return;

        PointListView.Rows.Add();
        NumberOfPointsShown++;
        // After Add the old last row is Count-2. Rows from there down to LastMatch are copied up
        // one place, in both the grid and PointInfo, to open a gap at LastMatch.
        for (int i = PointListView.Rows.Count - 2; i >= LastMatch; i--)
        {
            for (int j = 0; j < PointListView.Columns.Count; j++)
                PointListView[j, i + 1].Value = PointListView[j, i].Value;
            PointInfo[i + 1] = PointInfo[i];
        }


        PointListView[(int)PointListDatagridComponents_e.DataLinkAddressColumnIndex, LastMatch].Value = LinkAdrs.ToString();
        PointListView[(int)PointListDatagridComponents_e.CommonAddressColumnIndex, LastMatch].Value = CommonAdrs.ToString();
        PointListView[(int)PointListDatagridComponents_e.ObjectAddressColumnIndex, LastMatch].Value = ObjectAdrs.ToString();
        PointListView[(int)PointListDatagridComponents_e.ASDUTypeColumnIndex, LastMatch].Value = IEC.SimpleASDUDescription(ASDUType);
        PointListView[(int)PointListDatagridComponents_e.CauseColumnIndex, LastMatch].Value = Cause.ToString();
        PointListView[(int)PointListDatagridComponents_e.ValueColumnIndex, LastMatch].Value = ValueString;
        PointListView[(int)PointListDatagridComponents_e.TimeColumnIndex, LastMatch].Value = TimeString;
        PointListView[(int)PointListDatagridComponents_e.FlagsColumnIndex, LastMatch].Value = FlagsString;

        PointInfo[LastMatch].CommonAdrs = CommonAdrs;
        PointInfo[LastMatch].LinkAdrs = LinkAdrs;
        PointInfo[LastMatch].ObjectAdrs = ObjectAdrs;
        PointInfo[LastMatch].Countdown = (int)PointListDatagridComponents_e.SelectRowTimer;

        // Relinks the chain, because the shift above moved indices the chain may hold.
        FixPointListViewTimers();
        return;
    }
}
