/*
 * Talks to a local Consul agent in two ways. Leader status checks and recursive key-value deletes
 * go over HTTP against the base URL given to the constructor. Snapshot save and restore run
 * through docker exec inside the Consul container. A snapshot sits at one of two fixed paths under
 * /consul/data, chosen by the proxyOnly flag. Failures raise ConsulException with the command
 * output or HTTP status, and the instance owns and disposes its HttpClient.
 */
using Mellania.Local.Devx.Diagnostics;
using System.Net;

namespace Mellania.Local.Devx
{
    internal class Consul : IDisposable
    {
        private readonly HttpClient _consulHttpClient;
        private readonly string _consulUrl;

        public Consul(string consulUrl)
        {
            _consulUrl = consulUrl;
            _consulHttpClient = new HttpClient();
        }

        internal Task<bool> StatusCheckAsync(CancellationToken cancellationToken = default)
        {
            Logger.Info("Checking Consul status");
            return Healthcheck.DoCheckAsync($"{_consulUrl}/v1/status/leader",
                                                  _consulHttpClient,
                                                  s =>
                                                  {
                                                      return TryParseIPEndPoint(s.Replace("\"", ""), out _);
                                                  },
                                                  cancellationToken);
        }

        internal async Task SaveSnapshotAsync(bool proxyOnly, CancellationToken cancellationToken = default)
        {
            var result = await DockerCli.ExecAsync(StaticResource.ConsulContainerName, "consul",
                new[] { "snapshot", "save", proxyOnly ? "/consul/data/proxy.snap" : "/consul/data/local.snap" },
                cancellationToken);

            if (!result.Success)
            {
                throw new ConsulException($"snapshot failed. {string.Join(".  ", result.Output)}");
            }
        }

        internal async Task RestoreSnapshotAsync(bool proxyOnly, CancellationToken cancellationToken = default)
        {
            // The data directory is listed first, so a missing snapshot gives a specific error
            // before any restore is tried.
            var lsResult = await DockerCli.ExecAsync(StaticResource.ConsulContainerName, "ls", new[] { "/consul/data" },
                cancellationToken);

            if (!lsResult.Success)
            {
                throw new ConsulException($"ls /consul/data failed. {string.Join(".  ", lsResult.Output)}");
            }

            // Each output entry is compared exactly against the file name, so a partial or
            // differently cased name does not count.
            if (proxyOnly && !lsResult.Output.Any(x => x.Equals("proxy.snap")))
            {
                throw new ConsulException("proxyonly snapshot not found");
            }

            if (!proxyOnly && !lsResult.Output.Any(x => x.Equals("local.snap")))
            {
                throw new ConsulException("full local snapshot not found");
            }

            var result = await DockerCli.ExecAsync(StaticResource.ConsulContainerName, "consul",
                new[] { "snapshot", "restore", proxyOnly ? "/consul/data/proxy.snap" : "/consul/data/local.snap" },
                cancellationToken);

            if (!result.Success)
            {
                throw new ConsulException($"consul restore failed.  {result}");
            }
        }

        internal async Task DeleteKvRecursiveAsync(string configPath, CancellationToken cancellationToken = default)
        {
            Logger.Info("Deleting Consul kv " + configPath);
            // recurse=true removes every key under configPath as well as the key itself, and any
            // non-success status throws.
            var result = await _consulHttpClient.DeleteAsync($"{_consulUrl}/v1/kv/{configPath}" + "?recurse=true", cancellationToken);
            if (!result.IsSuccessStatusCode)
            {
                throw new ConsulException($"consul kv delete failed.  {configPath}.  result: {result.StatusCode}");
            }
        }

        internal static bool TryParseIPEndPoint(string s, out IPEndPoint? result)
        {
            result = null;
            if (string.IsNullOrEmpty(s)) return false;

            var split = s.Split(':');
            if (split.Length == 2 &&
                IPAddress.TryParse(split[0], out IPAddress address) &&
                int.TryParse(split[1], out int port))
            {
                result = new IPEndPoint(address, port);
                return true;
            }
            return false;
        }

        public void Dispose()
        {
            _consulHttpClient.Dispose();
        }
    }

    public class ConsulException : Exception
    {
        public ConsulException(string message) : base(message)
        {
        }
    }
}
