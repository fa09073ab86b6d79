/*
 * Runs the ConfigManager program as a component named TestConfig and drives it through
 * CManagerWrapper in one ordered test. Each step relies on the tree that the earlier steps left,
 * starting from an empty tree. The test ends by closing the program's standard input, which ends
 * its read loop and lets it exit.
 */
using System;
using System.Diagnostics;
using Xunit;

using braroria;
using braroria.pl;
using braroria.matrix;
using braroria.matrix.cfg;

namespace Tests
{
	[Collection("Matrix")]
	public class ConfigTests
	{
		[Fact]
		public void ManagerWrapperStoresBrowsesDescribesChecksAndRemoves()
		{
			Process lManager = MatrixFixture.StartProgram("ConfigManager.exe", "TestConfig");
			Assert.True(CMatrixSubsystem.WaitForComponentInit("TestConfig", 20000));
			CManagerWrapper lConfig = new CManagerWrapper("TestConfig");
			CError lError = null;
			string lValue = "";

			Assert.True(lConfig.CreateBranch("App/Sub", ref lError));
			Assert.True(lConfig.SetItem("App/Name", "value 1", ref lError));
			Assert.True(lConfig.GetItem("App/Name", "default", "", ref lValue, ref lError));
			Assert.Equal("value 1", lValue);
			Assert.True(lConfig.GetItem("App/Missing", "default", "the description", ref lValue, ref lError));
			Assert.Equal("default", lValue);
			// The previous call created App/Missing with "default", so this new default is
			// ignored.
			Assert.True(lConfig.GetItem("App/Missing", "other", "", ref lValue, ref lError));
			Assert.Equal("default", lValue);

			CPropertyList lList = null;
			Assert.True(lConfig.Browse("App", ref lList, ref lError));
			// Three entries: the branch Sub, the item Name, and the item Missing that GetItem
			// created.
			Assert.Equal(3, lList.Count());
			Assert.Equal("value 1", lList.GetProperty("Name").DC.GetStringValue());
			Assert.Equal("branch", lList.GetProperty("Sub").GetType());
			Assert.False(lConfig.Browse("Nothing", ref lList, ref lError));

			Assert.True(lConfig.GetDescriptor("App/Missing", 100000, ref lValue, ref lError));
			Assert.Equal("the description", lValue);

			CError[] lNameErrors;
			// "x" is a single valid part, while "App/bad name" fails because of its space.
			Assert.True(lConfig.CheckNames(new[] { "App/Good_1", "App/bad name", "x" }, out lNameErrors, ref lError));
			Assert.True(lNameErrors[0].Ok());
			Assert.False(lNameErrors[1].Ok());
			Assert.True(lNameErrors[2].Ok());

			Assert.True(lConfig.RemoveItem("App/Name", ref lError));
			Assert.False(lConfig.RemoveItem("App/Name", ref lError));
			// The failed call filled lError, and the test reads it here.
			Assert.Contains("not found", lError.ErrorMessage);
			Assert.True(lConfig.RemoveBranch("App/Sub", ref lError));

			lManager.StandardInput.Close();
			MatrixFixture.WaitFor(() => lManager.HasExited);
		}
	}
}
