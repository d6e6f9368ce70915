/*
 * Wraps an STS client to read the account id of the identity currently calling AWS, and keeps a
 * static list that pairs an environment name with an account id. The parameterless constructor
 * builds a default client, and the other constructor accepts any implementation of the interface.
 * Dispose releases the client and clears the field, so the account lookup has to run before
 * Dispose.
 */
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;

namespace Mellania.Local.Devx
{
    internal class AwsSts : IDisposable
    {
        internal static readonly List<MellaniaAwsEnvironment> MellaniaAwsEnvironments =
            new List<MellaniaAwsEnvironment> {new MellaniaAwsEnvironment
            {
                AccountId = "123456789012",
                EnvironmentName = "dev"
            }};

        private IAmazonSecurityTokenService? _stsService;

        internal AwsSts() : this(new AmazonSecurityTokenServiceClient())
        {
        }

        internal AwsSts(IAmazonSecurityTokenService amazonSecurityTokenService)
        {
            _stsService = amazonSecurityTokenService;
        }

        internal async Task<string?> GetCallerIdentityAccountIdAsync(CancellationToken cancellationToken = default)
        {
            var response = await _stsService!.GetCallerIdentityAsync(new GetCallerIdentityRequest(), cancellationToken);
            return response.Account;
        }

        public void Dispose()
        {
            // Repeated Dispose calls do nothing, because the field is null after the first call.
            if (_stsService == null) return;
            _stsService.Dispose();
            _stsService = null;
        }
    }

    internal class MellaniaAwsEnvironment
    {
        public string? EnvironmentName { get; set; }

        public string? AccountId { get; set; }
    }
}
