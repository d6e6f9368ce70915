/*
 * Exercises the audit-log and AWS parts of the module against the moto server and environment that
 * LocaldevFixture provides. It covers Publish-AuditEvent in test and debug modes, the details JSON
 * of an audit record, which records KinesisLogStream reports as failed, and the account check of
 * AwsAuthDiagnostics. Streams are created in moto by the tests themselves.
 */
using System.Collections;
using System.Text;
using Amazon.Kinesis;
using Amazon.Kinesis.Model;
using Mellania.Local.Devx;
using Mellania.Local.Devx.Diagnostics;
using Mellania.Local.Devx.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mellania.Localdev.Tests;

[Collection("Localdev")]
public class AwsTests
{
    private readonly LocaldevFixture _fixture;

    public AwsTests(LocaldevFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public void PublishAuditEvent_IsTest_WritesTheRecordsWithDetailsAndVpn()
    {
        // Both logs carry an app detail, and this one also sets vpn. The assertions below still
        // expect false on every record, so the value written does not come from the caller.
        var withVpn = Log("deploy");
        withVpn.EventDetails["vpn"] = "yes";
        using var powerShell = LocaldevFixture.Cmdlet("Publish-AuditEvent")
            .AddParameter("Log", new[] { Log("build"), withVpn }).AddParameter("IsTest", true);

        // With IsTest the cmdlet emits one object, the list of records it built, which is
        // unwrapped here and checked field by field.
        var records = ((IEnumerable<RedshiftLocaldevAuditLog>)Assert.Single(powerShell.Invoke()).BaseObject).ToList();

        Assert.Equal(2, records.Count);
        var record = records[0];
        Assert.Equal("build", record.Event_Name);
        Assert.Equal(1500, record.Elapsed_MS);
        var details = JObject.Parse(record.Details);
        Assert.Equal("Admin", (string)details["app"]);
        Assert.False((bool)details["vpn"]);
        Assert.False((bool)JObject.Parse(records[1].Details)["vpn"]);
    }

    [Fact]
    public void AuditLogDetails_CanBeAddedToAnEntryMadeWithoutDetails()
    {
        // Starts with no Details at all, so AddDetail must create the JSON object rather than need
        // one.
        var log = new RedshiftLocaldevAuditLog();
        log.AddDetail("app", "Admin");
        Assert.Equal("Admin", (string)JObject.Parse(log.Details)["app"]);
    }

    [Fact]
    public async Task KinesisLogStream_ReportsOnlyTheRecordsOfTheBatchThatThrew()
    {
        using var kinesis = new AmazonKinesisClient();
        await kinesis.CreateStreamAsync(new CreateStreamRequest { StreamName = "batches", ShardCount = 1 });
        using var stream = new KinesisLogStream<string>(new LogStreamingConfig<string>("batches", "us-east-1"), new SecondRequestFails());

        // With requests of at most 500 records, as Kinesis allows, 501 records make two requests.
        // The first carries 500 and succeeds, and the second carries only "500" and throws, so
        // that record alone should be reported as failed.
        var result = await stream.Send(Enumerable.Range(0, 501).Select(i => i.ToString()));

        Assert.Equal("500", Assert.Single(result.FailedLogObjects).LogObject);
    }

    private class SecondRequestFails : AmazonKinesisClient
    {
        /// <summary>
        /// Counts calls with Interlocked so the second request throws even if batches are sent
        /// concurrently.
        /// </summary>
        private int _requests;

        public override Task<PutRecordsResponse> PutRecordsAsync(PutRecordsRequest request, CancellationToken cancellationToken = default)
            => Interlocked.Increment(ref _requests) == 2 ? throw new AmazonKinesisException("connection reset") : base.PutRecordsAsync(request, cancellationToken);
    }

    [Fact]
    public async Task PublishAuditEvent_SendsToTheStream_AndReportsAMissingStreamOnDebug()
    {
        using var kinesis = new AmazonKinesisClient();
        const string stream = "logs-localdev-audit-dev";

        // The stream does not exist yet, so the single event fails and the debug stream reports a
        // failed count of one.
        Assert.Contains("Did not successfully send all audit log events.  failed count= 1", string.Join("\n", Publish(Log("missing"))));

        await kinesis.CreateStreamAsync(new CreateStreamRequest { StreamName = stream, ShardCount = 1 });
        Assert.DoesNotContain("Did not successfully send", string.Join("\n", Publish(Log("first"), Log("second"))));

        var iterator = await kinesis.GetShardIteratorAsync(new GetShardIteratorRequest
        {
            StreamName = stream, ShardId = "shardId-000000000000", ShardIteratorType = ShardIteratorType.TRIM_HORIZON
        });
        var response = await kinesis.GetRecordsAsync(new GetRecordsRequest { ShardIterator = iterator.ShardIterator });
        // Records come back as UTF-8 JSON with snake_case names, and details is itself a JSON
        // string that is parsed again below. Names are sorted because the order within the shard
        // is not asserted.
        var lines = response.Records.Select(r => JObject.Parse(Encoding.UTF8.GetString(r.Data.ToArray()))).ToList();
        Assert.Equal(new[] { "first", "second" }, lines.Select(l => (string)l["event_name"]).OrderBy(n => n));
        Assert.All(lines, l => Assert.Equal(1500, (int)l["elapsed_ms"]));
        Assert.All(lines, l => Assert.Equal("Admin", (string)JObject.Parse((string)l["details"])["app"]));
    }

    [Fact]
    public async Task AwsAuthDiagnostics_AcceptsOnlyTheDevAccount_AndFailsWhereStsCantBeReached()
    {
        Assert.Equal(DiagnosticResultCode.Success, (await RunAwsAuthDiagnostics(_fixture.AwsEndpoint)).ResultCode);

        // A second moto whose account id differs from the fixture's, which the diagnostic must
        // reject by id.
        var otherAccount = LocaldevFixture.StartMoto(("MOTO_ACCOUNT_ID", "210987654321"));
        var unknown = await RunAwsAuthDiagnostics(otherAccount);
        Assert.Equal(DiagnosticResultCode.Fail, unknown.ResultCode);
        Assert.StartsWith("Detected current AWS session using unknown account Id 210987654321.", unknown.Message);

        // A port just found free with nothing listening, so the STS call cannot connect.
        var unreachable = await RunAwsAuthDiagnostics($"http://127.0.0.1:{LocaldevFixture.FreePort()}");
        Assert.Equal(DiagnosticResultCode.Fail, unreachable.ResultCode);
        Assert.StartsWith("There was a problem while checking for an active AWS session.", unreachable.Message);
    }

    private static async Task<DiagnosticResult> RunAwsAuthDiagnostics(string endpoint)
    {
        // AWS_ENDPOINT_URL is process-wide, so the old value is restored in finally and later
        // tests in the collection still reach the fixture's moto.
        var original = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL");
        Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", endpoint);
        try
        {
            using var diagnostics = new AwsAuthDiagnostics();
            return Assert.Single(await diagnostics.RunAsync());
        }
        finally
        {
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", original);
        }
    }

    private static IEnumerable<string> Publish(params PSLocaldevAuditLog[] logs)
    {
        using var powerShell = LocaldevFixture.Cmdlet("Publish-AuditEvent").AddParameter("Log", logs).AddParameter("Debug");
        powerShell.Invoke();
        return powerShell.Streams.Debug.Select(d => d.Message);
    }

    /// <summary>
    /// Every log has an elapsed time of 1500 ms and an app detail of Admin, which the tests above
    /// look for in the output.
    /// </summary>
    private static PSLocaldevAuditLog Log(string eventName) => new()
    {
        EventName = eventName,
        EventDate = DateTime.Now,
        ElapsedMS = 1500,
        EventDetails = new Hashtable { { "app", "Admin" } }
    };
}
