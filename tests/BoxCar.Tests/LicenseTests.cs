/*
 * Drives LicenseService with a state file in a fresh temp folder, MockLicenseApiClient and a clock
 * that returns _now. A test moves time forward by adding LicensePolicy spans to _now, and Status
 * reflects that clock when it is read, with no extra calls.
 */
using BoxCar.Core.Licensing;

namespace BoxCar.Tests;

public class LicenseTests
{
    /// <summary>
    /// The field is mutable so tests can advance time; the clock lambda reads it through this on
    /// each call.
    /// </summary>
    private DateTimeOffset _now = new(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);

    private LicenseService NewService() =>
        new(new LicenseStateStore(Path.Combine(Directory.CreateTempSubdirectory("lic").FullName, "license.json")),
            new MockLicenseApiClient(), () => _now);

    [Fact]
    public void Personal_needs_no_licence_and_commercial_starts_a_trial_that_nags_once_expired()
    {
        var license = NewService();
        license.SetUsageMode(UsageMode.Personal);
        Assert.Equal(LicenseStatus.NotApplicable, license.Status);

        license.SetUsageMode(UsageMode.Commercial);
        Assert.Equal(LicenseStatus.TrialActive, license.Status);
        Assert.False(license.ShouldNag);

        // Adding exactly TrialLength already expires the trial, so the boundary itself counts as
        // expired.
        _now += LicensePolicy.TrialLength;
        Assert.Equal(LicenseStatus.TrialExpired, license.Status);
        Assert.True(license.ShouldNag);

        // Switching away and back does not restart the trial.
        license.SetUsageMode(UsageMode.Personal);
        license.SetUsageMode(UsageMode.Commercial);
        Assert.Equal(LicenseStatus.TrialExpired, license.Status);
    }

    [Theory]
    [InlineData("  ", LicenseError.InvalidKey, "Enter a license key.")]
    [InlineData("DEV-LIMIT", LicenseError.ActivationLimitReached, "Activation limit reached.")]
    [InlineData("DEV-NET", LicenseError.Network, "Couldn't reach the license server.")]
    public async Task Activation_errors_leave_the_install_unlicensed(string key, LicenseError error, string message)
    {
        var license = NewService();
        var result = await license.ActivateAsync(key);
        Assert.Equal((false, error, message), (result.Success, result.Error, result.Message));
        Assert.Equal(LicenseStatus.NotApplicable, license.Status);
    }

    [Fact]
    public async Task Activation_licenses_the_install_until_the_offline_grace_runs_out()
    {
        var license = NewService();
        Assert.True((await license.ActivateAsync("DEV-OK")).Success);
        Assert.Equal(LicenseStatus.Licensed, license.Status);

        // Exactly OfflineGrace after activation, with no further call in between, the licence
        // counts as having run out of offline grace.
        _now += LicensePolicy.OfflineGrace;
        Assert.Equal(LicenseStatus.OfflineGraceExpired, license.Status);
    }
}
