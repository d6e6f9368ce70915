/*
 * Judges an HTTP endpoint healthy from one GET: the status must be a success code, and an optional
 * check can also validate the body.
 */
namespace Mellania.Local.Devx.Diagnostics
{
    internal class Healthcheck
    {
        /// <summary>
        /// Overload that creates and disposes its own HttpClient for a single check.
        /// </summary>
        internal static async Task<bool> DoCheckAsync(string endpointUrl, Func<string, bool>? contentIsValidFunc = null, CancellationToken cancellationToken = default)
        {
            using (var client = new HttpClient())
                return await DoCheckAsync(endpointUrl, client, contentIsValidFunc, cancellationToken);
        }

        /// <summary>
        /// Returns false on any request exception or non-success status. Otherwise the body goes to
        /// contentIsValidFunc when one is given, and the method returns that verdict.
        /// </summary>
        internal static async Task<bool> DoCheckAsync(string endpointUrl, HttpClient client, Func<string, bool>? contentIsValidFunc = null, CancellationToken cancellationToken = default)
        {
            Logger.Info("Checking endpoint health: " + endpointUrl);

            var result = string.Empty;
            var successStatusCode = false;
            var contentIsValid = true; //default to valid if contentIsValidFunc isn't used

            try
            {
                var response = await client.GetAsync(endpointUrl, cancellationToken);
                successStatusCode = response.IsSuccessStatusCode;
                result = await response.Content.ReadAsStringAsync();
            }
            catch (Exception e)
            {
                Logger.Warn("Error checking Consul status. " + e.Message);
                return false;
            }

            //status code is our primary concern. terminate early if it indicates failure
            if (!successStatusCode)
                return false;

            //optional addititional validation via contentIsValidFunc if provided,
            //otherwise a healthy status code is considered valid
            if (contentIsValidFunc != null)
                contentIsValid = contentIsValidFunc.Invoke(result);

            // Logged only after a success status, since failures have already returned.
            if (!String.IsNullOrEmpty(result))
                Logger.Info("health check endpoint responded with: " + result);

            return successStatusCode && contentIsValid;
        }
    }
}
