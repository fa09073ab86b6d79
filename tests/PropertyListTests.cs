/*
 * Checks the property list tree. Typed values and nested branches must survive saving to a CBuffer
 * and restoring. Missing names give detached void nodes, null or exceptions depending on the call,
 * and unnamed branches keep the order they were added in. xUnit builds the class anew for each
 * test, so RegisterDataTypes runs before every test.
 */
using System;
using Xunit;

using braroria;
using braroria.pl;
using braroria.matrix;

namespace Tests
{
	public class PropertyListTests
	{
		public PropertyListTests()
		{
			CMatrixSubsystem.RegisterDataTypes();
		}

		/// <summary>
		/// Saves the list, appends a string and restores from position 0. Reading "tail" next shows
		/// Restore moved lPos exactly past the list.
		/// </summary>
		static CPropertyList SaveAndRestore(CPropertyList aPl)
		{
			CBuffer lBuf = new CBuffer();
			CPropertyList.Save(aPl, lBuf);
			lBuf.Add("tail");
			int lPos = 0;
			CPropertyList lCopy = CPropertyList.Restore(lBuf.Buffer, ref lPos);
			Assert.Equal("tail", CSerialObject.RestoreString(lBuf.Buffer, ref lPos));
			return lCopy;
		}

		[Fact]
		public void EveryContainerTypeSurvivesSaveAndRestore()
		{
			Guid lUid = Guid.NewGuid();
			DateTime lTime = new DateTime(2021, 5, 6, 7, 8, 9, 123, DateTimeKind.Utc);
			CPropertyList lRoot = new CBranch("Root");
			// AddProperty takes the type name first and the property name second, with an optional
			// value.
			lRoot.AddProperty("void", "Void");
			lRoot.AddPropertyValue("Long", -42);
			lRoot.AddProperty("int64", "Int64", 1L << 40);
			lRoot.AddPropertyValue("Bool", true);
			lRoot.AddPropertyValue("Double", 2.5);
			lRoot.AddPropertyValue("String", "text");
			lRoot.AddProperty("date", "Date").DC.SetDateTimeValue(lTime);
			lRoot.AddProperty("uid", "Uid").DC.SetStringValue(lUid.ToString());
			lRoot.AddBranch("Level1").AddBranch("Level2").AddPropertyValue("Leaf", "deep");
			// a local time, on a clock away from UTC, comes back as the same local time
			DateTime lLocalTime = new DateTime(2021, 5, 6, 7, 8, 9, 123, DateTimeKind.Local);
			lRoot.AddProperty("date", "LocalDate").DC.SetDateTimeValue(lLocalTime);

			// TZ is switched for the restore and put back in finally. ClearCachedData makes each
			// change take effect.
			string lZone = Environment.GetEnvironmentVariable("TZ");
			Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
			TimeZoneInfo.ClearCachedData();
			CPropertyList lCopy;
			try
			{
				lCopy = SaveAndRestore(lRoot);
				// A UTC time is expected back converted to local time.
				Assert.Equal(lTime.ToLocalTime(), lCopy.GetProperty("Date").DC.GetDateTimeValue());
				Assert.Equal(lLocalTime, lCopy.GetProperty("LocalDate").DC.GetDateTimeValue());
			}
			finally
			{
				Environment.SetEnvironmentVariable("TZ", lZone);
				TimeZoneInfo.ClearCachedData();
			}

			Assert.Equal("branch", lCopy.GetType());
			// Ten children: nine properties and the Level1 branch.
			Assert.Equal(10, lCopy.Count());
			Assert.Equal("void", lCopy.GetProperty("Void").GetType());
			Assert.Equal(-42, lCopy.GetProperty("Long").DC.GetLongValue());
			Assert.Equal(1L << 40, lCopy.GetProperty("Int64").DC.GetInt64Value());
			Assert.True(lCopy.GetProperty("Bool").DC.GetBoolValue());
			Assert.Equal(2.5, lCopy.GetProperty("Double").DC.GetDoubleValue());
			Assert.Equal("text", lCopy.GetProperty("String").DC.GetStringValue());
			Assert.Equal(lUid, lCopy.GetGuidValue("Uid"));
			Assert.Equal("deep", lCopy.GetProperty("Level1").GetProperty("Level2").GetProperty("Leaf").DC.GetStringValue());
		}

		[Fact]
		public void MissingNamesGiveDetachedVoidNodesOrErrors()
		{
			CPropertyList lRoot = new CBranch("Root");
			// FindPropertyV gives a void node reading as empty and zero that is not added to the
			// branch. FindProperty gives null, and GetProperty throws.
			CPropertyList lMissing = lRoot.FindPropertyV("Nothing");
			Assert.Equal("void", lMissing.GetType());
			Assert.Equal("", lMissing.DC.GetStringValue());
			Assert.Equal(0, lMissing.DC.GetLongValue());
			Assert.Null(lRoot.FindProperty("Nothing"));
			Assert.Equal(0, lRoot.Count());
			Assert.Throws<Exception>(() => lRoot.GetProperty("Nothing"));
			Assert.Throws<Exception>(() => new CPropertyList("no-such-type", "x"));
		}

		[Fact]
		public void GeneratedNamesKeepTheOrderOfAdding()
		{
			CPropertyList lRoot = new CBranch("Root");
			// AddBranch with no name generates one, and positions after restore must still follow
			// the adding order.
			for (int i = 0; i < 12; i++)
				lRoot.AddBranch().AddPropertyValue("N", i);
			CPropertyList lCopy = SaveAndRestore(lRoot);
			for (int i = 0; i < 12; i++)
				Assert.Equal(i, lCopy.GetPos(i).GetProperty("N").DC.GetLongValue());
			// A position past the last child gives null.
			Assert.Null(lCopy.GetPos(12));
		}
	}
}
