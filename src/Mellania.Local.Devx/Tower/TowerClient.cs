/*
 * Talks to a Tower REST API over one shared HttpClient whose base address comes from TOWER_HOST or
 * a fallback host. The two launch methods post a run value to fixed job templates and return the
 * new job's id. Callers then pass that id to GetJobStatusAsync to poll and to GetJobOutputAsync to
 * read the plain-text stdout. Each request carries its own Basic authorization header built from a
 * fixed service-account name and the caller's secret, so the shared client holds no credentials.
 */
using Newtonsoft.Json;
using Mellania.Local.Devx.Models;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Mellania.Local.Devx.Tower
{
    public class TowerClient : ITowerClient
    {
        private const string ServiceAccountUsername = "builder-svc-acct";

        private const string TowerUrl_LaunchGetServices = "api/v2/job_templates/658/launch/";
        private const string TowerUrl_LaunchGetWebsites = "api/v2/job_templates/667/launch/";

        /// <summary>
        /// One client per TowerClient instance; the relative paths used below resolve against the
        /// BaseAddress set in the constructor.
        /// </summary>
        private readonly HttpClient _client = new HttpClient();

        public TowerClient()
        {
            _client.DefaultRequestHeaders.Clear();
            _client.BaseAddress = new Uri(Environment.GetEnvironmentVariable("TOWER_HOST") ?? "https://tower.build.example");
        }

        public async Task<int> LaunchGetServicesJobAsync(string odes, string secret)
        {
            return await LaunchTowerJobAsync(TowerUrl_LaunchGetServices, odes, secret);
        }

        public async Task<int> LaunchGetWebAppsJobAsync(string odes, string secret)
        {
            return await LaunchTowerJobAsync(TowerUrl_LaunchGetWebsites, odes, secret);
        }

        private async Task<int> LaunchTowerJobAsync(string url, string odes, string secret)
        {
            // The body is the JSON object {"run": odes}, sent as UTF-8 bytes.
            var content = new ByteArrayContent(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { run = odes })));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            var request = CreateRequest(HttpMethod.Post, url, secret, content);
            try
            {
                var response = await _client.SendAsync(request);
                response.EnsureSuccessStatusCode();
                // The id field of the launch response becomes the job id; a body without a usable
                // id throws here and is reported as a launch failure below.
                dynamic responseObject = JsonConvert.DeserializeObject<object>(await response.Content.ReadAsStringAsync());
                return (int)responseObject.id;
            }
            catch (Exception e)
            {
                // Prefers the inner exception's message when there is one. Every failure, whether
                // HTTP or parsing, surfaces as TowerJobException with job id -1, since no job id
                // exists yet.
                var message = e?.InnerException?.Message ?? e.Message;
                Logger.Error(message);
                throw new TowerJobException(-1, $"Tower job template has failed to launch.\r\n{message}");
            }
        }

        public async Task<TowerJobStatus> GetJobStatusAsync(int jobId, string secret)
        {
            var url = $"api/v2/jobs/{jobId}/";
            var request = CreateRequest(HttpMethod.Get, url, secret);
            var response = await _client.SendAsync(request);
            dynamic responseObject = JsonConvert.DeserializeObject<object>(await response.Content.ReadAsStringAsync());

            // This check runs before EnsureSuccessStatusCode so that a missing job raises
            // TowerJobException carrying its id instead of a generic HTTP error; it matches "Not
            // found" anywhere in the serialized body.
            if (responseObject.ToString().Contains("Not found"))
            {
                Logger.Error($"Tower job ({jobId}) was not found");
                throw new TowerJobException(jobId, $"Tower job ({jobId}) could not be found in Tower.");
            }

            response.EnsureSuccessStatusCode();
            string status = responseObject.status;
            // The success flag is the negation of the job's failed field.
            return new TowerJobStatus(status, !(bool)responseObject?.failed);
        }

        public async Task<string> GetJobOutputAsync(int jobId, string secret)
        {
            var url = $"api/v2/jobs/{jobId}/stdout/?format=txt";
            var request = CreateRequest(HttpMethod.Get, url, secret);
            var response = await _client.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Authorization is "Basic " plus base64 of "username:secret", built fresh for each
        /// request.
        /// </summary>
        private HttpRequestMessage CreateRequest(HttpMethod method, string requestUri, string secret, HttpContent content = null)
            => new HttpRequestMessage(method, requestUri)
            {
                Content = content,
                Headers = { Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.Default.GetBytes($"{ServiceAccountUsername}:{secret}"))) }
            };
    }
}
