/*
 * Checks that a window's position and client size and a grid's column widths are written to an ini
 * file and read back. An owner form carries the CControlSaver. A second window built with the same
 * names picks up the stored values when shown. Sections are named from the window text, the form
 * name and, for grids, the control name.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

using braroria;
using braroria.Paint;

namespace Tests
{
	public class LayoutSavingTests
	{
		/// <summary>
		/// Builds a named form with a two-column grid over a DataTable and a painter for the grid.
		/// Identical names on each call let the second window find what the first saved.
		/// </summary>
		static Form MakeWindow(out DataGrid outGrid, out CGridPainter outPainter)
		{
			Form lForm = new Form { Name = "FormTest", Text = "Test 1", StartPosition = FormStartPosition.Manual, AutoScaleBaseSize = new Size(5, 13) };
			DataTable lTable = new DataTable("Table");
			lTable.Columns.Add("A");
			lTable.Columns.Add("B");
			outGrid = new DataGrid { Name = "grid", DataSource = lTable, Dock = DockStyle.Fill };
			lForm.Controls.Add(outGrid);
			outPainter = new CGridPainter(outGrid);
			return lForm;
		}

		[Fact]
		public void PositionsAndColumnWidthsAreSavedAndRestored()
		{
			string lFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
			DataGrid lGrid;
			CGridPainter lPainter;

			Form lOwner = new Form();
			CControlSaver lSaver = new CControlSaver(lOwner, lFile);
			Form lForm = MakeWindow(out lGrid, out lPainter);
			new CPositionSaver(lForm.Text, lForm, lSaver);
			lPainter.Register(lForm.Text, lSaver);
			// Only Location is specified, so the zero width and height are ignored.
			lForm.SetBounds(120, 130, 0, 0, BoundsSpecified.Location);
			lForm.ClientSize = new Size(300, 200);
			lPainter.GetTableStyle().GridColumnStyles[1].Width = 77;
			// Disposing the owner disposes the saver and writes the file, which the following
			// asserts depend on.
			lOwner.Dispose();
			Assert.True(lSaver.IsDisposed);
			Assert.True(File.Exists(lFile));
			string lText = File.ReadAllText(lFile);
			Assert.Contains("[Test 1.FormTest]", lText);
			Assert.Contains("[Test 1.FormTest.grid]", lText);

			Form lOwner2 = new Form();
			CControlSaver lSaver2 = new CControlSaver(lOwner2, lFile);
			Form lForm2 = MakeWindow(out lGrid, out lPainter);
			CPositionSaver lPositionSaver = new CPositionSaver(lForm2.Text, lForm2, lSaver2);
			lPainter.Register(lForm2.Text, lSaver2);
			lForm2.Show();
			Assert.Equal(new Point(120, 130), lForm2.Location);
			Assert.Equal(new Size(300, 200), lForm2.ClientSize);
			Assert.Equal(77, lPainter.GetTableStyle().GridColumnStyles[1].Width);
			lForm.Dispose();
			lForm2.Dispose();
			// Disposing each form also disposes the position saver and the painter registered for
			// it.
			Assert.True(lPositionSaver.IsDisposed && lPainter.IsDisposed);
			lOwner2.Dispose();

			// a grid with no data source yet still gets a painter
			Assert.Equal("", new CGridPainter(new DataGrid()).GetTableStyle().MappingName);
		}
	}
}
