/*
 * Runs the module's cmdlets and Workstation helpers in this process against the fixture's
 * temporary HOME and code folder, and checks what they report or write on Linux. Covered are
 * context paths, TCP reachability, environment variables kept as export lines in .bashrc, and the
 * daily log file.
 */
using System.Management.Automation;
using System.Net;
using System.Net.Sockets;
using Mellania.Local.Devx;
using Xunit;

namespace Mellania.Localdev.Tests;

[Collection("Localdev")]
public class CmdletTests
{
    private readonly LocaldevFixture _fixture;

    public CmdletTests(LocaldevFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public void GetLocaldevContext_ReportsPaths_AndNoVpnOrRedisWhereTheyDontResolve()
    {
        using var powerShell = LocaldevFixture.Cmdlet("Get-LocaldevContext");

        // Paths come from HOME and MELLANIA_CODE_PATH as the fixture set them. VPN and Redis are
        // expected to be false because their hosts do not resolve here.
        var context = (PSLocaldevContext)Assert.Single(powerShell.Invoke()).BaseObject;

        Assert.Equal(_fixture.CodePath, context.CodePath);
        Assert.Equal(Path.Combine(_fixture.Home, "mobo"), context.MoboPath);
        Assert.False(context.IsWindowsAdministrator);
        Assert.False(context.IsVpnConnected);
        Assert.False(context.RedisConnectionSuccessful);
    }

    [Fact]
    public async Task TestNetConnectionAsync_IsTrueForAListener_AndFalseForAClosedPort()
    {
        // Port 0 lets the OS pick a free port. After Stop the same port has no listener, so the
        // second probe must fail.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;

        Assert.True(await Workstation.TestNetConnectionAsync("127.0.0.1", port));
        listener.Stop();
        Assert.False(await Workstation.TestNetConnectionAsync("127.0.0.1", port));
    }

    [Fact]
    public void SetEnvironmentVariable_SetsProcess_AndAddsUpdatesRemovesTheUserExportLine()
    {
        var bashrc = Path.Combine(_fixture.Home, ".bashrc");
        // Seeds .bashrc with an unrelated line that every step must leave in place.
        File.WriteAllLines(bashrc, new[] { "alias ll='ls -l'" });

        Invoke("LOCALDEV_TEST_PROCESS", "one", "Process");
        Assert.Equal("one", Environment.GetEnvironmentVariable("LOCALDEV_TEST_PROCESS"));

        Invoke("LOCALDEV_TEST_USER", "one", "User");
        Assert.Equal(new[] { "alias ll='ls -l'", "export LOCALDEV_TEST_USER=one" }, File.ReadAllLines(bashrc));
        // A second value replaces the existing export line instead of adding another, and an empty
        // value removes the line.
        Invoke("LOCALDEV_TEST_USER", "two", "User");
        Assert.Equal(new[] { "alias ll='ls -l'", "export LOCALDEV_TEST_USER=two" }, File.ReadAllLines(bashrc));
        Invoke("LOCALDEV_TEST_USER", "", "User");
        Assert.Equal(new[] { "alias ll='ls -l'" }, File.ReadAllLines(bashrc));
    }

    [Fact]
    public void SetEnvironmentVariable_RefusesMachineOnLinux()
    {
        // On Linux the cmdlet reports the Machine target as an error record carrying
        // NotSupportedException, not as a thrown exception.
        var error = Assert.Single(Invoke("LOCALDEV_TEST_MACHINE", "one", "Machine"));

        Assert.IsType<NotSupportedException>(error.Exception);
    }

    [Fact]
    public void WriteLog_AppendsInfoAndErrorLinesToTheDaysLog()
    {
        using var powerShell = LocaldevFixture.Cmdlet("Write-Log").AddParameter("LogString", "build started").AddParameter("ErrorString", "build failed");
        powerShell.Invoke();

        // The log file is named by today's date and sits under HOME/mobo/logs/localdev.
        var log = File.ReadAllText(Path.Combine(_fixture.Home, "mobo", "logs", "localdev", DateTime.Now.ToString("MM-dd-yyyy") + ".log"));
        Assert.Contains("[INFO] build started", log);
        Assert.Contains("[ERROR] build failed", log);
    }

    private static ErrorRecord[] Invoke(string variable, string value, string target)
    {
        // Targets takes an array. Errors are read from the error stream, since Invoke does not
        // throw for them.
        using var powerShell = LocaldevFixture.Cmdlet("Set-EnvironmentVariable")
            .AddParameter("Variable", variable).AddParameter("Value", value).AddParameter("Targets", new[] { target });
        powerShell.Invoke();
        return powerShell.Streams.Error.ToArray();
    }
}
