/*
 * Checks how OdeInventory turns the Tower inventory into per-ODE results and how failures surface
 * as TowerJobException. The TowerFixture class fixture depends on the AWS variables
 * LocaldevFixture sets, and it changes TOWER_HOST for the whole process. The wrong-secret test
 * swaps that variable and puts it back in finally.
 */
using Amazon.SimpleSystemsManagement;
using Amazon.SimpleSystemsManagement.Model;
using Mellania.Local.Devx.Ode;
using Mellania.Local.Devx.Tower;
using Xunit;

namespace Mellania.Localdev.Tests;

/// <summary>Puts the Tower secret into moto's SSM and starts stubs/tower over a two-ODE inventory, for TowerClient.</summary>
public sealed class TowerFixture
{
    /// <summary>
    /// Host names end with the ODE name. OnDemand01 has two services and one web app, and
    /// OnDemand02 has one service and no web apps; the assertions below rely on these counts.
    /// </summary>
    public const string Inventory = @"{""hosts"": [
  {""name"": ""app01-OnDemand01"", ""ip"": ""192.0.2.10"",
   ""services"": [{""ServiceName"": ""Orders"", ""DirectoryName"": ""D:\\Services\\OnDemand01\\Orders\\20261201.1"", ""DeployedDate"": ""2026-12-01T10:00:00""},
                {""ServiceName"": ""Billing"", ""DirectoryName"": ""D:\\Services\\OnDemand01\\Billing\\20261202.3"", ""DeployedDate"": ""2026-12-02T10:00:00""}],
   ""webapps"": [{""AppName"": ""Admin"", ""PhysicalPath"": ""D:\\Sites\\OnDemand01\\Admin\\20261203.2"", ""AppPool"": ""Admin"", ""AppPoolStatus"": ""Started""}]},
  {""name"": ""app01-OnDemand02"", ""ip"": ""192.0.2.11"",
   ""services"": [{""ServiceName"": ""Orders"", ""DirectoryName"": ""D:\\Services\\OnDemand02\\Orders\\20261204.1"", ""DeployedDate"": ""2026-12-04T10:00:00""}],
   ""webapps"": []}]}";

    public static string Start(string secret)
    {
        var inventory = Path.GetTempFileName();
        File.WriteAllText(inventory, Inventory);
        var port = LocaldevFixture.FreePort();
        // Tower is started with the secret it will accept, which must match the one stored in SSM.
        // A different one yields the 401 checked below.
        LocaldevFixture.StartServer(port, "tower", "--port", port.ToString(), "--inventory", inventory, "--secret", secret);
        File.Delete(inventory); // read by the stand-in before it listens
        return $"http://127.0.0.1:{port}";
    }

    public TowerFixture()
    {
        using var ssm = new AmazonSimpleSystemsManagementClient();
        // Overwrite lets the parameter be written again on a later run against the same moto. Wait
        // is used because constructors cannot await.
        ssm.PutParameterAsync(new PutParameterRequest
        {
            Name = "/tower/service-accounts/builder", Value = "tower-secret", Type = ParameterType.SecureString, Overwrite = true
        }).Wait();
        Environment.SetEnvironmentVariable("TOWER_HOST", Start("tower-secret"));
    }
}

[Collection("Localdev")]
public class OdeInventoryTests : IClassFixture<TowerFixture>
{
    private readonly OdeInventory _odeInventory = new(new TowerClient(), 100);

    /// <summary>
    /// The fixture parameter is unused, but taking it makes xUnit build TowerFixture, and so set
    /// TOWER_HOST, before this class's tests run.
    /// </summary>
    public OdeInventoryTests(TowerFixture tower)
    {
    }

    [Fact]
    public async Task GetMellaniaServicesAsync_ListsEachOdesServicesInOrder()
    {
        var odes = (await _odeInventory.GetMellaniaServicesAsync(new[] { "OnDemand01", "OnDemand02" })).ToList();

        // ODEs come back in the order they were requested, each matched to its host IP.
        Assert.Equal(new[] { "192.0.2.10", "192.0.2.11" }, odes.Select(o => o.IpAddress));
        // Billing comes before Orders, the reverse of the inventory's order. Each DeploymentId is
        // expected to be the last folder of that service's DirectoryName.
        Assert.Equal(new[] { "Billing", "Orders" }, odes[0].Services.Select(s => s.ServiceName));
        Assert.Equal(new[] { "OnDemand01", "OnDemand01" }, odes[0].Services.Select(s => s.OdeName));
        Assert.Equal(new[] { "20261202.3", "20261201.1" }, odes[0].Services.Select(s => s.DeploymentId));
        Assert.Equal("OnDemand02", Assert.Single(odes[1].Services).OdeName);
    }

    [Fact]
    public async Task GetMellaniaWebAppsAsync_ListsEachOdesWebApps()
    {
        var odes = (await _odeInventory.GetMellaniaWebAppsAsync(new[] { "OnDemand01", "OnDemand02" })).ToList();

        var webApp = Assert.Single(odes[0].WebApps);
        Assert.Equal(("Admin", "OnDemand01", "20261203.2", "Started"), (webApp.AppName, webApp.OdeName, webApp.DeploymentId, webApp.AppPoolStatus));
        // An ODE without web apps still appears, with an empty list.
        Assert.Empty(odes[1].WebApps);
    }

    [Fact]
    public async Task UnknownOdesAndAWrongSecret_EndInTowerJobExceptions()
    {
        var unknown = await Assert.ThrowsAsync<TowerJobException>(() => _odeInventory.GetMellaniaServicesAsync(new[] { "OnDemand99" }));
        Assert.EndsWith("The provided ODE(s) were not known.", unknown.Message);

        var towerHost = Environment.GetEnvironmentVariable("TOWER_HOST");
        Environment.SetEnvironmentVariable("TOWER_HOST", TowerFixture.Start("another-secret"));
        try
        {
            // Built after TOWER_HOST points at a tower started with a different secret from the
            // one in SSM.
            var odeInventory = new OdeInventory(new TowerClient(), 100);
            var wrongSecret = await Assert.ThrowsAsync<TowerJobException>(() => odeInventory.GetMellaniaWebAppsAsync(new[] { "OnDemand01" }));
            Assert.StartsWith("Tower job template has failed to launch.", wrongSecret.Message);
            Assert.Contains("401 (Unauthorized)", wrongSecret.Message);
            // Calling the job status endpoint directly surfaces the HTTP failure as
            // HttpRequestException rather than TowerJobException.
            await Assert.ThrowsAsync<HttpRequestException>(() => new TowerClient().GetJobStatusAsync(1, "tower-secret"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TOWER_HOST", towerHost);
        }
    }
}
