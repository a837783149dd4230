/*
 * Sets a window's icon from resources embedded in the app, preferring the .ico over the PNG logo,
 * and finds loose asset files on disk. The two helpers share no state.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Platform;

namespace QuateVel.App;

internal static class Branding
{
    private static readonly Uri IconUri = new("avares://QUATEVEL/Assets/app-icon.ico");
    private static readonly Uri LogoUri = new("avares://QUATEVEL/Assets/quatevel-logo.png");

    public static void ApplyWindowIcon(Window window)
    {
        // Any exception while loading leaves the window's icon unchanged, because nothing is
        // rethrown.
        try
        {
            // Falls back to the logo when the icon is absent, and to null when neither exists.
            var iconUri = AssetLoader.Exists(IconUri)
                ? IconUri
                : AssetLoader.Exists(LogoUri)
                    ? LogoUri
                    : null;

            if (iconUri is null)
            {
                return;
            }

            using var stream = AssetLoader.Open(iconUri);
            window.Icon = new WindowIcon(stream);
        }
        catch
        {
        }
    }

    public static string? FindOptionalAsset(params string[] fileNames)
    {
        // Checks Assets beside the base directory first, then Assets three levels above it.
        var candidateRoots = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Assets"),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "Assets")),
        };

        // Root order wins over name order, since every name is tried in the first root before the
        // second. Returns null when nothing matches or no names are given.
        foreach (var root in candidateRoots)
        {
            foreach (var fileName in fileNames)
            {
                var candidate = Path.Combine(root, fileName);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        return null;
    }
}
