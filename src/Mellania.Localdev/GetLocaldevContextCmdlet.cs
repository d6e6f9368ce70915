/*
 * Gathers a snapshot of the local developer workstation: paths, Windows administrator rights, VPN
 * status and whether the Redis port answers. The VPN and Redis probes run at the same time under
 * one cancellation source, so a single three-second wait bounds both before one result object is
 * written.
 */
using Mellania.Local.Devx;
using System.Management.Automation;
using System.Threading;
using System.Threading.Tasks;

namespace Mellania.Localdev
{
    [Cmdlet(VerbsCommon.Get, "LocaldevContext")]
    [OutputType(typeof(PSLocaldevContext))]
    public class GetLocaldevContextCmdlet : PSCmdlet
    {
        protected override void ProcessRecord()
        {
            using (var cancellationSource = new System.Threading.CancellationTokenSource())
            {
                var vpnTask = Workstation.IsVpnConnectedAsync(cancellationSource.Token);
                var redisTask = Workstation.TestNetConnectionAsync("cache-primary.example", StaticResource.RedisPortNumber, cancellationSource.Token);
                
                // WaitAll returns false if either probe is still unfinished after 3000 ms, and
                // cancelling then signals both probes through the shared token before their
                // results are read below.
                if (!Task.WaitAll(new[] { vpnTask, redisTask }, 3000))
                {
                    //cancel incase anything is still running - so we are not blocking
                    cancellationSource.Cancel();
                }
                
                WriteObject(new PSLocaldevContext
                {
                    CodePath = Workstation.CodePath,
                    MoboPath = Workstation.MoboPath,
                    IsWindowsAdministrator = Workstation.IsWindows && Workstation.IsWindowsAdministrator(),
                    IsVpnConnected = vpnTask.GetAwaiter().GetResult(),
                    RedisConnectionSuccessful = redisTask.GetAwaiter().GetResult()
                });
            }
        }
    }
}
