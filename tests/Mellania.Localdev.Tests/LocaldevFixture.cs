/*
 * Sets up one shared environment for every test class in the Localdev collection. xUnit builds a
 * single LocaldevFixture for the collection and does not run its classes in parallel, which
 * matters because the fixture and the tests change process-wide environment variables. Every
 * server is started from the stubs folder and registered in a static list. Servers that tests
 * start later are therefore also killed when the fixture is disposed, together with the temporary
 * Root folder.
 */
using System.Diagnostics;
using System.Management.Automation;
using System.Net;
using System.Net.Sockets;
using Mellania.Localdev;
using Xunit;

namespace Mellania.Localdev.Tests;

[CollectionDefinition("Localdev")]
public class LocaldevCollection : ICollectionFixture<LocaldevFixture>
{
}

/// <summary>
/// Points HOME, MELLANIA_CODE_PATH and CONSUL_HTTP_ADDR at this run's own folders and ports before Workstation
/// is first touched, puts stubs/ first on PATH, and starts stubs/consul and stubs/aws (moto) for the run.
/// </summary>
public sealed class LocaldevFixture : IDisposable
{
    /// <summary>
    /// Found by walking up from the test binaries' folder to the first ancestor that has a stubs
    /// folder.
    /// </summary>
    public static readonly string Stubs = FindStubs();
    /// <summary>
    /// Guarded by a lock because StartServer is static and is called from this fixture,
    /// TowerFixture and individual tests.
    /// </summary>
    private static readonly List<Process> Processes = new();

    public string Root { get; } = Directory.CreateTempSubdirectory("localdev-tests").FullName;
    public string Home => Path.Combine(Root, "home");
    public string CodePath => Path.Combine(Root, "code");
    public string ConsulUrl { get; }
    public string AwsEndpoint { get; }

    public LocaldevFixture()
    {
        Directory.CreateDirectory(Home);
        Directory.CreateDirectory(CodePath);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("MELLANIA_CODE_PATH", CodePath);
        // Prepending stubs makes its programs win over any tools of the same name already on PATH.
        Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        var consulPort = FreePort();
        // CONSUL_HTTP_ADDR takes host and port only, while ConsulUrl adds the http scheme for use
        // with HttpClient.
        Environment.SetEnvironmentVariable("CONSUL_HTTP_ADDR", $"127.0.0.1:{consulPort}");
        ConsulUrl = $"http://127.0.0.1:{consulPort}";
        StartServer(consulPort, "consul", "agent", "-dev");

        AwsEndpoint = StartMoto();
        Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", AwsEndpoint);
        Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", "testing");
        Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", "testing");
        Environment.SetEnvironmentVariable("AWS_REGION", "us-east-1");
    }

    /// <summary>A pipeline that imports the module's assembly and then calls the cmdlet by name, as pwsh does.</summary>
    public static PowerShell Cmdlet(string name)
    {
        var powerShell = PowerShell.Create();
        // AddStatement ends the import, so the named cmdlet runs as its own statement after the
        // module is loaded. Parameters the caller adds go to that cmdlet.
        powerShell.AddCommand("Import-Module").AddParameter("Name", typeof(GetLocaldevContextCmdlet).Assembly.Location);
        return powerShell.AddStatement().AddCommand(name);
    }

    public static string StartMoto(params (string Name, string Value)[] environment)
    {
        var port = FreePort();
        StartServer(port, "aws", new[] { "-H", "127.0.0.1", "-p", port.ToString() }, environment);
        return $"http://127.0.0.1:{port}";
    }

    public static Process StartServer(int port, string stub, params string[] arguments)
        => StartServer(port, stub, arguments, Array.Empty<(string, string)>());

    public static Process StartServer(int port, string stub, string[] arguments, (string Name, string Value)[] environment)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(Stubs, stub), arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var (name, value) in environment)
        {
            // These variables reach only the started server, for example a different
            // MOTO_ACCOUNT_ID.
            startInfo.Environment[name] = value;
        }

        var process = Process.Start(startInfo)!;
        // Output is read asynchronously with no handler, so a chatty server never blocks on a full
        // pipe.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // The process is registered before the wait, so Dispose kills it even if it never starts
        // listening.
        lock (Processes)
        {
            Processes.Add(process);
        }

        // Polls every 200 ms for up to 60 seconds until a TCP connect to the port succeeds. If the
        // process exits, the wait ends early and the exception below is thrown.
        for (var deadline = DateTime.Now.AddSeconds(60); DateTime.Now < deadline && !process.HasExited; Thread.Sleep(200))
        {
            using var client = new TcpClient();
            try
            {
                client.Connect(IPAddress.Loopback, port);
                return process;
            }
            catch (SocketException)
            {
            }
        }

        throw new InvalidOperationException($"stubs/{stub} did not start on port {port}");
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Runs git in a folder as a committer named by the environment, with an optional commit date.</summary>
    public static void Git(string folder, string date, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo("git", arguments) { WorkingDirectory = folder, RedirectStandardError = true };
        foreach (var name in new[] { "GIT_AUTHOR_NAME", "GIT_COMMITTER_NAME", "GIT_AUTHOR_EMAIL", "GIT_COMMITTER_EMAIL" })
        {
            startInfo.Environment[name] = "tests@localhost";
        }

        if (date != null)
        {
            // A null date leaves git to use the current time.
            startInfo.Environment["GIT_AUTHOR_DATE"] = startInfo.Environment["GIT_COMMITTER_DATE"] = date;
        }

        using var process = Process.Start(startInfo)!;
        // Standard error is read to the end before WaitForExit so git cannot stall on a full pipe,
        // and its text goes into the assertion message.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"git {string.Join(' ', arguments)}: {error}");
    }

    private static string FindStubs()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs")))
        {
            directory = directory.Parent!;
        }

        return Path.Combine(directory.FullName, "stubs");
    }

    public void Dispose()
    {
        lock (Processes)
        {
            // Kills whole process trees so that children spawned by a stub stop too.
            Processes.ForEach(p => p.Kill(entireProcessTree: true));
        }

        Directory.Delete(Root, true);
    }
}
