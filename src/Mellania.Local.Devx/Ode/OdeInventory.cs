/*
 * Collects the services or web apps on hosts whose Name tag matches the given ODE names by
 * launching a Tower job. It polls the job status until it leaves pending or running, then polls
 * the job's stdout until a PLAY RECAP line appears, and parses one JSON block per host into an Ode
 * keyed by IP. Every Tower call passes the account that is read once from SSM and cached in
 * _ssmTowerAccount. A failed job goes to FailOnTowerJobError, which reads the ERROR! line from the
 * output and throws TowerJobException. The public methods log any exception and rethrow it.
 */
using System.Text.RegularExpressions;
using Amazon.SimpleSystemsManagement;
using Amazon.SimpleSystemsManagement.Model;
using Newtonsoft.Json;
using Mellania.Local.Devx.Models;
using Mellania.Local.Devx.Models.OdeModels;
using Mellania.Local.Devx.Tower;
using Polly;

namespace Mellania.Local.Devx.Ode;

public class OdeInventory : IOdeInventory
{
    private readonly ITowerClient _towerClient;
    /// <summary>
    /// Delay between attempts in all three polling loops; with the default 6000 ms, status polling
    /// can wait about 30 × 6 s, or 3 minutes.
    /// </summary>
    private readonly int _millisecondsToRetry;

    // Regex named groups
    private const string RegexMatchName_Content = "match_content";
    /// <summary>
    /// Group names used to pull out the per-host JSON and the error text; the IP group is read by
    /// its literal name, ip.
    /// </summary>
    private const string RegexMatchName_Error = "error_content";
    
    // SSM parameter paths
    private const string SSMAccountParameterName = "/tower/service-accounts/builder";

    // Regex group/capture
    // Matches all JSON (Non-greedy) + captures IP address
    private const string SuccessTowerJobContent_RegexMatch_JsonWithIp = "ok.*\\[(?'ip'.*)\\] =>.*(?'match_content'(?:.*\\n)*?)}\\r?\\n";
    private const string SuccessTowerJobContent_RegexMatch_RecapString = @"PLAY RECAP.*";

    // Regex group/capture
    private const string FailedTowerJobContent_RegexMatch = @"ERROR! (?'error_content'.*)";

    // Known Tower job issues
    private const string BadLimitInputError = "Specified hosts and/or --limit does not match any hosts";

    // Local cache
    private string _ssmTowerAccount;

    public OdeInventory(ITowerClient towerClient)
    {
        _towerClient = towerClient;
        _millisecondsToRetry = 6000;
    }

    /// <summary>
    /// Lets the caller choose the poll delay used by every retry loop.
    /// </summary>
    public OdeInventory(ITowerClient towerClient, int millisecondsForRetry)
    {
        _towerClient = towerClient;
        _millisecondsToRetry = millisecondsForRetry;
    }

    /// <summary>
    /// Reads the decrypted parameter on first use and returns the cached value after that. An
    /// exception from SSM leaves the cache null, so the next call tries again.
    /// </summary>
    public virtual async Task<string> GetTowerAccountAsync()
    {
        if (_ssmTowerAccount == null)
        {
            // The client uses the SDK's default credential and region lookup and is disposed after
            // the single request.
            using var ssmClient = new AmazonSimpleSystemsManagementClient();
            var result = await ssmClient.GetParameterAsync(new GetParameterRequest
            {
                Name = SSMAccountParameterName,
                WithDecryption = true
            });

            _ssmTowerAccount = result.Parameter.Value;
        }

        return _ssmTowerAccount;
    }

    /// <summary>
    /// The order is launch, wait for success, then parse output; an unknown ODE or a failed job
    /// comes back to the caller as a TowerJobException.
    /// </summary>
    public async Task<IEnumerable<Models.OdeModels.Ode>> GetMellaniaServicesAsync(IEnumerable<string> odes)
    {
        try
        {
            Logger.Info($"Started GetMellaniaServices(\"{string.Join(',', odes)}\")");

            Logger.Info("Secret decrypted, launching Tower job..");
            // Both arguments are awaited before the launch call, so an SSM failure stops here and
            // no job is started.
            var jobId = await _towerClient.LaunchGetServicesJobAsync(
                FormatOdes(odes),
                await GetTowerAccountAsync());
            Logger.Info($"Tower job ({jobId}) started!");

            var isJobCompleted = await EnsureSuccessfullyCompletedJob(jobId);
            if (!isJobCompleted)
                return Array.Empty<Models.OdeModels.Ode>();

            return await GetOdeServices(jobId);
        }
        catch (Exception ex)
        {
            Logger.ErrorException(ex.Message, ex);
            // throw; keeps the original stack trace after logging.
            throw;
        }
    }

