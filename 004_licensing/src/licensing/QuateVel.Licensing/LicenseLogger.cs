/*
 * Appends lines stamped with local time to the license log file, ignoring any exception raised
 * while writing.
 */
namespace QuateVel.Licensing;

internal static class LicenseLogger
{
    public static void Write(string message)
    {
        try
        {
            File.AppendAllText(
                LicensePaths.LicenseLogPath,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
