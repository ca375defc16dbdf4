using System.Runtime.InteropServices;

namespace Launcher.Infrastructure;

/// <summary>How this copy of the launcher was installed.</summary>
public static class LauncherDistributionContext
{
    private const int AppModelErrorNoPackage = 15700;

    /// <summary>
    /// True only on Windows when the process runs with a package identity (a Microsoft Store
    /// install); Store installs get protocols and updates from the package instead.
    /// </summary>
    public static bool IsMicrosoftStore { get; } = OperatingSystem.IsWindows() && HasPackageIdentity();

    private static bool HasPackageIdentity()
    {
        try
        {
            // With an empty buffer a packaged process gets ERROR_INSUFFICIENT_BUFFER, an unpackaged one
            // APPMODEL_ERROR_NO_PACKAGE.
            var length = 0;
            return GetCurrentPackageFullName(ref length, IntPtr.Zero) != AppModelErrorNoPackage;
        }
        catch (EntryPointNotFoundException)
        {
            // Windows versions before 8 have no packages.
            return false;
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, IntPtr packageFullName);
}
