/*
 * Reports whether an update install succeeded, with a message and an optional installer path.
 */
namespace QuateVel.App.Services;

public sealed record AppUpdateInstallResult(
    bool Success,
    string Message,
    string? InstallerPath);
