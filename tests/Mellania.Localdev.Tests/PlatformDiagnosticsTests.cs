/*
 * Checks two results of PlatformDiagnostics, AdminBuild and PlatformRepoAge, by shaping a platform
 * repository under the fixture's code path. The tests set the file ages of the Admin build outputs
 * and the date of the last git commit.
 */
using Mellania.Local.Devx.Diagnostics;
using Mellania.Local.Devx.Models;
using Xunit;

namespace Mellania.Localdev.Tests;

[Collection("Localdev")]
public class PlatformDiagnosticsTests
{
    private readonly string _platform;
    private readonly string _adminSource;

    public PlatformDiagnosticsTests(LocaldevFixture fixture)
    {
        _platform = Path.Combine(fixture.CodePath, "platform");
        _adminSource = Path.Combine(_platform, "Admin", "src");
        // xUnit makes a new instance per test, so the existence check creates the repository and
        // its first empty commit on main only once.
        if (!Directory.Exists(_platform))
        {
            Directory.CreateDirectory(_platform);
            LocaldevFixture.Git(_platform, null, "init", "-q", "-b", "main");
            LocaldevFixture.Git(_platform, null, "commit", "-q", "--allow-empty", "-m", "fresh");
        }
    }

    [Theory]
    [InlineData(0, DiagnosticResultCode.Success)]
    [InlineData(3, DiagnosticResultCode.Warning)]
    [InlineData(8, DiagnosticResultCode.Fail)]
    [InlineData(null, DiagnosticResultCode.Fail)]
    public async Task AdminBuild_GoesByTheAgeOfAdminDllAndRevManifest(int? daysOld, DiagnosticResultCode expected)
    {
        // Removed first so each case starts without the build outputs of a previous case. With no
        // age given, no files are written and Fail is expected.
        if (Directory.Exists(_adminSource)) Directory.Delete(_adminSource, true);
        if (daysOld.HasValue)
        {
            var bin = Directory.CreateDirectory(Path.Combine(_adminSource, "Admin", "bin", "Debug", "net10.0")).FullName;
            foreach (var file in new[] { Path.Combine(bin, "Admin.dll"), Path.Combine(_adminSource, "rev-manifest.json") })
            {
                File.WriteAllText(file, "built");
                // Admin.dll and rev-manifest.json get the same age, so each case tests a single
                // age, for example 3 days giving Warning and 8 days giving Fail.
                File.SetLastWriteTime(file, DateTime.Now.AddDays(-daysOld.Value));
            }
        }

        var results = await new PlatformDiagnostics().RunAsync();

        Assert.Equal(expected, results.Single(r => r.DiagnosticCode == "AdminBuild").ResultCode);
    }

    [Fact]
    public async Task PlatformRepoAge_WarnsWhenTheLastCommitIsOlderThanAWeek()
    {
        var results = await new PlatformDiagnostics().RunAsync();
        Assert.Equal(DiagnosticResultCode.Success, results.Single(r => r.DiagnosticCode == "PlatformRepoAge").ResultCode);

        // An empty commit dated ten days back, in ISO 8601 form with an offset, becomes the last
        // commit.
        LocaldevFixture.Git(_platform, DateTimeOffset.Now.AddDays(-10).ToString("yyyy-MM-ddTHH:mm:sszzz"), "commit", "-q", "--allow-empty", "-m", "old");
        try
        {
            results = await new PlatformDiagnostics().RunAsync();
            Assert.Equal(DiagnosticResultCode.Warning, results.Single(r => r.DiagnosticCode == "PlatformRepoAge").ResultCode);
        }
        finally
        {
            // A fresh commit afterwards keeps the last commit recent for later tests.
            LocaldevFixture.Git(_platform, null, "commit", "-q", "--allow-empty", "-m", "fresh");
        }
    }
}
