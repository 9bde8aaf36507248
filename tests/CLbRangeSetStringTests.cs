/*
 * Checks the range set's merging, splitting and take-out rules through its public methods, reading
 * each result back as text. Lister collects every range through enumRanges and Ranges joins them,
 * so each expected value is a space-separated list of lower-case "start-end" pairs.
 */
using System.Text;
using IxvoNex;
using Xunit;

public class CLbRangeSetStringTests
{
    private class Lister : CLbRangeSetString.tEnum
    {
        public StringBuilder mSb = new StringBuilder();

        /// <summary>
        /// Returns false so enumRanges visits every range instead of stopping at the first.
        /// </summary>
        public bool Prc(string s, string e)
        {
            mSb.Append(s + "-" + e + " ");
            return false;
        }
    }

    private static string Ranges(CLbRangeSetString set)
    {
        Lister l = new Lister();
        set.enumRanges(l);
        return l.mSb.ToString().Trim();
    }

    [Fact]
    public void PutMergesOverlappingAndAdjacentRangesAndReturnsWhatIsNew()
    {
        CLbRangeSetString set = new CLbRangeSetString();
        // Upper-case input is read as hex and written back in lower case, as the next assert
        // shows; 00..0f is 16 postfixes.
        Assert.Equal(16UL, set.putRange("00000000", "0000000F").getValuesCount());
        set.putRange("00000020", "0000002f");
        Assert.Equal("00000000-0000000f 00000020-0000002f", Ranges(set));

        // 0000000f and 00000010 are adjacent, so the gap closes into one range.
        Assert.Equal("00000010-0000001f", Ranges(set.putRange("00000010", "0000001f")));
        Assert.Equal("00000000-0000002f", Ranges(set));

        // 08..37 overlaps the held 00..2f, so only 30..37 is new.
        Assert.Equal("00000030-00000037", Ranges(set.putRange("00000008", "00000037")));
        // Already held, so nothing is new.
        Assert.Equal(0UL, set.putRange("00000001", "00000002").getValuesCount());
        Assert.Equal("00000000-00000037", Ranges(set));
        // 00..37 in hex is 56 postfixes.
        Assert.Equal(56UL, set.getValuesCount());
    }

    [Fact]
    public void GetRangeSplitsAndGetJunkTakesLowestFirst()
    {
        CLbRangeSetString set = new CLbRangeSetString();
        set.putRange("00000000", "00000037");

        Assert.Equal("00000010-00000017", Ranges(set.getRange("00000010", "00000017")));
        Assert.Equal("00000000-0000000f 00000018-00000037", Ranges(set));
        // Only the free part of the asked range is taken.
        Assert.Equal("00000018-00000019", Ranges(set.getRange("00000014", "00000019")));

        // With take false the range is returned but the set keeps it.
        Assert.Equal("0000001a-0000001f", Ranges(set.getRange("0000001a", "0000001f", false)));
        Assert.Equal("00000000-0000000f 0000001a-00000037", Ranges(set));

        Assert.Equal(0UL, set.getJunk(0).getValuesCount());
        // 20 postfixes are 16 from 00..0f plus 4 from 1a..1d, taken lowest first.
        Assert.Equal("00000000-0000000f 0000001a-0000001d", Ranges(set.getJunk(20)));
        Assert.Equal("0000001e-00000037", Ranges(set));
        // Asking for more than is left returns the remaining 26 (1e..37) and empties the set.
        Assert.Equal(26UL, set.getJunk(100).getValuesCount());
        Assert.Equal(0UL, set.getValuesCount());
    }
}
