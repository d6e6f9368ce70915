// Example: runs the library's diagnostics and, given ODE names as arguments, the ODE inventory.
//   dotnet run --project examples/Mellania.Local.Devx.Example -- OnDemand01 OnDemand02
using Mellania.Local.Devx.Diagnostics;
using Mellania.Local.Devx.Ode;
using Mellania.Local.Devx.Tower;
using Newtonsoft.Json;

using var awsAuthDiagnostics = new AwsAuthDiagnostics();
foreach (IDiagnostics diagnostics in new IDiagnostics[] { new PlatformDiagnostics(), awsAuthDiagnostics })
{
    foreach (var result in await diagnostics.RunAsync())
    {
        Console.WriteLine($"{result.DiagnosticCode}: {result.ResultCode}. {result.Message}");
    }
}

if (args.Length > 0)
{
    var odeInventory = new OdeInventory(new TowerClient());
    Console.WriteLine(JsonConvert.SerializeObject(await odeInventory.GetMellaniaServicesAsync(args), Formatting.Indented));
    Console.WriteLine(JsonConvert.SerializeObject(await odeInventory.GetMellaniaWebAppsAsync(args), Formatting.Indented));
}
