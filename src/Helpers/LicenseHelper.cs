// Stand-in for the licence check: the licence server can't be had, so this always refuses. It
// reports no licence, no days remaining and the licence type "None".
namespace WinSnapper.Helpers;

public static class LicenseHelper
{
    public static bool IsLicensed(out int daysRemaining, out string licenseType)
    {
        daysRemaining = 0;
        licenseType = "None";
        return false;
    }
}
