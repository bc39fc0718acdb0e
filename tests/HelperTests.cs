/*
 * Runs the program's public helpers through Caller as a separate Mono process, from copies of
 * Caller.exe and ConsoleApplication4.exe under app/ in each test's own home folder. Call writes
 * Caller.exe.config before each run, and tests read that file afterwards to see which settings a
 * helper wrote back.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

/// <summary>
/// The public helpers, called by Caller as other code calls them, from a copy in a folder of the
/// test's own with its own config.
/// </summary>
public class HelperTests
{
    /// <summary>
    /// Same yyyy-MM-dd form as the Date setting the tests write; the expected send IDs use yyyyMMdd
    /// instead.
    /// </summary>
    private static readonly string Today = DateTime.Now.ToString("yyyy-MM-dd");
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own Runner and home folder.
    /// </summary>
    private readonly Runner runner = new Runner();
    private readonly string caller;

    public HelperTests()
    {
        caller = runner.InHome("app/Caller.exe");
        Directory.CreateDirectory(runner.InHome("app/regdll"));
        File.Copy(typeof(Caller).Assembly.Location, caller);
        File.Copy(Runner.Program, runner.InHome("app/ConsoleApplication4.exe"));
    }

    private string[] Call(string settings, params string[] args)
    {
        // Overwritten on every call, so both Calls in the send ID test start from serial 0 and
        // both expect 000 to 005.
        File.WriteAllText(caller + ".config", "<configuration><appSettings>" + settings + "</appSettings></configuration>");
        // Empty entries are dropped, so the trailing newline adds no element.
        return runner.Start("mono", "", new[] { caller }.Concat(args).ToArray()).Output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void Send_IDs_put_the_code_after_the_date_for_24_characters_and_after_the_serial_otherwise()
    {
        string serial = "<add key=\"Date\" value=\"" + Today + "\" /><add key=\"Serial\" value=\"0\" />";
        string date = DateTime.Now.ToString("yyyyMMdd");
        string agentNo = "123456789012345678901234";

        // The six helper calls take serials 000 to 005 in turn; every ID is hyphenated as
        // agent-date-code-serial except the wallet ID, which is agent, date, serial and 217 run
        // together.
        Assert.Equal(new[] { agentNo + "-" + date + "-200-000", agentNo + "-" + date + "-210-001", agentNo + "-" + date + "-213-002",
            agentNo + "-" + date + "-214-003", agentNo + "-" + date + "-216-004", agentNo + date + "005217" }, Call(serial, agentNo));
        // A 5-character number puts the serial right after the date and the code last, and the
        // first two IDs carry no code.
        Assert.Equal(new[] { "12345" + date + "000", "12345" + date + "001", "12345" + date + "002213",
            "12345" + date + "003214", "12345" + date + "004216", "12345" + date + "005217" }, Call(serial, "12345"));
    }

    [Theory]
    [InlineData("2000-01-01", "5", "0", "1")]
    [InlineData(null, "5", "5", "6")]
    [InlineData(null, "999", "999", "999")]
    public void The_serial_starts_at_0_each_day_and_counts_up_to_999(string date, string serial, string read, string stored)
    {
        // A past Date reads 0 and stores 1; today's 5 reads 5 and stores 6; 999 reads and stores
        // 999.
        Assert.Equal(new[] { read }, Call("<add key=\"Date\" value=\"" + (date ?? Today) + "\" /><add key=\"Serial\" value=\"" + serial + "\" />", "AppSerialNumber"));
        string config = File.ReadAllText(caller + ".config");
        Assert.Contains("<add key=\"Date\" value=\"" + Today + "\" />", config);
        Assert.Contains("<add key=\"Serial\" value=\"" + stored + "\" />", config);
    }

    [Theory]
    [InlineData("<add key=\"IsDevelopping\" value=\"true\" />", "True")]
    [InlineData("<add key=\"IsDevelopping\" value=\"True\" />", "False")]
    [InlineData("", "False")]
    public void IsDevelopping_is_true_only_for_true(string settings, string expected)
    {
        Assert.Equal(new[] { expected }, Call(settings, "IsDevelopping"));
    }

    [Fact]
    public void RegSgn_and_RegZip_copy_the_libraries_and_register_them()
    {
        string[] libraries = { "capicom.dll", "CryptoKitAxForICBCGAB.dll", "XceedZip.dll" };
        foreach (string library in libraries)
        {
            File.WriteAllText(runner.InHome("app/regdll/" + library), "");
        }

        Call("", "RegService");

        // Mono's system directory is empty, so the copies land in the working folder.
        string list = runner.InHome("regsvr32.list");
        // Polls up to 100 times at 100 ms, about ten seconds, until the list has at least three
        // lines.
        for (int wait = 0; wait < 100 && (!File.Exists(list) || File.ReadAllLines(list).Length < 3); wait++)
        {
            Thread.Sleep(100);
        }
        // Both sides are sorted, so registration order doesn't matter.
        Assert.Equal(libraries.Select(runner.InHome).OrderBy(path => path), File.ReadAllLines(list).OrderBy(path => path));
        Assert.All(libraries, library => Assert.True(File.Exists(runner.InHome(library))));
    }
}
