/*
 * Runs Update-MellaniaConfig end to end against the fixture's Consul server and a small
 * configuration repository under the code path. Each test starts with no .localdev or .docker-stub
 * folder in HOME and an empty Consul key store. It then checks the returned UpdateConfigResult,
 * the keys in Consul through its HTTP API, the token-replaced files and the snapshot saved between
 * runs. The repository is built only once, and tests that move its branch or an environment
 * variable restore them in finally.
 */
using System.Management.Automation;
using Mellania.Local.Devx.Config;
using Mellania.Local.Devx.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mellania.Localdev.Tests;

[Collection("Localdev")]
public class UpdateMellaniaConfigTests
{
    /// <summary>
    /// #{ConsulHostname} is a token the cmdlet fills in, and ${var.environment} is a Terraform
    /// variable expected to become local. The datacenter key therefore lands under
    /// configuration/cluster/local/.
    /// </summary>
    private const string ClusterConfig = @"terraform {
  required_version = ""~> 0.13.5""
}

provider ""consul"" {
  address = ""#{ConsulHostname}""
  scheme  = ""https""
}

resource ""consul_key_prefix"" ""cluster"" {
  path_prefix = ""configuration/cluster/${var.environment}/""
  subkeys = {
    ""datacenter"" = ""dc1""
  }
}";

    /// <summary>
    /// #{SqlServer} is filled from the cmdlet's SqlServer parameter, both here and in
    /// files/connection.txt.
    /// </summary>
    private const string OrdersConfig = @"provider ""consul"" {
  address = ""#{ConsulHostname}""
  scheme  = ""https""
}

