/*
 * Starts the Monitor program as a second component. Checks that the Components window lists it
 * with its state, version, path and session, and marks it Stopped after the process is killed. A
 * separate event subscription records the Monitor's new state, so the stop is checked apart from
 * the window. Window titles carry numbers in the order the windows are opened.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

using braroria.matrix;

namespace Tests
{
	[Collection("Matrix")]
	public class MonitorTests
	{
		static T Field<T>(object aObject, string aName)
		{
			return (T)aObject.GetType().GetField(aName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(aObject);
		}

		[Fact]
		public void ComponentsWindowListsTheMonitorAndMarksItStoppedWhenItEnds()
		{
			int lStoppedState = -1;
			// Subscribed as an Event before Monitor starts, so its later state changes reach this
			// handler.
			CMatrixSubsystem.Subscribe(new CEventComponentComponentStateChanged(), (aMsg, aSender) =>
			{
				CEventComponentComponentStateChanged lEvent = new CEventComponentComponentStateChanged(aMsg);
				lEvent.Deserialize();
				if (lEvent.ComponentDesc.Name == "Monitor")
					lStoppedState = lEvent.NewState;
			}, CMatrixSubsystem.ESubscriptionType.Event);

			Process lMonitor = MatrixFixture.StartProgram("Monitor.exe", "");
			MatrixFixture.UseLayoutFile();
			{
				Monitor.FormComponents lWindow = new Monitor.FormComponents();
				lWindow.Show();
				Monitor.FormComponents lSecond = new Monitor.FormComponents();
				lSecond.Show();
				Assert.Equal("Components 1", lWindow.Text);
				Assert.Equal("Components 2", lSecond.Text);
				lSecond.Close();

				DataTable lTable = Field<DataTable>(lWindow, "dataTableComponents");
				// Returns the row for a name, or null while no single row matches.
				Func<string, DataRow> lRow = aName => lTable.Select("Name = '" + aName + "'").Length == 1 ? lTable.Select("Name = '" + aName + "'")[0] : null;
				MatrixFixture.WaitFor(() => lRow("Monitor") != null && lRow("Tests") != null);
				DataRow lMonitorRow = lRow("Monitor");
				Assert.Equal("Connected", lMonitorRow["State"]);
				Assert.Equal("1.0.0", lMonitorRow["Version"]);
				Assert.EndsWith("Monitor.exe", lMonitorRow["Path"].ToString());
				Assert.StartsWith("{", lMonitorRow["SessionID"].ToString());
				Assert.Equal("9.9", lRow("Tests")["Version"]);

				// Even a killed process is marked Stopped with a stop time, not only one that
				// closes itself.
				lMonitor.Kill();
				MatrixFixture.WaitFor(() => lRow("Monitor")["State"].ToString() == "Stopped");
				Assert.NotEqual("", lRow("Monitor")["StopTime"]);
				MatrixFixture.WaitFor(() => lStoppedState == (int)TComponentState.STATE_STOPPED);
				lWindow.Close();
			}
		}
	}
}