    /// <summary>
    /// Same flow as GetMellaniaServicesAsync, but with the web-apps job and the web-app parser.
    /// </summary>
    public async Task<IEnumerable<Models.OdeModels.Ode>> GetMellaniaWebAppsAsync(IEnumerable<string> odes)
    {
        try
        {
            Logger.Info($"Started GetMellaniaWebApps(\"{string.Join(',', odes)}\")");

            Logger.Info("Secret decrypted, launching Tower job..");
            var jobId = await _towerClient.LaunchGetWebAppsJobAsync(
                FormatOdes(odes),
                await GetTowerAccountAsync());
            Logger.Info($"Tower job ({jobId}) started!");

            var isJobCompleted = await EnsureSuccessfullyCompletedJob(jobId);
            if (!isJobCompleted)
                return Array.Empty<Models.OdeModels.Ode>();

            return await GetOdeWebsites(jobId);
        }
        catch (Exception ex)
        {
            Logger.ErrorException(ex.Message, ex);
            throw;
        }
    }

    /// <summary>
    /// Turns each name into a wildcard tag pattern: ["A1", "B2"] becomes
    /// "tag_Name_*A1,tag_Name_*B2", and an empty list gives an empty string.
    /// </summary>
    private string FormatOdes(IEnumerable<string> odes)
    {
        return string.Join(',', odes
            .Select(o => $"tag_Name_*{o}"));
    }

    // Only covers (some) lifecycle states
    // https://docs.ansible.com/ansible-tower/latest/html/towerapi/api_ref.html#/Unified_Job_Templates/Unified_Job_Templates_unified_job_templates_read
    private async Task<bool> EnsureSuccessfullyCompletedJob(int jobId)
    {
        // Retries only on a result whose status is pending or running, up to 30 times after the
        // first call; exceptions are not retried here and pass straight to the fallback around
        // this policy.
        var jobRetryPolicy = Policy.HandleResult<TowerJobStatus>(t =>
            t.Status is ("pending" or "running"))
            .WaitAndRetryAsync(
                retryCount: 30,
                _ => TimeSpan.FromMilliseconds(_millisecondsToRetry),
                (_, _) =>
                {
                    Logger.Debug($"Waiting for job ({jobId}) to finish..");
                });

        // From outer to inner: a result with Success false after the retries runs
        // FailOnTowerJobError, which always throws. An exception from the status call is logged
        // and rethrown as a plain Exception. The innermost retry does the polling, so any status
        // that reaches the next check has Success true.
        var jobStatus = await
            Policy.HandleResult<TowerJobStatus>(t => t.Success == false).FallbackAsync(
                    new TowerJobStatus("", false), (_, _) => FailOnTowerJobError(jobId))
                .WrapAsync(
                    Policy<TowerJobStatus>.Handle<Exception>().FallbackAsync(new TowerJobStatus("", false),
                        (result, _) =>
                        {
                            Logger.ErrorException($"Failed when getting Tower job ({jobId}) status", result.Exception);
                            throw new Exception("Exception thrown when getting job status\r\n" + result.Exception.Message);
                        }))
                .WrapAsync(jobRetryPolicy)
                .ExecuteAsync(async () =>
                    await _towerClient.GetJobStatusAsync(jobId, await GetTowerAccountAsync()));

        // Reached with Success true but a status other than successful, such as one still running
        // once the 30 retries ran out.
        if (jobStatus.Status != "successful")
            throw new TowerJobException(jobId,
                $"The Tower job ({jobId}) was retried too many times without a successful response.");
        Logger.Info($"Tower job ({jobId}) has successfully completed");
        return true;
    }

    /// <summary>
    /// Polls the output up to five more times until an ERROR! line shows up, then always throws: a
    /// TowerJobException naming unknown ODEs when the error text reports unmatched hosts, otherwise
    /// one carrying the error text.
    /// </summary>
    private async Task<string> FailOnTowerJobError(int jobId)
    {
        var jobRetryPolicy = Policy.HandleResult<string>(content =>
                !Regex.IsMatch(content, FailedTowerJobContent_RegexMatch))
            .WaitAndRetryAsync(
                retryCount: 5,
                _ => TimeSpan.FromMilliseconds(_millisecondsToRetry),
                (_, _) =>
                {
                    Logger.Debug($"Waiting for Tower job ({jobId}) stdout..");
                });

        // If no ERROR! line appears within the retries, the last output is used anyway and the
        // error text below is null.
        var jobContent = await jobRetryPolicy
            .ExecuteAsync(async () => await _towerClient.GetJobOutputAsync(jobId, await GetTowerAccountAsync()));

        // Zero matches give null; two or more ERROR! lines make SingleOrDefault throw
        // InvalidOperationException.
        var jobCompleteContent = Regex.Matches(jobContent, FailedTowerJobContent_RegexMatch)
            .SingleOrDefault()
            ?.Groups?[RegexMatchName_Error]?.Value;

        if (jobCompleteContent != null && jobCompleteContent.Contains(BadLimitInputError))
        {
            Logger.Error($"Tower job ({jobId}) was completed unsuccessfully. The provided ODE(s) were not known.");
            throw new TowerJobException(jobId, "Tower job was completed unsuccessfully. The provided ODE(s) were not known.");
        }
        Logger.Error($"Tower job ({jobId}) was completed unsuccessfully due to an error: {jobCompleteContent}");
        throw new TowerJobException(jobId, "Tower job was completed unsuccessfully due to an error: " + jobCompleteContent);
    }