resource ""consul_key_prefix"" ""orders"" {
  path_prefix = ""configuration/platform/orders/""
  subkeys = {
    ""environment"" = ""${var.environment}""
    ""sql_server""  = ""#{SqlServer}""
  }
}";

    private readonly LocaldevFixture _fixture;
    private readonly HttpClient _consul;
    private readonly string _configuration;

    public UpdateMellaniaConfigTests(LocaldevFixture fixture)
    {
        _fixture = fixture;
        _consul = new HttpClient { BaseAddress = new Uri(fixture.ConsulUrl) };
        _configuration = Path.Combine(fixture.CodePath, "configuration");
        if (!Directory.Exists(_configuration))
        {
            WriteFile("LocalDev/consul/cluster-config/main.tf", ClusterConfig);
            WriteFile("orders/terraform/main.tf", OrdersConfig);
            WriteFile("orders/terraform/files/connection.txt", "Server=#{SqlServer}");
            // Lists the folders to apply, relative to the code path, and the report expects one
            // entry for each.
            WriteFile("LocalDev/consul/service-config-dirs.txt", "configuration/LocalDev/consul/cluster-config\nconfiguration/orders/terraform\n");
            LocaldevFixture.Git(_configuration, null, "init", "-q", "-b", "main");
            LocaldevFixture.Git(_configuration, null, "add", "-A");
            LocaldevFixture.Git(_configuration, null, "commit", "-q", "-m", "configuration");
            // Tests whose history lacks this commit, as on the orphan branch below, get a
            // missing-prerequisites error.
            LocaldevFixture.Git(_configuration, null, "tag", "4314073");
        }

        // every test starts from a machine that has never run the update
        foreach (var folder in new[] { ".localdev", ".docker-stub" })
        {
            if (Directory.Exists(Path.Combine(fixture.Home, folder))) Directory.Delete(Path.Combine(fixture.Home, folder), true);
        }

        // Deletes all keys recursively, using Result because constructors cannot await.
        _consul.DeleteAsync("v1/kv/?recurse=true").Result.EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task FirstRunAppliesEachFolder_SecondRunRestoresTheSnapshotAndChangesNothing()
    {
        var first = Update(("SqlServer", "sql01"));

        Assert.False(first.Errors);
        Assert.Equal("local", first.Workspace);
        // Report entries are told apart by the last segment of their Path.
        Assert.Equal(new[] { "consul", "orders" }, first.Report.Select(r => Path.GetFileName(r.Path)).OrderBy(n => n));
        Assert.All(first.Report, r => Assert.Equal(ConsulApplyResultCode.Ok, r.ApplyResult));
        Assert.Equal("sql01", await Key("configuration/platform/orders/sql_server"));
        Assert.Equal("local", await Key("configuration/platform/orders/environment"));
        Assert.Equal("dc1", await Key("configuration/cluster/local/datacenter"));
        var orders = first.Report.Single(r => Path.GetFileName(r.Path) == "orders").Path;
        // The orders entry's folder holds files/connection.txt with the token already replaced by
        // the SqlServer value.
        Assert.Equal("Server=sql01", File.ReadAllText(Path.Combine(orders, "files", "connection.txt")).Trim());
        Assert.True(File.Exists(Path.Combine(_fixture.Home, ".docker-stub", "consul-server1", "consul", "data", "local.snap")));

        // Clearing Consul before the second run shows the keys come back from the saved snapshot:
        // both folders report NoChange, yet sql_server is set again.
        await _consul.DeleteAsync("v1/kv/?recurse=true");
        var second = Update(("SqlServer", "sql01"));

        Assert.All(second.Report, r => Assert.Equal(ConsulApplyResultCode.NoChange, r.ApplyResult));
        Assert.Equal(2, second.Report.Count);
        Assert.Equal("sql01", await Key("configuration/platform/orders/sql_server"));
    }

    [Fact]
    public async Task ForceRefresh_DeletesKeysThatAlreadyExist_AndAppliesAgain()
    {
        await _consul.PutAsync("v1/kv/configuration/platform/orders/stale", new StringContent("old"));

        // Paths limits the run to the orders folder, and ForceRefresh deletes the stale key under
        // its prefix before applying again.
        var result = Update(("ForceRefresh", true), ("SqlServer", "sql02"), ("Paths", new List<string> { "configuration/orders/terraform" }));

        Assert.False(result.Errors);
        Assert.All(result.Report, r => Assert.Equal(ConsulApplyResultCode.Ok, r.ApplyResult));
        Assert.Equal("sql02", await Key("configuration/platform/orders/sql_server"));
        Assert.Null(await Key("configuration/platform/orders/stale"));
    }

    [Fact]
    public void WithoutTheRequiredConfigurationCommit_OnlyProxyOnlyRuns()
    {
        // An orphan branch keeps the files but drops the history that holds the tagged commit.
        LocaldevFixture.Git(_configuration, null, "checkout", "-q", "--orphan", "outdated");
        LocaldevFixture.Git(_configuration, null, "commit", "-q", "-m", "outdated");
        try
        {
            using var powerShell = LocaldevFixture.Cmdlet("Update-MellaniaConfig");
            powerShell.Invoke();
            Assert.StartsWith("Prerequisites missing: current configuration repo.", Assert.Single(powerShell.Streams.Error).Exception.Message);

            // ProxyOnly still runs without that commit, using the localproxy workspace.
            var proxy = Update(("ProxyOnly", true));
            Assert.Equal("localproxy", proxy.Workspace);
            Assert.False(proxy.Errors);
            Assert.Equal(2, proxy.Report.Count);
        }
        finally
        {
            LocaldevFixture.Git(_configuration, null, "checkout", "-q", "main");
        }
    }

    [Fact]
    public void SnapshotFailures_WarnWithTheCommandsOutput()
    {
        var notAFolder = Path.Combine(_fixture.Root, "consul-data");
        // A plain file where a folder is expected makes mkdir fail, so both the restore and the
        // save warn with the command's output.
        File.WriteAllText(notAFolder, "");
        Environment.SetEnvironmentVariable("DOCKER_CONSUL_DATA", notAFolder);
        try
        {
            using var powerShell = LocaldevFixture.Cmdlet("Update-MellaniaConfig");
            powerShell.Invoke();
            var warnings = powerShell.Streams.Warning.Select(w => w.Message).ToList();
            Assert.Contains(warnings, w => w.StartsWith("error restoring consul snapshot.  ls /consul/data failed. mkdir: cannot create directory"));
            Assert.Contains(warnings, w => w.StartsWith("error saving consul snapshot.  snapshot failed. mkdir: cannot create directory"));
        }
        finally
        {
            // Clearing the variable keeps later tests off the broken path.
            Environment.SetEnvironmentVariable("DOCKER_CONSUL_DATA", null);
        }
    }

    private static UpdateConfigResult Update(params (string Name, object Value)[] parameters)
    {
        using var powerShell = LocaldevFixture.Cmdlet("Update-MellaniaConfig");
        foreach (var (name, value) in parameters)
        {
            // Switches are passed as true, and each parameter goes to the cmdlet statement that
            // Cmdlet returned.
            powerShell.AddParameter(name, value);
        }

        var output = powerShell.Invoke();
        // Any error record fails the helper, and exactly one UpdateConfigResult is expected.
        Assert.Empty(powerShell.Streams.Error);
        return (UpdateConfigResult)Assert.Single(output).BaseObject;
    }

    private async Task<string> Key(string key)
    {
        // Consul answers a read with a JSON array whose Value is base64. A missing key gives a
        // non-success status, and null is returned here.
        var response = await _consul.GetAsync("v1/kv/" + key);
        if (!response.IsSuccessStatusCode) return null;
        var value = (string)JArray.Parse(await response.Content.ReadAsStringAsync())[0]["Value"];
        return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(value));
    }

    private void WriteFile(string relativePath, string text)
    {
        var path = Path.Combine(_configuration, relativePath);
        // Creates parent folders so nested paths can be written before git init.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }
}
