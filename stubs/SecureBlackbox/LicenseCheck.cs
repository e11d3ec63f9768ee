// Stand-in for the licence check of the commercial nsoftware SecureBlackbox library (not served by
// NuGet). There is no runtime licence key here, so every key is refused the way the library
// reports an invalid licence, and nothing behind the check runs.
namespace nsoftware.SecureBlackbox;

internal static class LicenseCheck
{
    public const int InvalidLicenseCode = 1;

    public static void Check(string? runtimeLicense, string component)
    {
        throw new SecureBlackboxDCAuthException(InvalidLicenseCode,
            $"{component}: the runtime license is not valid (RuntimeLicense \"{runtimeLicense}\").");
    }
}
