/*
 * Checks the logging, log cleanup, encryption and conversion helpers of Util and DataLog, which
 * write under the same DataLog folder that Logs reads.
 */
using System;
using System.IO;
using Xunit;

public class UtilTests
{
    [Fact]
    public void GeneralLogAppendsUnderItsPrefix()
    {
        // Two separate instances append to the same day file, in call order.
        new DataLog { strPrefix = "UnitTest" }.GeneralLog("first");
        new DataLog { strPrefix = "UnitTest" }.GeneralLog("second");
        string[] lines = Logs.Lines("UnitTest");
        Assert.Equal(new[] { "first", "second" }, new[] { lines[lines.Length - 2], lines[lines.Length - 1] });
    }

    [Fact]
    public void DeleteLogRemovesOnlyLogsOlderThanAWeek()
    {
        Directory.CreateDirectory(Logs.Dir);
        string oldLog = Path.Combine(Logs.Dir, "Old_20000101.txt"), newLog = Path.Combine(Logs.Dir, "New_test.txt");
        File.WriteAllText(oldLog, "old");
        File.WriteAllText(newLog, "new");
        // The file's age is set through both its timestamps. The newer file, given no age, must
        // survive the cleanup.
        File.SetLastWriteTimeUtc(oldLog, DateTime.UtcNow.AddDays(-8));
        File.SetCreationTimeUtc(oldLog, DateTime.UtcNow.AddDays(-8));

        Util.DeleteLog();

        Assert.False(File.Exists(oldLog));
        Assert.True(File.Exists(newLog));
    }

    [Fact]
    public void EncryptDecryptRoundTripDropsPlus()
    {
        string cipher = Util.Encrypt("lis+pass word");
        // A '+' in the input is lost on the round trip, and the cipher text still differs from the
        // plain text.
        Assert.NotEqual("lispass word", cipher);
        Assert.Equal("lispass word", Util.Decrypt(cipher));
    }

    [Fact]
    public void Conversions()
    {
        // Null, DBNull and whitespace-only input all convert to each type's default.
        foreach (object empty in new object[] { null, DBNull.Value, " " })
        {
            Assert.Equal(0, Util.GetInt(empty));
            Assert.Equal(0L, Util.GetLong(empty));
            Assert.Equal(0M, Util.GetDecimal(empty));
            Assert.Equal(0D, Util.GetDouble(empty));
            Assert.Equal("", Util.GetString(empty));
            Assert.False(Util.GetBoolean(empty));
            Assert.Equal(DateTime.MinValue, Util.GetDateTime(empty));
        }
        Assert.Equal(42, Util.GetInt("42"));
        Assert.Equal("4C4953", Util.ConvertToHex("LIS"));
        Assert.Equal("LIS", Util.HexString2Ascii("4C 49 53"));
        // ByteArrayToHexString writes uppercase pairs, each followed by a space, trailing one
        // included. HexStringToByteArray accepts that form back.
        Assert.Equal("02 1F FF ", Util.ByteArrayToHexString(new byte[] { 2, 31, 255 }));
        Assert.Equal(new byte[] { 2, 31, 255 }, Util.HexStringToByteArray("02 1F FF "));
        // The expected "24001" equals the input's first two and last three characters.
        Assert.Equal("24001", Util.getLabNo_To_Machine("2412010001"));
    }
}
