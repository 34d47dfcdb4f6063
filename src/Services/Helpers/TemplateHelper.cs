/*
 * Opens a named template, first from the app package under "Templates/". If that throws, it reads
 * the same relative path under the application base directory. The file is copied into a memory
 * stream rewound to the start, so the file handle closes at once. The caller owns and must dispose
 * the returned stream.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;

namespace ElbeDor.Services.Helpers;

public static class TemplateHelper
{
    public static async Task<Stream> GetTemplateStreamAsync(string templateFileName)
    {
        // 1. Спроба прочитати з пакету MAUI
        try
        {
            return await FileSystem.OpenAppPackageFileAsync("Templates/" + templateFileName);
        }
        catch
        {
            // 2. Резервний прямий пошук у файловій системі
            string fallbackPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Templates", templateFileName);
            if (File.Exists(fallbackPath))
            {
                MemoryStream ms = new MemoryStream();
                // FileShare.ReadWrite lets the copy succeed while another process holds the
                // template open for writing.
                using (FileStream fs = new FileStream(fallbackPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    await fs.CopyToAsync(ms);
                }
                ms.Position = 0;
                return ms;
            }
            
            throw new FileNotFoundException($"Шаблон {templateFileName} не знайдено!");
        }
    }
}
