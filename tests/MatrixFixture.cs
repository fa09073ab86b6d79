using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

using braroria.matrix;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// Starts the matrix server stand-in on a test port and this process as the component "Tests".
	/// </summary>
	public class MatrixFixture : IDisposable
	{
		public const string PORT = "47899";
		public static readonly string ConfigFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg");
		Process mServer;

		public MatrixFixture()
		{
			Environment.SetEnvironmentVariable("MATRIX_SERVER", "localhost:" + PORT);
			Environment.SetEnvironmentVariable("MATRIX_NODE_CONFIG", ConfigFile);
			mServer = StartProgram("MatrixServer.exe", "");
			for (int i = 0; i < 100; i++)
				try
				{
					new TcpClient("localhost", Convert.ToInt32(PORT)).Close();
					break;
				}
				catch (SocketException)
				{
					Thread.Sleep(100);
				}
			CMatrixSubsystem.Start("Tests", "9.9");
			WaitForStart();
		}

		/// <summary>Waits until this process is connected and finds itself in the system info.</summary>
		public static void WaitForStart([System.Runtime.CompilerServices.CallerLineNumber] int aLine = 0)
		{
			WaitFor(() => CMatrixSubsystem.IsConnected() && CMatrixSubsystem.GetSystemInfo().FindComponent("Tests") != null, aLine);
		}

		/// <summary>The windows' layout goes to a file of the test's own, not to the user's ini file.</summary>
		public static void UseLayoutFile()
		{
			Monitor.FormMain.ControlSaver = new braroria.CControlSaver(new System.Windows.Forms.Form(), Path.GetTempFileName());
		}

		/// <summary>Runs one of the programs built beside the tests under Mono.</summary>
		public static Process StartProgram(string aExe, string aArguments)
		{
			ProcessStartInfo lInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, aExe) + "\" " + aArguments);
			lInfo.UseShellExecute = false;
			lInfo.RedirectStandardInput = true;
			lInfo.RedirectStandardError = true;
			Process lProcess = Process.Start(lInfo);
			lProcess.ErrorDataReceived += (s, e) => { };
			lProcess.BeginErrorReadLine();
			return lProcess;
		}

		/// <summary>Waits up to 20 s for the condition, pumping the window messages meanwhile.</summary>
		public static void WaitFor(Func<bool> aCondition, [System.Runtime.CompilerServices.CallerLineNumber] int aLine = 0)
		{
			for (int i = 0; i < 400 && !aCondition(); i++)
			{
				System.Windows.Forms.Application.DoEvents();
				Thread.Sleep(50);
			}
			Assert.True(aCondition(), "waited in vain at line " + aLine);
		}

		public void Dispose()
		{
			CMatrixSubsystem.Stop();
			if (!mServer.HasExited)
				mServer.Kill();
		}
	}

	[CollectionDefinition("Matrix")]
	public class MatrixCollection : ICollectionFixture<MatrixFixture>
	{
	}
}
