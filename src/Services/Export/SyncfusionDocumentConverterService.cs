/*
 * ConvertDocxToPdf and ConvertXlsxToPdf both go through Convert. It checks that the source exists,
 * runs soffice --convert-to pdf into a temporary folder while holding a process-wide lock, and
 * waits up to two minutes. It then moves the produced PDF to the target path. The temporary folder
 * is deleted on success and on failure.
 */
using System.Diagnostics;

namespace ElbeDor.Services.Export;

/// <summary>
/// Converts .docx and .xlsx files to PDF with LibreOffice run headless (soffice on PATH). One
/// conversion runs at a time, on a private LibreOffice profile, into a fresh folder per call.
/// </summary>
public class SyncfusionDocumentConverterService : IDocumentConverterService
{
    private static readonly object ConvertLock = new();
    /// <summary>
    /// All calls reuse this one profile folder, and ConvertLock makes sure only one conversion uses
    /// it at a time.
    /// </summary>
    private static readonly string ProfileDir = Path.Combine(Path.GetTempPath(), "ElbeDor_LibreOffice_profile");

    public string ConvertDocxToPdf(string docxPath, string? outputPdfPath = null) => Convert(docxPath, outputPdfPath);

    public string ConvertXlsxToPdf(string xlsxPath, string? outputPdfPath = null) => Convert(xlsxPath, outputPdfPath);

    private static string Convert(string inputPath, string? outputPdfPath)
    {
        // LibreOffice exits with 0 even when it cannot load the source, so both ends are checked here.
        if (!File.Exists(inputPath))
            throw new FileNotFoundException($"Файл для конвертації в PDF не знайдено: {inputPath}", inputPath);

        // With no output path, the PDF goes next to the source: report.docx gives report.pdf.
        string target = outputPdfPath ?? Path.ChangeExtension(inputPath, ".pdf");
        // A fresh folder per call means the expected output file cannot be a leftover from an
        // earlier run.
        string outDir = Path.Combine(Path.GetTempPath(), "ElbeDor_pdf_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(outDir);
        try
        {
            lock (ConvertLock)
            {
                var psi = new ProcessStartInfo(FindSoffice()) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                // ArgumentList passes each item as a single argument, so paths with spaces need no
                // quoting. UserInstallation takes a file URI, which is why ProfileDir goes through
                // Uri.
                foreach (var arg in new[] { "--headless", "--norestore", "--nolockcheck", "-env:UserInstallation=" + new Uri(ProfileDir).AbsoluteUri,
                                            "--convert-to", "pdf", "--outdir", outDir, Path.GetFullPath(inputPath) })
                    psi.ArgumentList.Add(arg);

                using var process = Process.Start(psi)!;
                // Both output streams are read asynchronously, so the child cannot stall on a full
                // pipe while WaitForExit is waiting.
                _ = process.StandardOutput.ReadToEndAsync();
                var stderr = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(120_000))
                {
                    // Kill(true) ends the whole process tree before the timeout is reported.
                    process.Kill(true);
                    throw new TimeoutException($"Конвертація «{Path.GetFileName(inputPath)}» у PDF не завершилась за 2 хвилини.");
                }

                // LibreOffice names its output after the input's base name inside outDir.
                string produced = Path.Combine(outDir, Path.GetFileNameWithoutExtension(inputPath) + ".pdf");
                if (!File.Exists(produced))
                    throw new InvalidOperationException($"Не вдалося конвертувати «{Path.GetFileName(inputPath)}» у PDF. {stderr.Result.Trim()}");

                // Overwrites any existing file at the target path.
                File.Move(produced, target, true);
            }
            return target;
        }
        finally
        {
            // Errors during cleanup are swallowed, so they never replace the returned path or the
            // exception already thrown.
            try { Directory.Delete(outDir, true); } catch { }
        }
    }

    private static string FindSoffice()
    {
        // Takes the first match in PATH order, trying the three names in turn within each folder.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            foreach (var name in new[] { "soffice", "libreoffice", "soffice.exe" })
                if (File.Exists(Path.Combine(dir, name))) return Path.Combine(dir, name);

        throw new InvalidOperationException("Для створення PDF потрібен LibreOffice: встановіть його так, щоб soffice був доступний у PATH.");
    }
}
