/*
 * Runs a LogServer program fed with five pipe-separated records and tests both the log client API
 * and the Monitor's Log window against it. In each record the first two fields are a severity and
 * a component name, and the last two are an ID and a text. Lines written to the server's standard
 * input arrive as live records, and closing that input ends the server. The tests join the
 * "Matrix" collection so they share its running server and this process's component, and they
 * reach private members of the window by reflection.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

using braroria;
using braroria.pl;
using braroria.matrix;
using braroria.matrix.log;

namespace Tests
{
	[Collection("Matrix")]
	public class LogTests
	{
		/// <summary>The component name the Log window looks for.</summary>
		static readonly string LogServerName = (string)typeof(Monitor.FormLog).GetField("LOG_SERVER_NAME", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

		/// <summary>
		/// Writes the records to a temp file and passes the server name and that path, each quoted,
		/// as arguments.
		/// </summary>
		static Process StartLogServer()
		{
			string lRecords = Path.GetTempFileName();
			File.WriteAllLines(lRecords, new[] { "Info|Tests|h1|100|first", "Success|Pump|h1|200|second",
				"Warning|Pump|h2|201|third", "Error|Valve|h2|300|fourth", "Info|Valve|h2|301|fifth" });
			return MatrixFixture.StartProgram("LogServer.exe", "\"" + LogServerName + "\" \"" + lRecords + "\"");
		}

		/// <summary>
		/// Waits both for the process to exit and for its component to leave the system info, so a
		/// later start begins from its absence.
		/// </summary>
		static void StopLogServer(Process aServer)
		{
			aServer.StandardInput.Close();
			MatrixFixture.WaitFor(() => aServer.HasExited && CMatrixSubsystem.GetSystemInfo().FindComponent(LogServerName) == null);
		}

		/// <summary>
		/// Reads a private instance field by name. A wrong name leaves GetField returning null and
		/// the call throwing.
		/// </summary>
		static T Field<T>(object aObject, string aName)
		{
			return (T)aObject.GetType().GetField(aName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(aObject);
		}

		[Fact]
		public void LogClientOpensFetchesIsNotifiedAndCloses()
		{
			Process lServer = StartLogServer();
			Assert.True(CMatrixSubsystem.WaitForComponentInit(LogServerName, 20000));
			CError lError = null;
			long lAllCount = -1, lErrorCount = -1;
			CPropertyList lNotified = null;

			CClient lAll = new CClient(LogServerName);
			// The callback gets a record count and a list of records. Opening the session already
			// reports the count of 5.
			lAll.SetEventNotification((aCount, aRecords) => { lAllCount = aCount; lNotified = aRecords; }, null);
			Assert.True(lAll.OpenSession(ref lError));
			Assert.Equal(5, lAllCount);
			// Arguments are a start position and a count, so 1 and 2 give the second and third
			// records, IDs 200 and 201.
			CPropertyList lSlice = lAll.Fetch(1, 2, ref lError);
			Assert.Equal(2, lSlice.Count());
			Assert.Equal(200, lSlice.GetPos(0).FindPropertyV("ID").DC.GetLongValue());
			Assert.Equal(201, lSlice.GetPos(1).FindPropertyV("ID").DC.GetLongValue());
			Assert.Equal((int)TSeverities.LOG_WARNING, lSlice.GetPos(1).FindPropertyV("Severity").DC.GetLongValue());
			// The first record names component Tests, so its ComponentSession matches this
			// process's session ID as formatted by Functions.ToCppString.
			Assert.Equal(Functions.ToCppString(CMatrixSubsystem.GetSystemInfo().FindComponent("Tests").SessionID),
									 lAll.Fetch(0, 1, ref lError).GetPos(0).FindPropertyV("ComponentSession").DC.GetStringValue());

			CClient lErrors = new CClient(LogServerName);
			lErrors.SetEventNotification((aCount, aRecords) => lErrorCount = aCount, null);
			// The session is filtered by severity and by a comma-separated component list. Of the
			// five records only 300, Error from Valve, passes.
			Assert.True(lErrors.OpenSession("", ((int)TSeverities.LOG_ERROR).ToString(), "Valve,Tank", "", ref lError));
			Assert.Equal(1, lErrorCount);
			Assert.Equal(300, lErrors.Fetch(0, 10, ref lError).GetPos(0).FindPropertyV("ID").DC.GetLongValue());

			// The Warning record raises only the unfiltered count, to 6. The Error that follows
			// raises both counts.
			lServer.StandardInput.WriteLine("Warning|Tank|h3|400|live");
			MatrixFixture.WaitFor(() => lAllCount == 6);
			Assert.Equal("live", lNotified.GetPos(0).FindPropertyV("Text").DC.GetStringValue());
			lServer.StandardInput.WriteLine("Error|Tank|h3|401|live error");
			MatrixFixture.WaitFor(() => lAllCount == 7 && lErrorCount == 2);

			lAll.CloseSession();
			Assert.False(lAll.IsOpen());
			// Once the session is closed, Fetch returns nothing and the server's refusal arrives
			// in lError.
			Assert.Equal(0, lAll.Fetch(0, 10, ref lError).Count());
			Assert.Contains("Unknown log session", lError.ErrorMessage);
			lErrors.CloseSession();
			StopLogServer(lServer);
		}

		[Fact]
		public void LogWindowOpensItsSessionWhenTheLogServerStarts()
		{
			MatrixFixture.UseLayoutFile();
			{
				// The window is shown before the server runs, so it has to open its session when
				// the server appears.
				Monitor.FormLog lWindow = new Monitor.FormLog();
				lWindow.Show();
				// its system info handler runs on this thread too, while the Log window waits for its session
				Monitor.FormComponents lComponents = new Monitor.FormComponents();
				lComponents.Show();
				DataTable lTable = Field<DataTable>(lWindow, "dataTableLog");
				StatusBarPanel lStatus = Field<StatusBarPanel>(lWindow, "statusBarPanelStatus");
				Process lServer = StartLogServer();

				// Rows can still show Unknown severity until they are painted, so a refresh loop
				// follows.
				MatrixFixture.WaitFor(() => lStatus.Text == "Connected" && lTable.Rows.Count == 5);
				MatrixFixture.WaitFor(() =>
				{
					lWindow.Refresh();
					return lTable.Select("Severity = 'Unknown'").Length == 0;
				});
				string[] lSeverities = { "Info", "Success", "Warning", "Error", "Info" };
				for (int i = 0; i < 5; i++)
					Assert.Equal(lSeverities[i], lTable.Rows[i]["Severity"]);
				Assert.Equal("fourth", lTable.Rows[3]["Text"]);

				lServer.StandardInput.WriteLine("Error|Tank|h3|400|live");
				MatrixFixture.WaitFor(() => lTable.Rows.Count == 6);

				// With Info and Success unchecked, a refresh keeps Warning 201, Error 300 and the
				// live Error 400: 3 rows.
				Field<CheckBox>(lWindow, "checkBoxSeverityInfo").Checked = false;
				Field<CheckBox>(lWindow, "checkBoxSeveritySuccess").Checked = false;
				Field<Button>(lWindow, "buttonRefresh").PerformClick();
				MatrixFixture.WaitFor(() => lTable.Rows.Count == 3);

				StopLogServer(lServer);
				MatrixFixture.WaitFor(() => lStatus.Text == "Connection lost");

				// a new start reopens the session; its 2 records leave 2 of the 3 rows
				lServer = StartLogServer();
				MatrixFixture.WaitFor(() => lStatus.Text == "Connected" && lTable.Rows.Count == 2);

				// rows that are first painted once the server has gone show the failed fetch
				lWindow.Hide();
				// the hidden window's button takes no click, so its handler is called
				typeof(Monitor.FormLog).GetMethod("buttonRefresh_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(lWindow, new object[] { null, EventArgs.Empty });
				// The hidden window paints no rows, so both rows keep a null ID.
				MatrixFixture.WaitFor(() => lTable.Rows.Count == 2 && lTable.Select("ID IS NULL").Length == 2);
				StopLogServer(lServer);
				MatrixFixture.WaitFor(() => lStatus.Text == "Connection lost");
				lWindow.Show();
				// Once shown and repainted, the rows are filled despite the stopped server, and
				// the status then names that server.
				MatrixFixture.WaitFor(() =>
				{
					lWindow.Refresh();
					return lTable.Select("ID IS NULL").Length == 0;
				});
				Assert.Contains(LogServerName, lStatus.Text);
				lComponents.Close();
				lWindow.Close();
			}
		}
	}
}
