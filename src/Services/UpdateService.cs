/*
 * Reports the running version and checks for, downloads and applies updates through Velopack from
 * one fixed update source, building a new UpdateManager for each call.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;

namespace ElbeDor.Services;

public class UpdateService
{
    private const string UpdateServerUrl = "https://updates.example/releases";

    public string CurrentVersion
    {
        get
        {
            var installedVersion = Velopack.Locators.VelopackLocator.Current?.CurrentlyInstalledVersion;
            if (installedVersion != null)
            {
                return installedVersion.ToString();
            }
            var assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
            return assemblyVersion is null ? "0.1.0" : $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}";
        }
    }

    public async Task<UpdateInfo?> CheckForUpdatesAsync()
    {
        try
        {
            var source = new SimpleWebSource(UpdateServerUrl);
            var mgr = new UpdateManager(source);

            // Returns null when not running from a Velopack install, when no newer release is
            // found, or when the check throws.
            if (!mgr.IsInstalled)
            {
                return null;
            }

            return await mgr.CheckForUpdatesAsync();
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task DownloadAndApplyAsync(UpdateInfo updateInfo, Action<int> progressCallback)
    {
        var source = new SimpleWebSource(UpdateServerUrl);
        var mgr = new UpdateManager(source);
        // Unlike the check, failures here propagate; the apply step then restarts the application.
        await mgr.DownloadUpdatesAsync(updateInfo, progressCallback);
        mgr.ApplyUpdatesAndRestart(updateInfo);
    }
}
