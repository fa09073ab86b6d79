/*
 * Exercises the ini file class. The tests load a temp file into sections and read values with
 * defaults. They also check that a missing file is recorded as an error, and that a saved file
 * loads again with the same values.
 */
using System;
using System.IO;
using Xunit;

using braroria;

namespace Tests
{
	public class IniFileTests
	{
		[Fact]
		public void LoadReadsSectionsNamesAndTheMainDefault()
		{
			string lFile = Path.GetTempFileName();
			// Lines before any section go to "Main". Lines starting with "//" are skipped, while
			// "# hash" is kept as a name. The value is split at the first '=' and trimmed, so "a"
			// gets "b = c". A line with no '=' has an empty value, and "=lone" is kept whole as a
			// name. "[broken" does not open a section, so "after" stays in Sec.
			File.WriteAllText(lFile, "top = 1\n// comment=x\n\n[Sec]\n a = b = c \nflag\n=lone\n# hash=2\n[broken\nafter=3\n[]\n");
			CIniFile lIni = new CIniFile(lFile);

			Assert.True(lIni.Ok());
			Assert.Equal("1", lIni.GetVar("Main", "top"));
			CIniFile.CSection lSec = lIni.GetSection("Sec");
			Assert.Equal("b = c", lSec.GetVar("a"));
			Assert.True(lSec.Contains("flag"));
			Assert.Equal("", lSec.GetVar("flag"));
			Assert.True(lSec.Contains("=lone"));
			Assert.Equal("2", lSec.GetVar("# hash"));
			Assert.Equal("3", lSec.GetVar("after"));
			Assert.False(lIni.GetSection("Main").Contains("comment"));
			Assert.Equal("dflt", lIni.GetVar("Sec", "missing", "dflt"));
			Assert.Equal("dflt", lSec["missing"]);
		}

		[Fact]
		public void MissingFileIsRecordedAsAnError()
		{
			// The directory is a fresh Guid that does not exist, so loading fails, and reads then
			// give empty strings.
			CIniFile lIni = new CIniFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "none.ini"));
			Assert.False(lIni.Ok());
			Assert.NotEqual("", lIni.ErrorMessage);
			Assert.Equal("", lIni.GetVar("Main", "x"));
		}

		[Fact]
		public void SaveThenLoadKeepsValuesAndDropsEmptySections()
		{
			string lFile = Path.GetTempFileName();
			CIniFile lIni = new CIniFile(lFile);
			lIni.GetSection("A").SetVar("x", "1");
			lIni.GetSection("A").SetVar("empty", "");
			lIni.GetSection("Unused");
			// Passing null writes back to the path given to the constructor.
			Assert.True(lIni.Save(null));

			string lText = File.ReadAllText(lFile);
			// The saved file opens with a line of slashes, which loads back as a comment, and a
			// section with no values is not written.
			Assert.StartsWith("//////////", lText);
			Assert.DoesNotContain("[Unused]", lText);
			CIniFile lAgain = new CIniFile(lFile);
			Assert.Equal("1", lAgain.GetVar("A", "x"));
			Assert.True(lAgain.GetSection("A").Contains("empty"));

			CError lError = new CError();
			// The target lies under a regular file, so the save fails and the failure is reported
			// through the passed CError.
			Assert.False(lIni.Save(Path.Combine(lFile, "sub", "x.ini"), lError));
			Assert.False(lError.Ok());
		}
	}
}
