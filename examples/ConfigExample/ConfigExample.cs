// braroria's example: joins the matrix as a component, then uses the configuration manager through
// CManagerWrapper and this node's own configuration. Usage (matrix server and configuration manager
// running):  mono ConfigExample.exe "<configuration manager name>"
using System;

using braroria;
using braroria.pl;
using braroria.matrix;
using braroria.matrix.cfg;

namespace ConfigExample
{
	class Program
	{
		static void Main(string[] aArgs)
		{
			// the server of the setting, reached through a host alias
			CMatrixSubsystem.SetHostsAliases("matrix=" + (Environment.GetEnvironmentVariable("MATRIX_SERVER") ?? "localhost:47800"));
			CMatrixSubsystem.SetAvailableHosts("matrix");
			CMatrixSubsystem.Start("ConfigExample", "1.0");
			// Prints whether the manager named by the first argument reported itself initialized
			// within 10000; the example continues either way, so the calls below may fail if it
			// did not.
			Console.WriteLine("manager initialized: " + CMatrixSubsystem.WaitForComponentInit(aArgs[0], 10000));

			CManagerWrapper lConfig = new CManagerWrapper(aArgs[0]);
			CError lError = null;
			string lValue = "";
			// Each wrapper call returns true on success and, on failure, fills the shared lError,
			// which is passed by ref to every call below.
			Console.WriteLine("CreateBranch Example/Sub: " + lConfig.CreateBranch("Example/Sub", ref lError));
			Console.WriteLine("SetItem Example/Color = blue: " + lConfig.SetItem("Example/Color", "blue", ref lError));
			// The item was just set, so its stored "blue" is printed, not the default "red".
			lConfig.GetItem("Example/Color", "red", "", ref lValue, ref lError);
			Console.WriteLine("GetItem Example/Color: " + lValue);
			// Example/Size does not exist yet, so the default 10 comes back; the tests show the
			// item is then created with this value and description, which GetDescriptor reads
			// below.
			lConfig.GetItem("Example/Size", "10", "size in points", ref lValue, ref lError);
			Console.WriteLine("GetItem Example/Size (missing, default 10): " + lValue);

			CPropertyList lList = null;
			lConfig.Browse("Example", ref lList, ref lError);
			System.Collections.IDictionaryEnumerator e = lList.GetEnum();
			while (e.MoveNext())
				Console.WriteLine("  Browse Example: " + e.Key + (((CPropertyList)e.Value).GetType() == "branch" ? " (branch)" : " = " + ((CPropertyList)e.Value).DC.GetStringValue()));

			lConfig.GetDescriptor("Example/Size", CMatrixSubsystem.DefaultTimeoutMs, ref lValue, ref lError);
			Console.WriteLine("GetDescriptor Example/Size: " + lValue);

			CError[] lNameErrors;
			string[] lNames = { "Example/Good_name", "Example/bad name" };
			// lNameErrors gets one entry per name in the order of lNames, so the loop pairs them
			// by index; "bad name" is expected to be invalid because of its space.
			lConfig.CheckNames(lNames, out lNameErrors, ref lError);
			for (int i = 0; i < lNames.Length; i++)
				Console.WriteLine("CheckNames " + lNames[i] + ": " + (lNameErrors[i].Ok() ? "valid" : lNameErrors[i].ErrorMessage));

			Console.WriteLine("RemoveItem Example/Color: " + lConfig.RemoveItem("Example/Color", ref lError));
			// The item is already gone, so this call returns false and lError holds the reason
			// printed here.
			Console.WriteLine("RemoveItem Example/Color again: " + lConfig.RemoveItem("Example/Color", ref lError) + " (" + lError.ErrorMessage + ")");

			// Unlike the calls above, this item goes into this node's own configuration, not into
			// the manager's.
			CMatrixSubsystem.SetCfgItem("Example/LastRun", DateTime.Now.ToString("s"));
			CMatrixSubsystem.ForceSaveConfig();
			Console.WriteLine("node item Example/LastRun: " + CMatrixSubsystem.GetCfgItem("Example/LastRun"));

			CAddress lMaster = CMatrixSubsystem.GetMasterAddress();
			Console.WriteLine("master: " + lMaster.GetFullName());
			Console.WriteLine("versions: braroria " + CMatrixSubsystem.GetVersion() + ", " + CMatrixSubsystem.GetCSMatrixDllVersion() + ", " + CMatrixSubsystem.GetZXVersion());
			CMatrixSubsystem.Stop();
			Console.WriteLine("stopped");
		}
	}
}
