// Stand-in for the non-grid parts of Syncfusion Blazor the program calls: the string localizer interface the grid reads
// its texts from, AddSyncfusionBlazor, and Syncfusion.Licensing's SyncfusionLicenseProvider.
using System.Resources;
using Microsoft.Extensions.DependencyInjection;

namespace Syncfusion.Blazor
{
    public interface ISyncfusionStringLocalizer
    {
        string GetText(string key);
        ResourceManager ResourceManager { get; }
    }

    public static class SyncfusionBlazorServiceCollectionExtensions
    {
        // The grid needs no services of its own; it reads ISyncfusionStringLocalizer when the program registers one.
        public static IServiceCollection AddSyncfusionBlazor(this IServiceCollection services) => services;
    }
}

namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public static string? LicenseKey { get; private set; }
        public static void RegisterLicense(string licenseKey) => LicenseKey = licenseKey;
    }
}
