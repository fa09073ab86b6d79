/*
 * Shows the records of a log server in a grid and keeps the grid in step with the server's record
 * count. A CClient session is opened with the filter boxes and severity check boxes. It reports
 * the total count and the newest records to EventNotification, which appends placeholder rows or
 * drops the oldest ones. Placeholder rows carry no ID; when the grid paints one, CLogGrid fetches
 * the run of such rows around it and FillData writes them in. dataTableLog is the shared state,
 * locked by the notification, fetch, refresh and selection code, and the session is opened or
 * closed as the log server component changes state.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using System.Data;
using System.ComponentModel;
using System.Threading;

using braroria;
using braroria.pl;
using braroria.Paint;
using braroria.matrix;
using braroria.matrix.log;

namespace Monitor
{
	/// <summary>
	/// Summary description for FormLog.
	/// </summary>
	public class FormLog : System.Windows.Forms.Form
	{
        private System.Windows.Forms.Panel panelFilter;
        private System.Data.DataSet dataSetLog;
        /// <summary>
        /// Column order matters: Severity is added first, and CLogGrid reads it as column 0 of each
        /// grid row.
        /// </summary>
        private System.Data.DataTable dataTableLog;
        /// <summary>
        /// Images by index: 0 info, 1 success, 2 warning, 3 error, 4 unknown, as CLogGrid takes
        /// them.
        /// </summary>
        private System.Windows.Forms.ImageList imageListSeverities;
        private System.Data.DataColumn dataColumnTime;
        private System.Data.DataColumn dataColumnSeverity;
        /// <summary>
        /// Holds the server's record ID; it stays DBNull on a placeholder row until data arrives,
        /// and SupplyRecord relies on exactly that to decide what to fetch.
        /// </summary>
        private System.Data.DataColumn dataColumnID;
        private System.Data.DataColumn dataColumnHost;
        private System.Data.DataColumn dataColumnComponent;
        private System.Data.DataColumn dataColumnSession;
        private System.Data.DataColumn dataColumnText;
        /// <summary>
        /// Local row number taken from mRecordID; it is also the key used to drop the oldest rows
        /// when the table shrinks.
        /// </summary>
        private System.Data.DataColumn dataColumnRecordID;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Panel panelTotal;
        private System.Windows.Forms.Splitter splitter1;
        private System.Windows.Forms.DataGrid dataGridLog;
        private System.Windows.Forms.StatusBar statusBarLog;
        private System.Windows.Forms.TextBox textBoxLog;
        private System.Windows.Forms.Panel panelFilterButtons;
        private System.Windows.Forms.Button buttonRefresh;
        private System.Windows.Forms.StatusBarPanel statusBarPanelStatus;
        private System.Windows.Forms.StatusBarPanel statusBarPanelEvents;
        private System.Windows.Forms.ImageList imageListStates;
        private System.Windows.Forms.Panel panelFilterAll;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox textBoxFilterComponents;
        private System.Windows.Forms.TextBox textBoxFilterHosts;
        private System.Windows.Forms.TextBox textBoxFilterMessageIDs;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.CheckBox checkBoxSeverityError;
        private System.Windows.Forms.CheckBox checkBoxSeverityWarning;
        private System.Windows.Forms.CheckBox checkBoxSeverityInfo;
        private System.Windows.Forms.CheckBox checkBoxSeveritySuccess;
        private System.Windows.Forms.Label label4;

        /// <summary>
        /// Writes aMsg to the first status panel and shows the imageListStates icon at aIconIndex.
        /// Callers pass 0 after success, 1 after failure or loss, and 2 while a request runs; the
        /// index must stay below 3, the size of mStatusIcons.
        /// </summary>
        public void SetConnectionStatus(string aMsg, int aIconIndex)
        {
            statusBarPanelStatus.Text = aMsg;
            // Each state's icon is made once, so a status change creates no new icon handle.
            if (mStatusIcons[aIconIndex] == null)
                mStatusIcons[aIconIndex] = Icon.FromHandle(((Bitmap)imageListStates.Images[aIconIndex]).GetHicon());
            statusBarPanelStatus.Icon = mStatusIcons[aIconIndex];
        }

        // One icon for each image of imageListStates: connected, failed and busy.
        private Icon[] mStatusIcons = new Icon[3];

        /// <summary>
        /// Opens a log session with the current filter texts and severities and reports the outcome
        /// in the status bar.
        /// </summary>
        void OpenSession()
        {
            CError Error = null;
            string Severities = "";

            // A severity list is built only when at least one box is cleared; with all four
            // checked, Severities stays empty.
            if (!checkBoxSeveritySuccess.Checked ||
                !checkBoxSeverityInfo.Checked || 
                !checkBoxSeverityWarning.Checked || 
                !checkBoxSeverityError.Checked)
            {
                // Each checked box appends its TSeverities number, comma separated: Info and Error
                // checked give the Info number, a comma and the Error number.
                if (checkBoxSeveritySuccess.Checked)
                    Functions.AddStringPart(ref Severities, ((int)TSeverities.LOG_SUCCESS).ToString(), ",");
                if (checkBoxSeverityInfo.Checked)
                    Functions.AddStringPart(ref Severities, ((int)TSeverities.LOG_INFO).ToString(), ",");
                if (checkBoxSeverityWarning.Checked)
                    Functions.AddStringPart(ref Severities, ((int)TSeverities.LOG_WARNING).ToString(), ",");
                if (checkBoxSeverityError.Checked)
                    Functions.AddStringPart(ref Severities, ((int)TSeverities.LOG_ERROR).ToString(), ",");
            }
            if (!mLogClient.OpenSession(textBoxFilterMessageIDs.Text, Severities, textBoxFilterComponents.Text, 
                textBoxFilterHosts.Text, ref Error))
            {
                // On failure the client's error text is shown with the failure icon, and the
                // method returns before "Connected" is set.
                SetConnectionStatus(Error.ErrorMessage, 1);
                return;
            }
            SetConnectionStatus("Connected", 0);
        }

        /// <summary>
        /// Grid painter that colours rows and draws an icon in the Severity column by the row's
        /// severity text, and fetches missing records when a placeholder row is painted.
        /// </summary>
        private class CLogGrid : CGridPainter
        {
            public CLogGrid(DataGrid aDataGrid, ImageList aImages, DataTable aTable,
                CClient aLogClient, FormLog aFormLog) : base(aDataGrid)
            {
                mImages = aImages;
                mTable = aTable;
                mLogClient = aLogClient;
                mFormLog = aFormLog;

                // The severity icons are made once here and reused for every painted cell.
                mIconInfo = Icon.FromHandle(((Bitmap)aImages.Images[0]).GetHicon());
                mIconSuccess = Icon.FromHandle(((Bitmap)aImages.Images[1]).GetHicon());
                mIconWarning = Icon.FromHandle(((Bitmap)aImages.Images[2]).GetHicon());
                mIconError = Icon.FromHandle(((Bitmap)aImages.Images[3]).GetHicon());
                mIconUnknown = Icon.FromHandle(((Bitmap)aImages.Images[4]).GetHicon());

                NormalRowBrushSet = new CBrushSet(SystemColors.WindowText, SystemColors.Window);
                // Alternate rows get the same brushes, so rows are not striped.
                NormalRowBrushSet2 = NormalRowBrushSet;
                CurrentRowBrushSet = new CBrushSet(SystemColors.ActiveCaptionText, SystemColors.ActiveCaption);
            }

            /// <summary>
            /// For the current row only the text colour changes, for other rows only the
            /// background; any colour no branch sets falls back to the passed brush.
            /// </summary>
            public override CBrushSet GetRowPaintColors(int aRow, bool aIsCurrentRow, 
                DataGridTextBoxColumn aColumn, CBrushSet aBrush)
            {
                // Fetching first lets a placeholder row be coloured by its real severity once the
                // data has been written.
                SupplyRecord(aRow);
                // A default Color is empty, which marks a colour that no branch below sets.
                Color ForeColor = new Color(), BackColor = new Color();
                string SeverityName = mDataGrid[aRow, 0].ToString();
                if (SeverityName == "Success")
                {
                    if (aIsCurrentRow)
                        ForeColor = Color.LightBlue;
                    else
                        BackColor = Color.LightBlue;
                }
                else if (SeverityName == "Warning")
                {
                    if (aIsCurrentRow)
                        ForeColor = Color.LightGoldenrodYellow;
                    else
                        BackColor = Color.LemonChiffon;
                }
                else if (SeverityName == "Error")
                {
                    if (aIsCurrentRow)
                        ForeColor = Color.Red;
                    else
                        BackColor = Color.PeachPuff;
                }
                else if (SeverityName != "Info")
                {
                    // Reached for any text other than the four names, such as "Unknown"; Info
                    // passes through every branch and keeps the passed colours.
                    if (aIsCurrentRow)
                        ForeColor = Color.Cyan;
                    else
                        BackColor = Color.LightGray;
                }

                return new CBrushSet(ForeColor.IsEmpty ? ((SolidBrush)aBrush.ForeBrush).Color : ForeColor,
                    BackColor.IsEmpty ? ((SolidBrush)aBrush.BackBrush).Color : BackColor);
            }

            /// <summary>
            /// Only the Severity column gets an icon; every other cell is painted by the base class
            /// unchanged.
            /// </summary>
            public override void PaintCell(CColStyle aCell, System.Drawing.Graphics g, System.Drawing.Rectangle bounds,
                CurrencyManager source, int rowNum, Brush backBrush, Brush foreBrush, bool alignToRight)
            {
                if (aCell.MappingName == "Severity")
                {
                    SupplyRecord(rowNum);
                    string SeverityName = mDataGrid[rowNum, 0].ToString();
                    Icon SeverityIcon;
                    if (SeverityName == "Info")
                        SeverityIcon = mIconInfo;
                    else if (SeverityName == "Success")
                        SeverityIcon = mIconSuccess;
                    else if (SeverityName == "Warning")
                        SeverityIcon = mIconWarning;
                    else if (SeverityName == "Error")
                        SeverityIcon = mIconError;
                    else
                        SeverityIcon = mIconUnknown;
                            
                    // The text is drawn 17 pixels to the right, leaving a strip for the 16-pixel
                    // icon and a one-pixel margin.
                    Rectangle CellBounds = new Rectangle(bounds.X + 17, bounds.Y, bounds.Width - 17, bounds.Height);
                    base.PaintCell(aCell, g, CellBounds, source, rowNum, backBrush, foreBrush, alignToRight);

                    // paint the bitmap
                    Rectangle IconBounds = new Rectangle(bounds.X + 1, bounds.Y, 16, bounds.Height);
                    // The strip lies outside the bounds given to the base painter, so it is filled
                    // with the row background before the icon is drawn over it.
                    g.FillRectangle(backBrush, bounds.X, bounds.Y, 17, bounds.Height);
                    g.DrawIcon(SeverityIcon, IconBounds);
                }
                else
                    base.PaintCell(aCell, g, bounds, source, rowNum, backBrush, foreBrush, alignToRight);
            }

            /// <summary>
            /// Does nothing when aRow already has an ID; otherwise fetches the run of placeholder
            /// rows around it. The table lock keeps notifications and refresh from changing rows
            /// while the run is measured and filled.
            /// </summary>
            private void SupplyRecord( int aRow )
            {
                lock (mTable)
                {
                    if (mTable.Rows[aRow]["ID"] == Convert.DBNull)
                    {
                        // Keep the current row
                        int CurrentRow = mDataGrid.CurrentRowIndex;
                        // A Y of -1 marks that there was no current row and later skips the scroll
                        // restore.
                        Rectangle CurrentBounds = 
                            CurrentRow >= 0 ? mDataGrid.GetCurrentCellBounds() : new Rectangle(-1,-1,0,0);
                        mDataGrid.SuspendLayout();
                        // The grid is detached so it does not redraw while rows are written.
                        mDataGrid.DataSource = null;

                        // Gather the nearest array of fetch-able records
                        int FirstRecord = aRow, LastRecord = aRow;
                        bool FirstIsSet = false, LastIsSet = false;
                        // The run widens both ways until each end meets a row with an ID or a
                        // table edge, or the span reaches 500. Example: rows 10 to 14 lack IDs, 9
                        // and 15 have them, aRow is 12; First goes 12, 11, 10, 9 and steps back to
                        // 10, Last goes 12, 13, 14, 15 and steps back to 14.
                        while (LastRecord - FirstRecord < 500 && !(FirstIsSet && LastIsSet))
                        {
                            if (! FirstIsSet)
                            {
                                if (mTable.Rows[FirstRecord]["ID"] == Convert.DBNull)
                                {
                                    --FirstRecord;
                                    // Stepping below the first row clamps to 0 and ends that side.
                                    if (FirstRecord < 0)
                                    {
                                        FirstRecord = 0;
                                        FirstIsSet = true;
                                    }
                                }
                                else
                                {
                                    // This row has data, so the run starts one after it.
                                    ++FirstRecord;
                                    FirstIsSet = true;
                                }
                            }
                            if (! LastIsSet)
                            {
                                if (mTable.Rows[LastRecord]["ID"] == Convert.DBNull)
                                {
                                    ++LastRecord;
                                    // Stepping past the last row keeps the last index and ends
                                    // that side.
                                    if (LastRecord == mTable.Rows.Count)
                                    {
                                        --LastRecord;
                                        LastIsSet = true;
                                    }
                                }
                                else
                                {
                                    // Likewise the run ends one before a row with data.
                                    --LastRecord;
                                    LastIsSet = true;
                                }
                            }
                        }

                        // Fetch the records from the log server
                        CError Error = null;
                        // The busy icon shows while the request runs.
                        mFormLog.SetConnectionStatus("Fetching...", 2);
                        // The count includes both ends: 14 - 10 + 1 = 5 records in the example.
                        CPropertyList Records = 
                            mLogClient.Fetch(FirstRecord, LastRecord - FirstRecord + 1, ref Error);
                        // FillData writes what came back and marks unanswered rows so they are not
                        // requested again on the next paint.
                        mFormLog.FillData(FirstRecord, LastRecord, Records);
                        // A failed fetch shows the server's error, not "Connected".
                        if (Error.Ok())
                            mFormLog.SetConnectionStatus("Connected", 0);
                        else
                            mFormLog.SetConnectionStatus(Error.ErrorMessage, 1);

                        // See where current focus had gone
                        mDataGrid.DataSource = mTable;
                        // Column 1 is used to reselect the former current row, as in
                        // EventNotification.
                        DataGridCell NewCell = new DataGridCell(CurrentRow, 1);
                        mDataGrid.CurrentCell = NewCell;
                        if (CurrentBounds.Y >= 0)
                        {
                            Rectangle NewCurrentBounds = mDataGrid.GetCurrentCellBounds();
                            // The row is shifted by how many rows the current row moved on screen,
                            // the pixel change divided by row height plus one. Example: old Y 100,
                            // new Y 20, height 16 gives (20 - 100) / 17, truncated to -4, so row
                            // 50 gives 46. Selecting that row and then the real one scrolls the
                            // view back near where it was.
                            DataGridCell SoughtOffset = new DataGridCell(
                                NewCell.RowNumber + (NewCurrentBounds.Y - CurrentBounds.Y) 
                                / (NewCurrentBounds.Height + 1), 1);
                            // A row past the end is pulled back to the last row.
                            if (SoughtOffset.RowNumber >= mTable.Rows.Count)
                                SoughtOffset.RowNumber = mTable.Rows.Count - 1;
                            mDataGrid.CurrentCell = SoughtOffset;
                            mDataGrid.CurrentCell = NewCell;
                        }

                        mDataGrid.ResumeLayout();
                    }
                }
            }

            private ImageList mImages;
            private Icon mIconInfo, mIconSuccess, mIconWarning, mIconError, mIconUnknown;
            private DataTable mTable;
            private CClient mLogClient;
            /// <summary>
            /// Fetched records go through the form's FillData and status bar, the same code used
            /// for notified records.
            /// </summary>
            private FormLog mFormLog;
        }

        public FormLog()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            // The status is set before the client is wired, so the window starts showing the
            // disconnected icon.
            SetConnectionStatus("Disconnected", 1);

            // Record-count notifications from the client are delivered to EventNotification.
            mLogClient.SetEventNotification(new EventNotification(EventNotification), this);

            // Each open log window is numbered from its instance index: index 0 gives "Log 1". The
            // title must be set before the two registrations below, which use it as their key.
            Text = Text + " " + (mIndexInstance.Index + 1);

            CLogGrid Grid = new CLogGrid(dataGridLog, imageListSeverities, dataTableLog, mLogClient,
                this);

            // No reference to the saver is kept here; it is handed the form and
            // FormMain.ControlSaver.
            new CPositionSaver(Text, this, FormMain.ControlSaver);
            Grid.Register(Text, FormMain.ControlSaver);

            // The handler runs on a thread of its own and then on this window's thread, so the
            // message thread stays free to deliver the results of the requests it makes.
            mId_CEventComponentComponentStateChanged = CMatrixSubsystem.Subscribe(
                new CEventComponentComponentStateChanged(), new CControlMethodMessageHandler(new ProcessHandle(
                Handler_CEventComponentComponentStateChanged), this, true));
        }

        /// <summary>
        /// The log server is contacted at the receiving of a component message: 
        /// 1.) If the component starts, the new session is opened
        /// 2.) If it is stopped, the session is closed
        /// </summary>
        private void Handler_CEventComponentComponentStateChanged(CMessage aMsg, CAddress aSender)
        {
            CEventComponentComponentStateChanged ComponentEvent = 
                new CEventComponentComponentStateChanged(aMsg);
            ComponentEvent.Deserialize();

            // Only state changes of the log server matter here. Any state other than Initialized
            // closes the session.
            if (ComponentEvent.ComponentDesc.Name == LOG_SERVER_NAME)
                if (ComponentEvent.NewState == (int)TComponentState.STATE_INITIALIZED)
                {
                    // An open session is left alone, so a repeated Initialized event opens no
                    // second one.
                    if (! mLogClient.IsOpen())
                        OpenSession();
                }
                else
                {
                    // The table keeps its rows; only the session ends and the status shows the
                    // loss.
                    mLogClient.CloseSession();
                    SetConnectionStatus("Connection lost", 1);
                }
        }

        /// <summary>
        /// Resizes the table to the server's total record count and writes in the records passed
        /// with it. When the count already matches, the table is left as it is; the event counter
        /// is refreshed either way.
        /// </summary>
        private void EventNotification(long aRecordsNumber, CPropertyList aRecord)
        {
            lock (dataTableLog)
            {
                if (dataTableLog.Rows.Count != aRecordsNumber)
                {
                    // A negative count is treated as an empty log.
                    if (aRecordsNumber < 0)
                        aRecordsNumber = 0;

                    // An empty table has no current row, whatever the grid reports.
                    int CurrentRow = dataTableLog.Rows.Count > 0 ? dataGridLog.CurrentRowIndex : -1;
                    // On an empty table CurrentRow is -1 and so is Count - 1, so this is true and
                    // the newest row is selected afterwards. It is also true when the user sits on
                    // the last row, so the selection follows new records.
                    bool LastRowIsCurrent = CurrentRow == dataTableLog.Rows.Count - 1;
                    Rectangle CurrentBounds = 
                        CurrentRow >= 0 ? dataGridLog.GetCurrentCellBounds() : new Rectangle(-1,-1,0,0);
                    dataGridLog.SuspendLayout();
                    dataGridLog.DataSource = null;

                    // New rows get a fresh RecordID and "Unknown" severity but no ID, which makes
                    // them placeholders for SupplyRecord; 10 rows and a count of 13 add three.
                    while (dataTableLog.Rows.Count < aRecordsNumber)
                    {
                        DataRow NewRow = dataTableLog.NewRow();
                        NewRow[dataColumnRecordID] = ++mRecordID;
                        NewRow[dataColumnSeverity] = "Unknown";
                        dataTableLog.Rows.Add(NewRow);
                    }

                    if (aRecord.Count() > 0)
                    {
                        // The passed records fill the last rows of the table: with 13 rows and 2
                        // records, FirstPosition is 11.
                        int FirstPosition = dataTableLog.Rows.Count - aRecord.Count();
                        FillData(FirstPosition, dataTableLog.Rows.Count - 1, aRecord);
                    }

                    // The server holds fewer records than the table, so the oldest rows are
                    // dropped and the rest renumbered. For example, if the first RecordID is 1,
                    // there are 11 rows and 7 records, the cut is 1 + 11 - 7 - 1 = 4. Rows with a
                    // RecordID above 4 are kept and renumbered from 5 upward.
                    if (dataTableLog.Rows.Count > aRecordsNumber)
                    {
                        // Shrink the table
                        int RecordID = Convert.ToInt32(dataTableLog.Rows[0][dataColumnRecordID]) 
                            + dataTableLog.Rows.Count - (int)aRecordsNumber - 1;
                        // The kept rows are selected before Clear so they can be added back after
                        // it.
                        DataRow[] Rows = dataTableLog.Select("RecordID > '" + RecordID + "'");

                        dataTableLog.Clear();
                        for (int i = 0; i < Rows.Length; i++)
                        {
                            Rows[i][dataColumnRecordID] = RecordID + i + 1;
                            dataTableLog.Rows.Add(Rows[i]);
                        }
                    }
                    dataGridLog.DataSource = dataTableLog;

                    if (dataTableLog.Rows.Count > 0)
                    {
                        // See where current focus had gone
                        DataGridCell NewCell = new DataGridCell(
                            LastRowIsCurrent ? dataTableLog.Rows.Count - 1 : CurrentRow, 1);
                        dataGridLog.CurrentCell = NewCell;
                        if (CurrentBounds.Y >= 0)
                        {
                            Rectangle NewCurrentBounds = dataGridLog.GetCurrentCellBounds();
                            // Same scroll restore as in SupplyRecord: step by the on-screen shift,
                            // then select the real row.
                            DataGridCell SoughtOffset = new DataGridCell(
                                NewCell.RowNumber + (NewCurrentBounds.Y - CurrentBounds.Y) 
                                / (NewCurrentBounds.Height + 1), 1);
                            if (SoughtOffset.RowNumber >= dataTableLog.Rows.Count)
                                SoughtOffset.RowNumber = dataTableLog.Rows.Count - 1;
                            dataGridLog.CurrentCell = SoughtOffset;
                            dataGridLog.CurrentCell = NewCell;
                        }
                    }

                    dataGridLog.ResumeLayout();
                }

                // Shows the table's row count, which may include placeholder rows.
                statusBarPanelEvents.Text = dataTableLog.Rows.Count + " events";
            }
        }

        /// <summary>
        /// Writes records into table rows from aFirstRecord on, one row per record in the
        /// enumeration order of aRecords, stopping at the table's end. Rows from where the records
        /// ran out up to aLastRecord get ID 0.
        /// </summary>
        public void FillData(int aFirstRecord, int aLastRecord, CPropertyList aRecords)
        {
            lock (dataGridLog)
            {
                int CurrentRow = aFirstRecord;
                IDictionaryEnumerator Enum = aRecords.GetEnum();
                while (Enum.MoveNext() && CurrentRow < dataTableLog.Rows.Count)
                {
                    CPropertyList Record = (CPropertyList)Enum.Value;
                    DataRow TableRow = dataTableLog.Rows[CurrentRow++];
                    TableRow[dataColumnHost] = Record.FindPropertyV("Host").DC.GetStringValue();
                    TableRow[dataColumnComponent] = Record.FindPropertyV("Component").DC.GetStringValue();
                    int SeverityIndex = Record.FindPropertyV("Severity").DC.GetLongValue();
                    // Other severities keep the row's current text, normally "Unknown".
                    // That row then gets the unknown icon and gray colouring.
                    if (SeverityIndex >= (int)TSeverities.LOG_INFO && SeverityIndex <= (int)TSeverities.LOG_ERROR)
                        TableRow[dataColumnSeverity] = CClient.SeverityNames[SeverityIndex];
                    TableRow[dataColumnID] = Record.FindPropertyV("ID").DC.GetLongValue();
                    TableRow[dataColumnText] = Record.FindPropertyV("Text").DC.GetStringValue();
                    TableRow[dataColumnSession] = Record.FindPropertyV("ComponentSession").DC.GetStringValue();
                    // The Time column holds the formatted text from Functions.DateToString, not a
                    // date value.
                    TableRow[dataColumnTime] 
                        = Functions.DateToString(Record.FindPropertyV("Time").DC.GetDateTimeValue());
                }

                // Example: a fetch for rows 10 to 14 that returns 3 records fills 10 to 12, and 13
                // and 14 get ID 0, which is not DBNull, so SupplyRecord does not ask for them
                // again; they keep "Unknown".
                if (CurrentRow <= aLastRecord)
                    for (int Count = CurrentRow; Count <= aLastRecord && Count < dataTableLog.Rows.Count; Count++)
                        dataTableLog.Rows[Count][dataColumnID] = 0;
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                // The index instance taken at construction is disposed together with the form.
                mIndexInstance.Dispose();
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FormLog));
            this.panelFilter = new System.Windows.Forms.Panel();
            this.panelFilterAll = new System.Windows.Forms.Panel();
            this.label4 = new System.Windows.Forms.Label();
            this.checkBoxSeverityError = new System.Windows.Forms.CheckBox();
            this.checkBoxSeverityWarning = new System.Windows.Forms.CheckBox();
            this.checkBoxSeverityInfo = new System.Windows.Forms.CheckBox();
            this.checkBoxSeveritySuccess = new System.Windows.Forms.CheckBox();
            this.textBoxFilterMessageIDs = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.textBoxFilterHosts = new System.Windows.Forms.TextBox();
            this.textBoxFilterComponents = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.panelFilterButtons = new System.Windows.Forms.Panel();
            this.buttonRefresh = new System.Windows.Forms.Button();
            this.dataSetLog = new System.Data.DataSet();
            this.dataTableLog = new System.Data.DataTable();
            this.dataColumnSeverity = new System.Data.DataColumn();
            this.dataColumnTime = new System.Data.DataColumn();
            this.dataColumnID = new System.Data.DataColumn();
            this.dataColumnHost = new System.Data.DataColumn();
            this.dataColumnComponent = new System.Data.DataColumn();
            this.dataColumnSession = new System.Data.DataColumn();
            this.dataColumnText = new System.Data.DataColumn();
            this.dataColumnRecordID = new System.Data.DataColumn();
            this.imageListSeverities = new System.Windows.Forms.ImageList(this.components);
            this.panelTotal = new System.Windows.Forms.Panel();
            this.textBoxLog = new System.Windows.Forms.TextBox();
            this.statusBarLog = new System.Windows.Forms.StatusBar();
            this.statusBarPanelStatus = new System.Windows.Forms.StatusBarPanel();
            this.statusBarPanelEvents = new System.Windows.Forms.StatusBarPanel();
            this.splitter1 = new System.Windows.Forms.Splitter();
            this.dataGridLog = new System.Windows.Forms.DataGrid();
            this.imageListStates = new System.Windows.Forms.ImageList(this.components);
            this.panelFilter.SuspendLayout();
            this.panelFilterAll.SuspendLayout();
            this.panelFilterButtons.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataSetLog)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataTableLog)).BeginInit();
            this.panelTotal.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.statusBarPanelStatus)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.statusBarPanelEvents)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridLog)).BeginInit();
            this.SuspendLayout();
            // 
            // panelFilter
            // 
            this.panelFilter.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panelFilter.Controls.Add(this.panelFilterAll);
            this.panelFilter.Controls.Add(this.panelFilterButtons);
            this.panelFilter.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelFilter.Location = new System.Drawing.Point(0, 0);
            this.panelFilter.Name = "panelFilter";
            this.panelFilter.Size = new System.Drawing.Size(640, 104);
            this.panelFilter.TabIndex = 0;
            // 
            // panelFilterAll
            // 
            this.panelFilterAll.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panelFilterAll.Controls.Add(this.label4);
            this.panelFilterAll.Controls.Add(this.checkBoxSeverityError);
            this.panelFilterAll.Controls.Add(this.checkBoxSeverityWarning);
            this.panelFilterAll.Controls.Add(this.checkBoxSeverityInfo);
            this.panelFilterAll.Controls.Add(this.checkBoxSeveritySuccess);
            this.panelFilterAll.Controls.Add(this.textBoxFilterMessageIDs);
            this.panelFilterAll.Controls.Add(this.label3);
            this.panelFilterAll.Controls.Add(this.textBoxFilterHosts);
            this.panelFilterAll.Controls.Add(this.textBoxFilterComponents);
            this.panelFilterAll.Controls.Add(this.label2);
            this.panelFilterAll.Controls.Add(this.label1);
            this.panelFilterAll.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelFilterAll.Location = new System.Drawing.Point(0, 0);
            this.panelFilterAll.Name = "panelFilterAll";
            this.panelFilterAll.Size = new System.Drawing.Size(580, 100);
            this.panelFilterAll.TabIndex = 3;
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(8, 72);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(72, 16);
            this.label4.TabIndex = 10;
            this.label4.Text = "Severities";
            // 
            // checkBoxSeverityError
            // 
            this.checkBoxSeverityError.Checked = true;
            this.checkBoxSeverityError.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxSeverityError.Location = new System.Drawing.Point(326, 72);
            this.checkBoxSeverityError.Name = "checkBoxSeverityError";
            this.checkBoxSeverityError.Size = new System.Drawing.Size(72, 16);
            this.checkBoxSeverityError.TabIndex = 9;
            this.checkBoxSeverityError.Text = "Error";
            // 
            // checkBoxSeverityWarning
            // 
            this.checkBoxSeverityWarning.Checked = true;
            this.checkBoxSeverityWarning.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxSeverityWarning.Location = new System.Drawing.Point(248, 72);
            this.checkBoxSeverityWarning.Name = "checkBoxSeverityWarning";
            this.checkBoxSeverityWarning.Size = new System.Drawing.Size(71, 16);
            this.checkBoxSeverityWarning.TabIndex = 8;
            this.checkBoxSeverityWarning.Text = "Warning";
            // 
            // checkBoxSeverityInfo
            // 
            this.checkBoxSeverityInfo.Checked = true;
            this.checkBoxSeverityInfo.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxSeverityInfo.Location = new System.Drawing.Point(168, 72);
            this.checkBoxSeverityInfo.Name = "checkBoxSeverityInfo";
            this.checkBoxSeverityInfo.Size = new System.Drawing.Size(72, 16);
            this.checkBoxSeverityInfo.TabIndex = 7;
            this.checkBoxSeverityInfo.Text = "Info";
            // 
            // checkBoxSeveritySuccess
            // 
            this.checkBoxSeveritySuccess.Checked = true;
            this.checkBoxSeveritySuccess.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxSeveritySuccess.Location = new System.Drawing.Point(88, 72);
            this.checkBoxSeveritySuccess.Name = "checkBoxSeveritySuccess";
            this.checkBoxSeveritySuccess.Size = new System.Drawing.Size(72, 16);
            this.checkBoxSeveritySuccess.TabIndex = 6;
            this.checkBoxSeveritySuccess.Text = "Success";
            // 
            // textBoxFilterMessageIDs
            // 
            this.textBoxFilterMessageIDs.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxFilterMessageIDs.Location = new System.Drawing.Point(88, 50);
            this.textBoxFilterMessageIDs.Name = "textBoxFilterMessageIDs";
            this.textBoxFilterMessageIDs.Size = new System.Drawing.Size(481, 20);
            this.textBoxFilterMessageIDs.TabIndex = 5;
            this.textBoxFilterMessageIDs.Text = "";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(8, 50);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(72, 16);
            this.label3.TabIndex = 4;
            this.label3.Text = "Message IDs";
            // 
            // textBoxFilterHosts
            // 
            this.textBoxFilterHosts.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxFilterHosts.Location = new System.Drawing.Point(88, 28);
            this.textBoxFilterHosts.Name = "textBoxFilterHosts";
            this.textBoxFilterHosts.Size = new System.Drawing.Size(480, 20);
            this.textBoxFilterHosts.TabIndex = 3;
            this.textBoxFilterHosts.Text = "";
            // 
            // textBoxFilterComponents
            // 
            this.textBoxFilterComponents.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxFilterComponents.Location = new System.Drawing.Point(88, 5);
            this.textBoxFilterComponents.Name = "textBoxFilterComponents";
            this.textBoxFilterComponents.Size = new System.Drawing.Size(481, 20);
            this.textBoxFilterComponents.TabIndex = 2;
            this.textBoxFilterComponents.Text = "";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(8, 28);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(72, 16);
            this.label2.TabIndex = 1;
            this.label2.Text = "Hosts";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(8, 8);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(72, 16);
            this.label1.TabIndex = 0;
            this.label1.Text = "Components";
            // 
            // panelFilterButtons
            // 
            this.panelFilterButtons.Controls.Add(this.buttonRefresh);
            this.panelFilterButtons.Dock = System.Windows.Forms.DockStyle.Right;
            this.panelFilterButtons.Location = new System.Drawing.Point(580, 0);
            this.panelFilterButtons.Name = "panelFilterButtons";
            this.panelFilterButtons.Size = new System.Drawing.Size(56, 100);
            this.panelFilterButtons.TabIndex = 1;
            // 
            // buttonRefresh
            // 
            this.buttonRefresh.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonRefresh.Image = ((System.Drawing.Image)(resources.GetObject("buttonRefresh.Image")));
            this.buttonRefresh.Location = new System.Drawing.Point(18, 14);
            this.buttonRefresh.Name = "buttonRefresh";
            this.buttonRefresh.Size = new System.Drawing.Size(24, 23);
            this.buttonRefresh.TabIndex = 1;
            this.buttonRefresh.Click += new System.EventHandler(this.buttonRefresh_Click);
            // 
            // dataSetLog
            // 
            this.dataSetLog.DataSetName = "NewDataSet";
            this.dataSetLog.Locale = new System.Globalization.CultureInfo("de-DE");
            this.dataSetLog.Tables.AddRange(new System.Data.DataTable[] {
                                                                            this.dataTableLog});
            // 
            // dataTableLog
            // 
            this.dataTableLog.Columns.AddRange(new System.Data.DataColumn[] {
                                                                                this.dataColumnSeverity,
                                                                                this.dataColumnTime,
                                                                                this.dataColumnID,
                                                                                this.dataColumnHost,
                                                                                this.dataColumnComponent,
                                                                                this.dataColumnSession,
                                                                                this.dataColumnText,
                                                                                this.dataColumnRecordID});
            this.dataTableLog.TableName = "TableLog";
            // 
            // dataColumnSeverity
            // 
            this.dataColumnSeverity.Caption = "Severity";
            this.dataColumnSeverity.ColumnName = "Severity";
            // 
            // dataColumnTime
            // 
            this.dataColumnTime.Caption = "Time";
            this.dataColumnTime.ColumnName = "Time";
            // 
            // dataColumnID
            // 
            this.dataColumnID.Caption = "ID";
            this.dataColumnID.ColumnName = "ID";
            this.dataColumnID.DataType = typeof(int);
            // 
            // dataColumnHost
            // 
            this.dataColumnHost.Caption = "Host";
            this.dataColumnHost.ColumnName = "Host";
            // 
            // dataColumnComponent
            // 
            this.dataColumnComponent.Caption = "Component";
            this.dataColumnComponent.ColumnName = "Component";
            // 
            // dataColumnSession
            // 
            this.dataColumnSession.Caption = "Session";
            this.dataColumnSession.ColumnName = "Session";
            // 
            // dataColumnText
            // 
            this.dataColumnText.Caption = "Text";
            this.dataColumnText.ColumnName = "Text";
            // 
            // dataColumnRecordID
            // 
            this.dataColumnRecordID.Caption = "";
            this.dataColumnRecordID.ColumnName = "RecordID";
            this.dataColumnRecordID.DataType = typeof(int);
            // 
            // imageListSeverities
            // 
            this.imageListSeverities.ImageSize = new System.Drawing.Size(16, 16);
            this.imageListSeverities.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListSeverities.ImageStream")));
            this.imageListSeverities.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // panelTotal
            // 
            this.panelTotal.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panelTotal.Controls.Add(this.textBoxLog);
            this.panelTotal.Controls.Add(this.statusBarLog);
            this.panelTotal.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelTotal.Location = new System.Drawing.Point(0, 261);
            this.panelTotal.Name = "panelTotal";
            this.panelTotal.Size = new System.Drawing.Size(640, 88);
            this.panelTotal.TabIndex = 2;
            // 
            // textBoxLog
            // 
            this.textBoxLog.BackColor = System.Drawing.SystemColors.ControlLight;
            this.textBoxLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textBoxLog.Location = new System.Drawing.Point(0, 0);
            this.textBoxLog.Multiline = true;
            this.textBoxLog.Name = "textBoxLog";
            this.textBoxLog.ReadOnly = true;
            this.textBoxLog.Size = new System.Drawing.Size(636, 62);
            this.textBoxLog.TabIndex = 4;
            this.textBoxLog.Text = "";
            // 
            // statusBarLog
            // 
            this.statusBarLog.Location = new System.Drawing.Point(0, 62);
            this.statusBarLog.Name = "statusBarLog";
            this.statusBarLog.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
                                                                                            this.statusBarPanelStatus,
                                                                                            this.statusBarPanelEvents});
            this.statusBarLog.ShowPanels = true;
            this.statusBarLog.Size = new System.Drawing.Size(636, 22);
            this.statusBarLog.TabIndex = 3;
            // 
            // statusBarPanelStatus
            // 
            this.statusBarPanelStatus.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;
            this.statusBarPanelStatus.Text = "Not connected";
            this.statusBarPanelStatus.Width = 87;
            // 
            // statusBarPanelEvents
            // 
            this.statusBarPanelEvents.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;
            this.statusBarPanelEvents.Text = "0 events";
            this.statusBarPanelEvents.Width = 57;
            // 
            // splitter1
            // 
            this.splitter1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.splitter1.Location = new System.Drawing.Point(0, 258);
            this.splitter1.Name = "splitter1";
            this.splitter1.Size = new System.Drawing.Size(640, 3);
            this.splitter1.TabIndex = 3;
            this.splitter1.TabStop = false;
            // 
            // dataGridLog
            // 
            this.dataGridLog.AllowSorting = false;
            this.dataGridLog.CaptionVisible = false;
            this.dataGridLog.DataMember = "";
            this.dataGridLog.DataSource = this.dataTableLog;
            this.dataGridLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridLog.HeaderForeColor = System.Drawing.SystemColors.ControlText;
            this.dataGridLog.Location = new System.Drawing.Point(0, 104);
            this.dataGridLog.Name = "dataGridLog";
            this.dataGridLog.Size = new System.Drawing.Size(640, 154);
            this.dataGridLog.TabIndex = 4;
            this.dataGridLog.CurrentCellChanged += new System.EventHandler(this.dataGridLog_CurrentCellChanged);
            // 
            // imageListStates
            // 
            this.imageListStates.ImageSize = new System.Drawing.Size(16, 16);
            this.imageListStates.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListStates.ImageStream")));
            this.imageListStates.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // FormLog
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(640, 349);
            this.Controls.Add(this.dataGridLog);
            this.Controls.Add(this.splitter1);
            this.Controls.Add(this.panelTotal);
            this.Controls.Add(this.panelFilter);
            this.MaximizeBox = false;
            this.Name = "FormLog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Log";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.FormLog_Closing);
            this.panelFilter.ResumeLayout(false);
            this.panelFilterAll.ResumeLayout(false);
            this.panelFilterButtons.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dataSetLog)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataTableLog)).EndInit();
            this.panelTotal.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.statusBarPanelStatus)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.statusBarPanelEvents)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridLog)).EndInit();
            this.ResumeLayout(false);

        }
		#endregion

        /// <summary>
        /// Drops the component-state subscription by the Guid stored in the constructor, then
        /// closes the log session.
        /// </summary>
        private void FormLog_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            CMatrixSubsystem.Unsubscribe(mId_CEventComponentComponentStateChanged);
            mLogClient.CloseSession();
        }

        /// <summary>
        /// Reconnects from scratch: the session is closed and every row dropped before a new
        /// session opens with the current filters. The button stays disabled for the duration of
        /// the call, and mRecordID is not reset, so new rows continue its numbering.
        /// </summary>
        private void buttonRefresh_Click(object sender, System.EventArgs e)
        {
            buttonRefresh.Enabled = false;
            SetConnectionStatus("Connecting...", 2);
            mLogClient.CloseSession();
            // Same lock as EventNotification and SupplyRecord, so the table is not emptied in the
            // middle of their updates.
            lock (dataTableLog)
            {
                dataTableLog.Clear();
            }
            OpenSession();
            buttonRefresh.Enabled = true;
        }

        /// <summary>
        /// One supplier is shared by all log windows; each window takes its own instance from it.
        /// </summary>
        static CIndexSupplier stIndexSupplier = new CIndexSupplier();
        CIndexInstance mIndexInstance = new CIndexInstance(stIndexSupplier);

        /// <summary>
        /// The client is bound to the log server's component name; the same name selects which
        /// state changes the handler acts on.
        /// </summary>
        CClient mLogClient = new CClient(LOG_SERVER_NAME);

        const string LOG_SERVER_NAME = "FlexTier Log Subsystem";

        /// <summary>
        /// Returned by Subscribe and needed to unsubscribe when the window closes.
        /// </summary>
        System.Guid mId_CEventComponentComponentStateChanged;

        /// <summary>
        /// Last RecordID handed out; it only grows.
        /// </summary>
        private int mRecordID = 0;

        /// <summary>
        /// Shows the full text of the newly selected row in the box below the grid. The box is
        /// assigned only when the text differs, so moving within the same row leaves it untouched.
        /// </summary>
        private void dataGridLog_CurrentCellChanged(object sender, System.EventArgs e)
        {
            lock (dataTableLog)
            {
                DataRow Row = dataTableLog.Rows[dataGridLog.CurrentCell.RowNumber];
                if (textBoxLog.Text != Row[dataColumnText].ToString())
                    textBoxLog.Text = Row[dataColumnText].ToString();
            }
        }
    }
}
