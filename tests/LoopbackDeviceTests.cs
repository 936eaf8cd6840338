/*
 * Runs the LoopbackDevice program end to end and checks its exit code, its stderr text and the
 * JSON object it prints on stdout. Each test gets a fresh temporary folder holding a copied
 * netloop.inf, runs the executable under mono with that folder as the working directory, and
 * deletes the folder on Dispose. Device state stays in that folder between runs, so tests chain
 * calls in order, such as install then probe, and assert on each result. One test calls the
 * session methods in-process after switching the current directory to the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

// Each test works in a fresh folder, the stand-in Windows folder: a copy of INF/ and its own
// devices.txt, read by the setupapi stand-in built beside the program.
public class LoopbackDeviceTests : IDisposable
{
    /// <summary>
    /// Expected stderr text for any argument set without exactly one operation, compared after
    /// trimming.
    /// </summary>
    private const string Usage = "Use --probe, --install or --remove, optionally followed by --rms.";
    private const string Unavailable = "The Microsoft inbox loopback driver is unavailable.";
    /// <summary>
    /// Windows network adapter setup class GUID, placed in the device lines of the conflict cases.
    /// </summary>
    private const string NetClass = "{4d36e972-e325-11ce-bfc1-08002be10318}";
    /// <summary>
    /// Instance IDs the program reports for the apparatus role (no --rms) and the rms role.
    /// </summary>
    private const string Fma21 = @"ROOT\GARSAZA_ALLSTAR_FMA21\0000";
    private const string Rms = @"ROOT\GARSAZA_ALLSTAR_RMS\0000";
    /// <summary>
    /// Directory of the test assembly, where LoopbackDevice.exe and INF/netloop.inf are expected to
    /// sit.
    /// </summary>
    private static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, and xUnit builds a new instance for each
    /// test, so every test gets its own folder.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "loopback-" + Guid.NewGuid().ToString("N"));

    public LoopbackDeviceTests()
    {
        Directory.CreateDirectory(Path.Combine(folder, "INF"));
        // The copy is test-local, so the test that deletes it leaves other tests unaffected.
        File.Copy(Path.Combine(Output, "INF", "netloop.inf"), Path.Combine(folder, "INF", "netloop.inf"));
    }

    public void Dispose()
    {
        // Recursive delete also removes devices.txt and anything else the program wrote.
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Returns the exit code. Arguments are joined with single spaces and not quoted, so none may
    /// contain a space.
    /// </summary>
    private int Run(out Dictionary<string, object> json, out string error, params string[] args)
    {
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Output, "LoopbackDevice.exe") + "\" " + string.Join(" ", args))
        {
            WorkingDirectory = folder,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using (Process process = Process.Start(start))
        {
            string output = process.StandardOutput.ReadToEnd();
            error = process.StandardError.ReadToEnd().Trim();
            process.WaitForExit();
            // Empty stdout gives null rather than a parse error, which the failure tests assert.
            json = output.Length == 0 ? null : Parse(output);
            return process.ExitCode;
        }
    }

    private static Dictionary<string, object> Parse(string text)
    {
        // JavaScriptSerializer yields boxed values, so tests compare against true and false and
        // use Assert.Null for JSON null.
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
    }

    /// <summary>
    /// Requires exit 0 and empty stderr, then returns the parsed JSON for further assertions.
    /// </summary>
    private Dictionary<string, object> Succeed(params string[] args)
    {
        Dictionary<string, object> json;
        string error;
        Assert.Equal(0, Run(out json, out error, args));
        Assert.Equal("", error);
        return json;
    }

    [Fact]
    public void WrongArgumentsPrintUsageAndExit1()
    {
        // Cases are an unknown flag, no arguments, and --rms twice with no operation.
        foreach (string[] args in new[] { new[] { "--bogus" }, new string[0], new[] { "--rms", "--rms" } })
        {
            Dictionary<string, object> json;
            string error;
            Assert.Equal(1, Run(out json, out error, args));
            Assert.Equal(Usage, error);
            Assert.Null(json);
        }
    }

    [Fact]
    public void ProbeReportsTheOwnedInstanceOfEachRole()
    {
        // Before any install, neither role has an owned instance.
        Assert.Null(Succeed("--probe")["owned_instance"]);
        Assert.Null(Succeed("--probe", "--rms")["owned_instance"]);
        Succeed("--install");
        Dictionary<string, object> probe = Succeed("--probe");
        Assert.Equal("probe", probe["status"]);
        Assert.Equal(Fma21, probe["owned_instance"]);
        // Flag order does not matter. The rms role stays empty after the apparatus install, so the
        // two roles are independent.
        Assert.Null(Succeed("--rms", "--probe")["owned_instance"]);
        Succeed("--install", "--rms");
        Assert.Equal(Rms, Succeed("--probe", "--rms")["owned_instance"]);
    }

    [Fact]
    public void InstallCreatesEachRoleThenReusesIt()
    {
        Dictionary<string, object> created = Succeed("--install");
        Assert.Equal("created", created["status"]);
        Assert.Equal(Fma21, created["pnp_instance_id"]);
        Assert.Equal("Allstar FMA21 Virtual", created["label"]);
        Assert.Equal(false, created["need_reboot"]);
        // A second install reuses the instance, with status "existing" and the same ID.
        Dictionary<string, object> existing = Succeed("--install");
        Assert.Equal("existing", existing["status"]);
        Assert.Equal(Fma21, existing["pnp_instance_id"]);
        Dictionary<string, object> rms = Succeed("--install", "--rms");
        Assert.Equal("created", rms["status"]);
        Assert.Equal(Rms, rms["pnp_instance_id"]);
        Assert.Equal("Allstar RMS Virtual", rms["label"]);
    }

    [Fact]
    public void RemoveDeletesEachRoleThenReportsAbsent()
    {
        Succeed("--install");
        Succeed("--install", "--rms");
        // Pairs each role's arguments with its expected instance ID and the role name printed in
        // the JSON.
        foreach (var role in new[] { new { args = new[] { "--remove" }, id = Fma21, name = "apparatus" }, new { args = new[] { "--rms", "--remove" }, id = Rms, name = "rms" } })
        {
            Dictionary<string, object> removed = Succeed(role.args);
            Assert.Equal("removed", removed["status"]);
            Assert.Equal(role.id, removed["pnp_instance_id"]);
            Assert.Equal(role.name, removed["role"]);
            Assert.Equal(true, removed["need_reboot_known"]);
            Dictionary<string, object> absent = Succeed(role.args);
            Assert.Equal("absent", absent["status"]);
            Assert.Null(absent["pnp_instance_id"]);
            Assert.Equal(role.name, absent["role"]);
        }
        // After both removals, the apparatus probe finds nothing.
        Assert.Null(Succeed("--probe")["owned_instance"]);
    }

    [Fact]
    public void SessionCallsReturnTheResultWithItsRole()
    {
        string before = Environment.CurrentDirectory;
        // The in-process calls resolve the device list from the current directory. The finally
        // block restores it so other tests are unaffected.
        Environment.CurrentDirectory = folder;
        try
        {
            // true selects the rms role and false selects apparatus, as the returned role field
            // shows.
            Dictionary<string, object> created = Parse(LoopbackDevice.SessionInstallJson(true));
            Assert.Equal("created", created["status"]);
            Assert.Equal(Rms, created["pnp_instance_id"]);
            Assert.Equal("rms", created["role"]);
            Dictionary<string, object> apparatus = Parse(LoopbackDevice.SessionInstallJson(false));
            Assert.Equal("created", apparatus["status"]);
            Assert.Equal(Fma21, apparatus["pnp_instance_id"]);
            Assert.Equal("apparatus", apparatus["role"]);
            Dictionary<string, object> removed = Parse(LoopbackDevice.SessionRemoveJson(true));
            Assert.Equal("removed", removed["status"]);
            Assert.Equal(Rms, removed["pnp_instance_id"]);
            Assert.Equal("rms", removed["role"]);
            // A repeated remove reports "absent" instead of failing.
            Assert.Equal("absent", Parse(LoopbackDevice.SessionRemoveJson(true))["status"]);
        }
        finally
        {
            Environment.CurrentDirectory = before;
        }
    }

    /// <summary>
    /// Device lines are tab-separated: instance ID, class GUID, comma-separated hardware IDs,
    /// label, and a final field. The cases are a foreign device holding the label, two owned FMA21
    /// instances, a stray RMS instance 0001, and an owned instance with a different hardware ID.
    /// </summary>
    [Theory]
    [InlineData("ROOT\\NET\\0000\t" + NetClass + "\t*MSLOOP\tAllstar FMA21 Virtual\t1", "--install", "The Allstar adapter label is already used by another device.")]
    [InlineData(Fma21 + "\t" + NetClass + "\t*MSLOOP\t\t1\nROOT\\GARSAZA_ALLSTAR_FMA21\\0001\t" + NetClass + "\tROOT\\X,*MSLOOP\t\t1", "--remove", "More than one owned Allstar adapter exists.")]
    [InlineData("ROOT\\GARSAZA_ALLSTAR_RMS\\0001\t" + NetClass + "\t*MSLOOP\t\t1", "--install --rms", "An unexpected owned RMS instance was preserved: ROOT\\GARSAZA_ALLSTAR_RMS\\0001")]
    [InlineData(Fma21 + "\t" + NetClass + "\t*MSLOOP2\tAllstar FMA21 Virtual\t1", "--remove", "The Allstar adapter label is already used by another device.")]
    public void ConflictsExit1AndLeaveTheDevicesAsTheyWere(string devices, string arguments, string message)
    {
        string list = Path.Combine(folder, "devices.txt");
        File.WriteAllText(list, devices + "\n");
        Dictionary<string, object> json;
        string error;
        // Splitting on spaces turns "--install --rms" into two arguments.
        Assert.Equal(1, Run(out json, out error, arguments.Split(' ')));
        Assert.Equal(message, error);
        Assert.Null(json);
        // The device list must be byte-for-byte unchanged, proving a conflict changes nothing.
        Assert.Equal(devices + "\n", File.ReadAllText(list));
    }

    [Fact]
    public void WithoutTheInfProbeAndInstallFailWhileRemoveWorks()
    {
        // Without the INF, probe and install fail, while remove still reports absent because
        // nothing is installed.
        File.Delete(Path.Combine(folder, "INF", "netloop.inf"));
        foreach (string operation in new[] { "--probe", "--install" })
        {
            Dictionary<string, object> json;
            string error;
            Assert.Equal(1, Run(out json, out error, operation));
            Assert.Equal(Unavailable, error);
        }
        Assert.Equal("absent", Succeed("--remove")["status"]);
    }
}
