using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;

using braroria;
using braroria.matrix;

namespace Monitor
{
	/// <summary>
	/// The Monitor's main window: it opens the Components and Log windows and holds the saver that
	/// keeps every window's layout in one ini file.
	/// </summary>
	public class FormMain : Form
	{
		#region Windows Form Designer generated code

		private IContainer components;
		private MainMenu mainMenu;
		private MenuItem menuItemWindow;
		private MenuItem menuItemComponents;
		private MenuItem menuItemLog;
		#endregion

		/// <summary>
		/// Window positions and grid layouts of all windows, written when the main window is
		/// disposed.
		/// </summary>
		public static CControlSaver ControlSaver;

		public FormMain()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			ControlSaver = new CControlSaver(this, Path.Combine(path.GetUserAppPath(), "Monitor.ini"));
			new CPositionSaver(Text, this, ControlSaver);
		}

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			CMatrixSubsystem.Start(Application.ProductName, Application.ProductVersion);
			Application.Run(new FormMain());
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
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
			this.mainMenu = new System.Windows.Forms.MainMenu(this.components);
			this.menuItemWindow = new System.Windows.Forms.MenuItem();
			this.menuItemComponents = new System.Windows.Forms.MenuItem();
			this.menuItemLog = new System.Windows.Forms.MenuItem();
			// 
			// mainMenu
			// 
			this.mainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this.menuItemWindow});
			// 
			// menuItemWindow
			// 
			this.menuItemWindow.Index = 0;
			this.menuItemWindow.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						   this.menuItemComponents,
																						   this.menuItemLog});
			this.menuItemWindow.Text = "&Window";
			// 
			// menuItemComponents
			// 
			this.menuItemComponents.Index = 0;
			this.menuItemComponents.Text = "&Components";
			this.menuItemComponents.Click += new System.EventHandler(this.menuItemComponents_Click);
			// 
			// menuItemLog
			// 
			this.menuItemLog.Index = 1;
			this.menuItemLog.Text = "&Log";
			this.menuItemLog.Click += new System.EventHandler(this.menuItemLog_Click);
			// 
			// FormMain
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(320, 0);
			this.Menu = this.mainMenu;
			this.Name = "FormMain";
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "Monitor";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.FormMain_Closing);
		}
		#endregion

		private void menuItemComponents_Click(object sender, System.EventArgs e)
		{
			new FormComponents().Show();
		}

		private void menuItemLog_Click(object sender, System.EventArgs e)
		{
			new FormLog().Show();
		}

		private void FormMain_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// The other windows close first, so none of them is waiting on this thread while the
			// message thread ends.
			foreach (Form lForm in new System.Collections.ArrayList(Application.OpenForms))
				if (lForm != this)
					lForm.Close();

			CMatrixSubsystem.Stop();
		}
	}
}
