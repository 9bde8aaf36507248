/*
 * Exercises the prefix pool against throwaway temp folders. It covers saving a prefix's ranges to
 * its file and reading them back, which prefixes the pool accepts, and whether a failed change
 * leaves the pool usable. NewFolder and Close are shared with the listener tests, which set up
 * their pools the same way.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using IxvoNex;
using Xunit;

public class CLbStandardOidPoolTests
{
    internal static string NewFolder()
    {
        // A random name per call gives each test an empty folder of its own.
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        return dir;
    }

    internal static void Close(CLbStandardOidPool pool)
    {
        // Each tReserved holds its file open until it is disposed.
        foreach (CLbStandardOidPool.tReserved r in pool.mReservedRanges.Values)
        {
            r.Dispose();
        }
    }

    [Fact]
    public void LocalPrefixIsSavedRestoredAndDeleted()
    {
        string dir = NewFolder();
        CLbStandardOidPool pool = new CLbStandardOidPool(dir);
        // An empty second argument makes the prefix local, as the "src=local" below shows.
        Assert.True(pool.createPrefix("ABCD1234", ""));
        Assert.Equal(256UL, pool.putRange("ABCD1234", "00000000", "000000ff").getValuesCount());
        // Takes 00..0f, leaving 240 of 256.
        Assert.Equal(16UL, pool.getJunk("ABCD1234", 16).getValuesCount());
        // Over 08..17 only 10..17 is still held, which is 8 postfixes; the count stays 240
        // afterward, so inspecting takes nothing.
        Assert.Equal(8UL, pool.inspectRanges("ABCD1234", "00000008", "00000017").getValuesCount());
        Assert.Equal("cnt=240, src=local", pool.mReservedRanges["ABCD1234"].ToString());
        // Disposing releases the file, so it can be read and a new pool can open the same folder.
        Close(pool);

        // The prefix's ranges are saved in a file named after the prefix with the .range ending.
        Assert.Contains("<postfix start=\"00000010\" end=\"000000ff\">", File.ReadAllText(Path.Combine(dir, "ABCD1234.range")));
        CLbStandardOidPool again = new CLbStandardOidPool(dir);
        Assert.Equal("cnt=240, src=local", again.mReservedRanges["ABCD1234"].ToString());

        // After deleting, a .rabak file remains, and a fresh pool over the folder loads no prefix
        // from it.
        Assert.True(again.deletePrefix("ABCD1234"));
        Assert.True(File.Exists(Path.Combine(dir, "ABCD1234.rabak")));
        Assert.Empty(new CLbStandardOidPool(dir).mReservedRanges);
    }

    [Fact]
    public void OnlyKnownPrefixesOfEightCharactersAreServed()
    {
        CLbStandardOidPool pool = new CLbStandardOidPool(NewFolder());
        // Prefixes must have exactly eight characters; seven and nine are both refused.
        Assert.False(pool.createPrefix("ABCD123", ""));
        Assert.False(pool.createPrefix("ABCD12345", ""));
        Assert.Empty(pool.mReservedRanges);
        // On an unknown prefix, putRange adds nothing and allocatePostfix returns false instead of
        // throwing.
        Assert.Equal(0UL, pool.putRange("ABCD1234", "00000000", "000000ff").getValuesCount());
        Assert.False(pool.allocatePostfix("ABCD1234", 1));
    }

    [Fact]
    public async Task AChangeThatFailsLeavesThePoolUsable()
    {
        CLbStandardOidPool pool = new CLbStandardOidPool(NewFolder());
        pool.createPrefix("ABCD1234", "");
        // "0000000g" is not hex, so putRange throws FormatException.
        Assert.Throws<FormatException>(() => pool.putRange("ABCD1234", "0000000g", "0000000g"));
        // The next change must finish within 5 seconds; if it stayed blocked after the failed one,
        // WhenAny would return the delay task instead.
        Task next = Task.Run(() => pool.putRange("ABCD1234", "00000000", "0000000f"));
        Assert.Same(next, await Task.WhenAny(next, Task.Delay(5000)));
    }
}
