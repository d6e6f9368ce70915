/*
 * Checks that the current AWS session uses an account listed in AwsSts's known environments and
 * that the account's environment is dev, reporting one diagnostic result. RunAsync runs that
 * single check through an AwsSts client, which the public constructor creates and the internal one
 * accepts; Dispose releases the client.
 */
using Mellania.Local.Devx.Models;

namespace Mellania.Local.Devx.Diagnostics
{
    public class AwsAuthDiagnostics : IAwsAuthDiagnostics
    {
        public enum AwsAuthDiagnosticCode
        {
            ValidAwsSession
        }

        private AwsSts _awsSts;

        public AwsAuthDiagnostics() : this(new AwsSts())
        {
            
        }

        internal AwsAuthDiagnostics(AwsSts awsSts)
        {
            _awsSts = awsSts;
        }

        public async Task<IEnumerable<DiagnosticResult>> RunAsync(CancellationToken cancellationToken = default)
        {
            var results = new List<DiagnosticResult>();
            results.Add(await CheckSessionAccountIdAsync(_awsSts, cancellationToken));
            return results;
        }

        /// <summary>
        /// An unknown account id gives Fail, and so does a non-dev environment. Any exception also
        /// gives Fail, including SingleOrDefault finding more than one environment with the same
        /// id. Only a dev match gives Success.
        /// </summary>
        private async Task<DiagnosticResult> CheckSessionAccountIdAsync(AwsSts awsSts, CancellationToken cancellationToken = default)
        {
            var result = new DiagnosticResult()
            {
                DiagnosticCode = AwsAuthDiagnosticCode.ValidAwsSession.ToString()
            };

            try
            {
                var accountId = await awsSts.GetCallerIdentityAccountIdAsync(cancellationToken);
                var mellania = AwsSts.MellaniaAwsEnvironments.SingleOrDefault(x => x.AccountId == accountId);
                if (mellania == null)
                {
                    result.ResultCode = DiagnosticResultCode.Fail;
                    result.Message = $"Detected current AWS session using unknown account Id {accountId}. {Environment.NewLine}Refer to https://wiki.example/LDE/How+to+Authenticate+to+AWS";
                    return result;
                }

                if (mellania.EnvironmentName != "dev")
                {
                    result.ResultCode = DiagnosticResultCode.Fail;
                    result.Message = $"Detected current AWS session using environment other than dev. account Id {accountId}. {Environment.NewLine}Refer to https://wiki.example/LDE/How+to+Authenticate+to+AWS";
                    return result;
                }

                result.ResultCode = DiagnosticResultCode.Success;
                result.Message = $"Detected valid AWS session for LocalDev.";
                return result;
            }
            catch(Exception ex)
            {
                result.ResultCode = DiagnosticResultCode.Fail;
                result.Message = $"There was a problem while checking for an active AWS session. {ex.Message}.{Environment.NewLine}Use 'mellania aws localdev'.";
                return result;
            }
        }

        /// <summary>
        /// Nulls the field after disposing, so later calls skip the dispose.
        /// </summary>
        public void Dispose()
        {
            if (_awsSts != null)
            {
                _awsSts.Dispose();
                _awsSts = null;
            }
        }
    }
}
