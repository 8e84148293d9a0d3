/*
 * Checks that both activation routes report an error and leave no licence behind.
 */
using App.Windowing;
using Xunit;

namespace OfficeTabs.Tests;

public class LicenseManagerTests
{
    [Fact]
    public async Task Activation_ComesBackWithAnErrorAndLeavesNoLicence()
    {
        var license = new LicenseManager(Directory.CreateTempSubdirectory().FullName);

        Assert.NotNull(await license.ActivateLicense("user@example.com"));
        Assert.NotNull(await license.ActivateWithKey("ABCD-1234", "user@example.com"));
        Assert.Null(license.CurrentLicense);
        Assert.False(license.HasActiveLicense());
        // Revalidation also reports no licence.
        Assert.False(await license.RevalidateAsync());
    }
}
