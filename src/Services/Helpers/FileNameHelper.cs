using System.IO;
using System.Linq;

namespace ElbeDor.Services.Helpers;

public static class FileNameHelper
{
    /// <summary>
    /// Очищає рядок від спеціальних символів, які заборонені у назвах файлів.
    /// Також замінює пробіли на підкреслення.
    /// </summary>
    public static string ToSafeFileName(this string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return "Document";

        // The extra characters make the result the same on every platform, since the invalid set
        // differs by OS.
        char[] invalidChars = Path.GetInvalidFileNameChars()
                                  .Concat(new[] { '/', '\\', '\"', '\'', ':', '*', '?', '<', '>', '|' })
                                  .ToArray();

        string safe = new string(input.Where(c => !invalidChars.Contains(c)).ToArray());

        // Замінюємо пробіли на нижні підкреслення
        safe = safe.Replace(" ", "_").Trim('_');

        return string.IsNullOrWhiteSpace(safe) ? "Document" : safe;
    }
}
