/*
 * Contract for launching Tower job templates, polling a job's status and fetching its text output;
 * every call takes the secret used to authenticate.
 */
using Mellania.Local.Devx.Models;
using System.Threading.Tasks;

namespace Mellania.Local.Devx.Tower
{
    public interface ITowerClient
    {
        Task<int> LaunchGetServicesJobAsync(string odes, string secret);
        Task<int> LaunchGetWebAppsJobAsync(string odes, string secret);
        Task<TowerJobStatus> GetJobStatusAsync(int jobId, string secret);
        Task<string> GetJobOutputAsync(int jobId, string secret);
    }
}
