namespace ElbeDor.Services.Export;

/// <summary>
/// Opens a generated file (docx, xlsx, pdf, zip) with the system's viewer through MAUI's Launcher.
/// </summary>
public static class FileLauncherService
{
    public static Task OpenAsync(string filePath, string? title = null) =>
        Launcher.Default.OpenAsync(new OpenFileRequest { Title = title, File = new ReadOnlyFile(filePath) });
}
