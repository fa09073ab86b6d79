/*
 * Shows a live table of the components that a matrix subsystem reports, one row per session. The
 * constructor subscribes to system-info events and fills the table once from
 * CMatrixSubsystem.GetSystemInfo. Each event is deserialized and passed to UpdateDataTable, which
 * updates or adds rows keyed by SessionID, marks components that are no longer reported as
 * Stopped, removes rows stopped for over three minutes, and rebinds the grid. A nested painter
 * colours each row by its state text and draws a state icon in the State column. Closing the form
 * unsubscribes, and Dispose releases the per-window index.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Timers;

using braroria;
using braroria.pl;
using braroria.matrix;
using braroria.Paint;

namespace Monitor
{
	public class FormComponents : Form
	{
		#region Windows Form Designer generated code

		private IContainer components;
		private Panel panelGrid;
		private DataGrid dataGridComponents;
		private DataSet dataSetComponents;
		private DataTable dataTableComponents;
		private DataColumn dataColumnName;
		private DataColumn dataColumnSessionID;
		private DataColumn dataColumnState;
		private DataColumn dataColumnStartTime;
		private DataColumn dataColumnStopTime;
		private DataColumn dataColumnAddress;
		private DataColumn dataColumnType;
		private DataColumn dataColumnVersion;
		private DataColumn dataColumnConnectedTo;
		private DataColumn dataColumnPath;
		private ImageList imageListStates;
		#endregion

		/// <summary>
		/// Reads each row's state from grid column 0, which the table lists first as State, so
		/// reordering the columns changes which value drives colours and icons.
		/// </summary>
		private class CComponentGrid : CGridPainter
		{
			private ImageList mImages;

			/// <summary>
			/// Picks a colour from the state text, a lighter shade for the current row, and returns
			/// a new brush set built from that colour and the incoming back brush's colour.
			/// Unrecognised states fall to the olive pair.
			/// </summary>
			public override CBrushSet GetRowPaintColors(
				int aRow, bool aIsCurrentRow, DataGridTextBoxColumn aColumn, CBrushSet aBrush)
			{
				string lState = mDataGrid[aRow, 0].ToString();
				Color c = new Color();
				if (lState == "Connected")
				{
					c = aIsCurrentRow ? Color.LightBlue : Color.MidnightBlue;
				}
				else if (lState == "Initialized")
				{
					c = aIsCurrentRow ? Color.White : Color.Black;
				}
				else if (lState == "Stopped")
				{
					c = aIsCurrentRow ? Color.LightGray : Color.Gray;
				}
				else if (lState == "Error")
				{
					c = aIsCurrentRow ? Color.Red : Color.DarkRed;
				}
				else if (lState == "Idle")
				{
					c = aIsCurrentRow ? Color.Cyan : Color.DarkCyan;
				}
				else 
				{
					c = aIsCurrentRow ? Color.LightGoldenrodYellow : Color.Olive;
				}

				if (!c.IsEmpty)
				{
					// The cast requires the incoming back brush to be a SolidBrush, or it throws
					// InvalidCastException.
					return new CBrushSet(c,	((SolidBrush)aBrush.BackBrush).Color);						
				}
				else return aBrush;
			}

			private Icon mIconStarted;
			private Icon mIconStopped;
			private Icon mIconInitialized;
			private Icon mIconError;		
			private Icon mIconIdle;
			private Icon mIconUnknown;

			/// <summary>
			/// In the State column the text is painted 17 px further right, then the left 17 px
			/// strip is filled and a 16 px icon drawn at X+1. With bounds X=100 and width 80, the
			/// text spans 117 to 180 and the icon 101 to 117.
			/// </summary>
			public override void PaintCell(
				CGridPainter.CColStyle aCell, Graphics g, Rectangle bounds, CurrencyManager source,
				int rowNum, Brush backBrush, Brush foreBrush, bool alignToRight)
			{
				if (aCell.MappingName == "State")
				{
					string lState = mDataGrid[rowNum, 0].ToString();
					Icon lIcon;
					if (lState == "Connected") lIcon = mIconStarted;
					else if (lState == "Stopped") lIcon = mIconStopped;
					else if (lState == "Error") lIcon = mIconError;
					else if (lState == "Initialized") lIcon = mIconInitialized;
					else if (lState == "Idle") lIcon = mIconIdle;
					else lIcon = mIconUnknown;

					Rectangle lShifted = new Rectangle(bounds.X + 17, bounds.Y, bounds.Width - 17, bounds.Height);
					base.PaintCell(aCell, g, lShifted, source, rowNum, backBrush, foreBrush, alignToRight);

					Rectangle lIconRect = new Rectangle(bounds.X + 1, bounds.Y, 16, bounds.Height);
					g.FillRectangle(backBrush, bounds.X, bounds.Y, 17, bounds.Height);
					g.DrawIcon(lIcon, lIconRect);					
				}
				else
				{
					base.PaintCell(aCell, g, bounds, source, rowNum, backBrush, foreBrush, alignToRight);
				}
			}

			/// <summary>
			/// The image list order is fixed: 0 Stopped, 1 Connected, 2 Initialized, 3 Error, 4
			/// Idle, 5 any other state. At least six bitmaps are needed.
			/// </summary>
			public CComponentGrid(DataGrid aDataGrid, ImageList aImages) : base(aDataGrid)
			{
				mImages = aImages;
				mIconStopped = Icon.FromHandle(((Bitmap)aImages.Images[0]).GetHicon());
				mIconStarted = Icon.FromHandle(((Bitmap)aImages.Images[1]).GetHicon());
				mIconInitialized = Icon.FromHandle(((Bitmap)aImages.Images[2]).GetHicon());			
				mIconError = Icon.FromHandle(((Bitmap)aImages.Images[3]).GetHicon());
				mIconIdle = Icon.FromHandle(((Bitmap)aImages.Images[4]).GetHicon());
				mIconUnknown = Icon.FromHandle(((Bitmap)aImages.Images[5]).GetHicon());							
			}
		}

		/// <summary>
		/// Shared by every instance, so each open window draws its own index from one supplier.
		/// </summary>
		private static CIndexSupplier	stIndexSupplier = new CIndexSupplier();
		
		private Guid mId_CEventSysInfo;
		private CIndexInstance mIndexInstance = new CIndexInstance(stIndexSupplier);

		public FormComponents()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// The returned id is kept so FormComponents_Closing can unsubscribe.
			mId_CEventSysInfo = CMatrixSubsystem.Subscribe(new CEventSysInfo(),
				new CControlMethodMessageHandler(new ProcessHandle(Handler_EventSysInfoChanged), this, false),
				CMatrixSubsystem.ESubscriptionType.Event);

			FormComponents.CComponentGrid lGrid = new CComponentGrid(this.dataGridComponents, imageListStates);

			UpdateDataTable(CMatrixSubsystem.GetSystemInfo());
			// The index is shown plus one, so index 0 gives the title "Components 1".
			this.Text += " " + (mIndexInstance.Index + 1).ToString();

			// The title, suffix included, is the key for saved position and grid settings, so this
			// must follow the title change.
			new CPositionSaver(this.Text, this, FormMain.ControlSaver);
			lGrid.Register(this.Text, FormMain.ControlSaver);
		}

		private void UpdateDataTable(CPlSystemInfo aSysInfo)
		{
			lock (dataTableComponents)
			{
				IDictionaryEnumerator lEnum = aSysInfo.Components.GetEnum();
				while(lEnum.MoveNext())
				{
					CPlComponentDesc lCompDesc = new CPlComponentDesc((CPropertyList)lEnum.Value);

					string lKey = Functions.ToCppString(lCompDesc.SessionID);
					// Single quotes are doubled for the Select filter, and a null key is searched
					// as an empty string.
					DataRow[] lRows = dataTableComponents.Select("SessionID = '" + (lKey == null ? "" : lKey.Replace("'", "''")) + "'");
					DataRow lRow = lRows.GetLength(0) == 0 ? dataTableComponents.NewRow() : lRows[0];

					lRow[dataColumnName] = lCompDesc.Name;
					lRow[dataColumnSessionID] = lKey;
					lRow[dataColumnStartTime] = Functions.DateToString(lCompDesc.StartTime);
					// A component reported again gets its stop time cleared.
					lRow[dataColumnStopTime] = "";

					lRow[dataColumnState] = SysComponentStateNames.Find((TComponentState)lCompDesc.State);
					lRow[dataColumnAddress] = string.Format("{0}/{1}", lCompDesc.HostName, lCompDesc.Port);
					lRow[dataColumnType] = lCompDesc.Parameters.FindPropertyV("_sys_SubType").DC.GetStringValue();
					lRow[dataColumnVersion] = lCompDesc.Parameters.FindPropertyV("ProductVersion").DC.GetStringValue();
					lRow[dataColumnConnectedTo] = lCompDesc.Parameters.FindPropertyV("_sys_ConnectedTo").DC.GetStringValue();
					lRow[dataColumnPath] = lCompDesc.Parameters.FindPropertyV("_sys_AppPath").DC.GetStringValue();

					// Only a newly created row is added; a matched row is already in the table.
					if (lRows.GetLength(0) == 0)
					{
						dataTableComponents.Rows.Add(lRow);
					}

				}

				for (int i=0; i < dataTableComponents.Rows.Count; ++i)
				{
					DataRow lRow = dataTableComponents.Rows[i];

					// A row whose session is no longer reported is stamped with the current time
					// and marked Stopped once, while it is not already Stopped.
					if (aSysInfo.FindComponent("SessionID", lRow[dataColumnSessionID].ToString()) == null &&
						lRow[dataColumnState].ToString() != "Stopped")
					{
						lRow[dataColumnStopTime] = Functions.DateToString(DateTime.Now);
						lRow[dataColumnState] = "Stopped";
					}

					if (lRow[dataColumnState].ToString()=="Stopped")
					{
						// The stored stop-time text has dots turned into dashes and the space into
						// T before parsing, so it depends on the format Functions.DateToString
						// writes.
						DateTime lStopTime = DateTime.Parse(lRow[dataColumnStopTime].ToString().Replace(".", "-").Replace(" ", "T"));

						// Three minutes are 1,800,000,000 ticks.
						if (DateTime.Now.Ticks - lStopTime.Ticks > 3 * TimeSpan.TicksPerMinute)
						{
							dataTableComponents.Rows.Remove(lRow);
							// Stepping back makes the loop visit the row that moved into the
							// removed slot.
							--i;
						}
					}
				}

				// The grid is bound anew, so it builds its rows for the changed table.
				dataGridComponents.DataSource = null;
				dataGridComponents.DataSource = dataTableComponents;
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				// Released only on explicit disposal, with the other managed resources.
				mIndexInstance.Dispose();

				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void Handler_EventSysInfoChanged(CMessage aMsg, CAddress aSender)
		{						
			// The message is wrapped and deserialized before its SysInfo is read.
			CEventSysInfo lInfo = new CEventSysInfo(aMsg);
			lInfo.Deserialize();

			this.UpdateDataTable(lInfo.SysInfo);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FormComponents));
			this.panelGrid = new System.Windows.Forms.Panel();
			this.dataGridComponents = new System.Windows.Forms.DataGrid();
			this.dataTableComponents = new System.Data.DataTable();
			this.dataColumnState = new System.Data.DataColumn();
			this.dataColumnName = new System.Data.DataColumn();
			this.dataColumnType = new System.Data.DataColumn();
			this.dataColumnVersion = new System.Data.DataColumn();
			this.dataColumnStartTime = new System.Data.DataColumn();
			this.dataColumnStopTime = new System.Data.DataColumn();
			this.dataColumnAddress = new System.Data.DataColumn();
			this.dataColumnConnectedTo = new System.Data.DataColumn();
			this.dataColumnPath = new System.Data.DataColumn();
			this.dataColumnSessionID = new System.Data.DataColumn();
			this.dataSetComponents = new System.Data.DataSet();
			this.imageListStates = new System.Windows.Forms.ImageList(this.components);
			this.panelGrid.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.dataGridComponents)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.dataTableComponents)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.dataSetComponents)).BeginInit();
			this.SuspendLayout();
			// 
			// panelGrid
			// 
			this.panelGrid.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.panelGrid.Controls.Add(this.dataGridComponents);
			this.panelGrid.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelGrid.Location = new System.Drawing.Point(0, 0);
			this.panelGrid.Name = "panelGrid";
			this.panelGrid.Size = new System.Drawing.Size(464, 429);
			this.panelGrid.TabIndex = 0;
			// 
			// dataGridComponents
			// 
			this.dataGridComponents.BackColor = System.Drawing.SystemColors.Control;
			this.dataGridComponents.BackgroundColor = System.Drawing.Color.DarkGray;
			this.dataGridComponents.CaptionVisible = false;
			this.dataGridComponents.DataMember = "";
			this.dataGridComponents.DataSource = this.dataTableComponents;
			this.dataGridComponents.Dock = System.Windows.Forms.DockStyle.Fill;
			this.dataGridComponents.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.dataGridComponents.HeaderBackColor = System.Drawing.SystemColors.ControlLight;
			this.dataGridComponents.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.dataGridComponents.Location = new System.Drawing.Point(0, 0);
			this.dataGridComponents.Name = "dataGridComponents";
			this.dataGridComponents.Size = new System.Drawing.Size(460, 425);
			this.dataGridComponents.TabIndex = 0;
			// 
			// dataTableComponents
			// 
			this.dataTableComponents.Columns.AddRange(new System.Data.DataColumn[] {
																					   this.dataColumnState,
																					   this.dataColumnName,
																					   this.dataColumnType,
																					   this.dataColumnVersion,
																					   this.dataColumnStartTime,
																					   this.dataColumnStopTime,
																					   this.dataColumnAddress,
																					   this.dataColumnConnectedTo,
																					   this.dataColumnPath,
																					   this.dataColumnSessionID});
			this.dataTableComponents.TableName = "Components";
			// 
			// dataColumnState
			// 
			this.dataColumnState.ColumnName = "State";
			// 
			// dataColumnName
			// 
			this.dataColumnName.ColumnName = "Name";
			// 
			// dataColumnType
			// 
			this.dataColumnType.Caption = "Type";
			this.dataColumnType.ColumnName = "Type";
			// 
			// dataColumnVersion
			// 
			this.dataColumnVersion.Caption = "Version";
			this.dataColumnVersion.ColumnName = "Version";
			// 
			// dataColumnStartTime
			// 
			this.dataColumnStartTime.Caption = "Start Time";
			this.dataColumnStartTime.ColumnName = "StartTime";
			// 
			// dataColumnStopTime
			// 
			this.dataColumnStopTime.Caption = "Stop Time";
			this.dataColumnStopTime.ColumnName = "StopTime";
			// 
			// dataColumnAddress
			// 
			this.dataColumnAddress.ColumnName = "Address";
			// 
			// dataColumnConnectedTo
			// 
			this.dataColumnConnectedTo.Caption = "Connected To";
			this.dataColumnConnectedTo.ColumnName = "ConnectedTo";
			// 
			// dataColumnPath
			// 
			this.dataColumnPath.Caption = "Path";
			this.dataColumnPath.ColumnName = "Path";
			// 
			// dataColumnSessionID
			// 
			this.dataColumnSessionID.Caption = "Session ID";
			this.dataColumnSessionID.ColumnName = "SessionID";
			// 
			// dataSetComponents
			// 
			this.dataSetComponents.DataSetName = "Components";
			this.dataSetComponents.Locale = new System.Globalization.CultureInfo("de-DE");
			this.dataSetComponents.Tables.AddRange(new System.Data.DataTable[] {
																				   this.dataTableComponents});
			// 
			// imageListStates
			// 
			this.imageListStates.ImageSize = new System.Drawing.Size(16, 16);
			this.imageListStates.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListStates.ImageStream")));
			this.imageListStates.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// FormComponents
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(464, 429);
			this.Controls.Add(this.panelGrid);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "FormComponents";
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "Components";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.FormComponents_Closing);
			this.panelGrid.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.dataGridComponents)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.dataTableComponents)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.dataSetComponents)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		private void FormComponents_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Stops events from reaching this form after it closes.
			CMatrixSubsystem.Unsubscribe(mId_CEventSysInfo);
		}
	}
}
