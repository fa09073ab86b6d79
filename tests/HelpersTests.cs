/*
 * Checks small braroria helpers: an index supplier that hands out integer indexes and recycles
 * freed ones, plus string helpers that join parts, format dates and parse separated name/value
 * pairs.
 */
using System;
using System.Collections.Generic;
using Xunit;

using braroria;

namespace Tests
{
	public class HelpersTests
	{
		[Fact]
		public void IndexSupplierReusesTheLowestFreedIndex()
		{
			CIndexSupplier lSupplier = new CIndexSupplier();
			CIndexInstance a = new CIndexInstance(lSupplier), b = new CIndexInstance(lSupplier), c = new CIndexInstance(lSupplier);
			Assert.Equal(new[] { 0, 1, 2 }, new[] { a.Index, b.Index, c.Index });
			b.Dispose();
			a.Dispose();
			// Freed indexes go out lowest first, 0 and then 1. With none freed left, the next is
			// 3, because 2 is still held by c.
			Assert.Equal(0, new CIndexInstance(lSupplier).Index);
			Assert.Equal(1, new CIndexInstance(lSupplier).Index);
			Assert.Equal(3, new CIndexInstance(lSupplier).Index);
		}

		[Fact]
		public void FunctionsJoinPartsFormatDatesAndSplitPairs()
		{
			string s = "";
			Functions.AddStringPart(ref s, "a", ",");
			Assert.Equal("a,b", Functions.AddStringPart(ref s, "b", ","));
			Assert.Equal("2020.03.04 05:06:07", Functions.DateToString(new DateTime(2020, 3, 4, 5, 6, 7)));

			// The test expects only x and y back. "bad" and "z=3=4" yield no entry, and spaces and
			// quotes around names and values are stripped.
			Dictionary<string, string> lMap = Functions.CSVToMap(" \"x=1; y = \"2\" ;bad;z=3=4\" ", ';', '=');
			Assert.Equal(2, lMap.Count);
			Assert.Equal("1", lMap["x"]);
			Assert.Equal("2", lMap["y"]);
		}
	}
}