    /// <summary>
    /// Builds one Ode per matched host; GetRegexMatchedContent has already thrown if nothing
    /// matched.
    /// </summary>
    private async Task<IEnumerable<Models.OdeModels.Ode>> GetOdeWebsites(int jobId)
    {
        var odes = new List<Models.OdeModels.Ode>();

        var matches = await GetRegexMatchedContent(jobId);
        for (var i = 0; i < matches.Count; i++)
        {
            var match = matches[i];
            // Removing the key leaves the bare JSON array; the converter trims every string value,
            // and a JSON null result becomes an empty array.
            var webAppsInIp = JsonConvert.DeserializeObject<IEnumerable<WebApp>>(
                match?.Groups?[RegexMatchName_Content]?.Value.Replace("\"output.stdout\":", ""),
                new JsonTrimmingConverter()) ?? Array.Empty<WebApp>();

            // OrderBy is deferred, so the apps are sorted each time WebApps is enumerated,
            // including by the count below.
            odes.Add(new Models.OdeModels.Ode
            {
                IpAddress = match.Groups["ip"].Value,
                WebApps = webAppsInIp.OrderBy(x => x.AppName)
            });
        }

        Logger.Info(
            $"{odes.SelectMany(x => x.WebApps).Count()} Web Applications found in {odes.Count} ODEs");
        return odes;
    }

    private async Task<IEnumerable<Models.OdeModels.Ode>> GetOdeServices(int jobId)
    {
        var odes = new List<Models.OdeModels.Ode>();

        var matches = await GetRegexMatchedContent(jobId);

        if (!matches.Any())
        {
            throw new TowerJobException(jobId,
                $"The Tower job ({jobId}) has retried too many times trying to get the stdout of a successfully completed job.");
        }

        for (var i = 0; i < matches.Count; i++)
        {
            var match = matches[i];
            // Same parsing with the service_output.stdout key, sorted by ServiceName.
            var servicesInIp = JsonConvert.DeserializeObject<IEnumerable<Service>>(
                match?.Groups?[RegexMatchName_Content]?.Value.Replace("\"service_output.stdout\":", ""),
                new JsonTrimmingConverter()) ?? Array.Empty<Service>();

            odes.Add(new Models.OdeModels.Ode
            {
                IpAddress = match.Groups["ip"].Value,
                Services = servicesInIp.OrderBy(x => x.ServiceName)
            });
        }

        Logger.Info(
            $"{odes.SelectMany(x => x.Services).Count()} services found in {odes.Count} ODEs");
        return odes;
    }

    /// <summary>
    /// Polls the output until a PLAY RECAP line appears, retrying up to ten times; if the line
    /// never appears, the last output is still parsed.
    /// </summary>
    private async Task<MatchCollection> GetRegexMatchedContent(int jobId)
    {
        var jobRetryPolicy = Policy.HandleResult<string>(content =>
                !Regex.IsMatch(content, SuccessTowerJobContent_RegexMatch_RecapString))
            .WaitAndRetryAsync(
                // It can take 6 seconds (average) for stdout to write on each server
                // So we need a long retryCount so we don't fail the entire command on one ip
                retryCount: 10,
                _ => TimeSpan.FromMilliseconds(_millisecondsToRetry),
                (_, _) =>
                {
                    Logger.Debug($"Waiting for Tower job ({jobId}) stdout..");
                });
        // The fallback wraps the retry, so an exception in any attempt ends polling at once; the
        // empty fallback value is never returned because the handler throws.
        var jobContent = await Policy<string>.Handle<Exception>().FallbackAsync(string.Empty,
                (result, ctx) =>
                {
                    Logger.ErrorException($"Tower job ({jobId} failed due to an exception", result.Exception);
                    throw new TowerJobException(jobId,
                        $"Tower job has failed due to an exception:\r\n{result.Exception}");
                })
            .WrapAsync(jobRetryPolicy)
            .ExecuteAsync(async () => await _towerClient.GetJobOutputAsync(jobId, await GetTowerAccountAsync()));

        var jobMatchedContent = Regex.Matches(jobContent, SuccessTowerJobContent_RegexMatch_JsonWithIp);

        // Output with no host block ends in a TowerJobException rather than an empty list.
        if (!jobMatchedContent.Any())
        {
            throw new TowerJobException(jobId,
                $"The Tower job ({jobId}) has retried too many times trying to get the stdout of a successfully completed job.");
        }

        return jobMatchedContent;
    }
}
