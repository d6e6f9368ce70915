/*
 * Produces two diagnostics for a local platform checkout: whether the Admin app's build outputs
 * exist and are recent, and whether the platform repo's last commit is recent. RunAsync runs the
 * Admin check first and then the repo check, and returns both results in that order.
 */
using Mellania.Local.Devx.Models;

namespace Mellania.Local.Devx.Diagnostics
{
    public class PlatformDiagnostics : IPlatformDiagnostics
    {
        public enum PlatformDiagnosticCode
        {
            AdminBuild,
            PlatformRepoAge
        }

        /// <summary>
        /// Build artifacts older than 2 days give a warning and older than 7 days a failure; a last
        /// commit more than 7 days old gives a warning.
        /// </summary>
        private static readonly TimeSpan BuildArtifactsWarnTimeSpan = TimeSpan.FromDays(2);
        private static readonly TimeSpan BuildArtifactsErrorTimeSpan = TimeSpan.FromDays(7);
        private static readonly TimeSpan PlatformRepoOutOfDateTimeSpan = TimeSpan.FromDays(7);


        public async Task<IEnumerable<DiagnosticResult>> RunAsync(CancellationToken cancellationToken = default)
        {
            var results = new List<DiagnosticResult>();

            results.Add(RunAdminDiagnostics());
            results.Add(await RunPlatformRepoLastCommitCheck());

            return results;
        }

        /// <summary>
        /// Both the .NET dll and the JS rev-manifest must exist, and the older of the two decides
        /// the result. For example, a dll 3 days old with a manifest 1 day old gives Warning, and
        /// either one over 7 days gives Fail. Ages are measured in local time on both sides.
        /// </summary>
        private DiagnosticResult RunAdminDiagnostics()
        {
            var lastDotnetBuildTime = DotnetBuild.GetLastBuildDateTime("Admin", "platform/Admin/src");
            var lastJSBuildTime = JSBuild.GetRevManifestLastModifyDateTime("platform/Admin/src");

            var result = new DiagnosticResult()
            {
                DiagnosticCode = PlatformDiagnosticCode.AdminBuild.ToString(),
            };
            if (!lastDotnetBuildTime.HasValue || !lastJSBuildTime.HasValue)
            {
                result.ResultCode = DiagnosticResultCode.Fail;
                result.Message = "Admin build artifacts are missing. To ensure Admin will work correctly, use 'mellania build Admin'.";
            }
            else if (DateTime.Now.Subtract(lastDotnetBuildTime.Value) > BuildArtifactsErrorTimeSpan || DateTime.Now.Subtract(lastJSBuildTime.Value) > BuildArtifactsErrorTimeSpan)
            {
                result.ResultCode = DiagnosticResultCode.Fail;
                result.Message = $"Admin build artifacts are older than {BuildArtifactsErrorTimeSpan.Days} days. To ensure Admin will work correctly, use 'mellania build Admin'.";
            }
            else if (DateTime.Now.Subtract(lastDotnetBuildTime.Value) > BuildArtifactsWarnTimeSpan || DateTime.Now.Subtract(lastJSBuildTime.Value) > BuildArtifactsWarnTimeSpan)
            {
                result.ResultCode = DiagnosticResultCode.Warning;
                result.Message = $"Admin build artifacts are older than {BuildArtifactsWarnTimeSpan.Days} days. To ensure Admin will work correctly, use 'mellania build Admin'.";
            }
            else
            {
                result.ResultCode = DiagnosticResultCode.Success;
                result.Message = "Admin build artifacts look relatively current.";
            }

            return result;
        }


        /// <summary>
        /// Measures the time from the repo's last commit to now. TimeSpan.Days truncates, so 9.8
        /// days prints as 9 days old. This check yields only Warning or Success, never Fail.
        /// </summary>
        private async Task<DiagnosticResult> RunPlatformRepoLastCommitCheck()
        {
            var platformRepoPath = Path.Combine(Workstation.CodePath, "platform");

            var result = new DiagnosticResult()
            {
                DiagnosticCode = PlatformDiagnosticCode.PlatformRepoAge.ToString(),
            };

            var lastCommitDate = await GitCli.GitLastCommitDateAsync(platformRepoPath);
            var timeSpan = DateTimeOffset.Now - lastCommitDate;
            if (timeSpan > PlatformRepoOutOfDateTimeSpan)
            {
                result.ResultCode = DiagnosticResultCode.Warning;
                result.Message = $"The {platformRepoPath} repository is {timeSpan.Days} days old. To ensure you're working with the latest code use 'mellania ff'.";
            }
            else
            {
                result.ResultCode = DiagnosticResultCode.Success;
                result.Message = $"The {platformRepoPath} repository looks relatively current (last commit within last {PlatformRepoOutOfDateTimeSpan.Days} days).";
            }

            return result;
        }
    }
}
