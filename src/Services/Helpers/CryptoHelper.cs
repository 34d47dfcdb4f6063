using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;

namespace ElbeDor.Services.Helpers;

public static class CryptoHelper
{
    // Константний префікс для безпечної ідентифікації зашифрованого рядка в базі
    private const string EncryptedPrefix = "ENCRYPTED:";
    
    // Унікальний ключ для зберігання в захищеному сховищі пристрою
    private const string MasterKeyStorageKey = "ElbeDor_DeviceMasterKey_v2";

    /// <summary>
    /// Отримує або генерує 256-бітний (32 байти) унікальний ключ шифрування для цього пристрою.
    /// Ключ надійно зберігається у Android Keystore (Android), Keychain (iOS) або DPAPI (Windows).
    /// </summary>
    private static byte[] GetOrGenerateDeviceKey()
    {
        try
        {
            // Task.Run keeps the blocking wait off the caller's context, which could otherwise
            // deadlock on a UI thread.
            string savedKeyBase64 = Task.Run(async () =>
            {
                return await SecureStorage.Default.GetAsync(MasterKeyStorageKey);
            }).GetAwaiter().GetResult();

            // On first run, or after the stored value is cleared, a new key is made; data under an
            // earlier key then decrypts only through the legacy fallbacks.
            if (string.IsNullOrWhiteSpace(savedKeyBase64))
            {
                byte[] newKeyBytes = new byte[32]; // 256 біт
                using (var rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(newKeyBytes);
                }

                savedKeyBase64 = Convert.ToBase64String(newKeyBytes);

                // Зберігаємо згенерований ключ у сховище пристрою
                Task.Run(async () =>
                {
                    await SecureStorage.Default.SetAsync(MasterKeyStorageKey, savedKeyBase64);
                }).GetAwaiter().GetResult();
            }

            return Convert.FromBase64String(savedKeyBase64);
        }
        catch
        {
            // Резервний метод для платформ, де SecureStorage недоступний
            string fallbackKey = Preferences.Default.Get<string?>(MasterKeyStorageKey, null);
            if (string.IsNullOrWhiteSpace(fallbackKey))
            {
                byte[] newKeyBytes = new byte[32];
                using (var rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(newKeyBytes);
                }
                fallbackKey = Convert.ToBase64String(newKeyBytes);
                Preferences.Default.Set(MasterKeyStorageKey, fallbackKey);
            }
            return Convert.FromBase64String(fallbackKey);
        }
    }

    // Резервні ключі для читання даних, зашифрованих старими версіями
    private static byte[] DeriveLegacyMachineKey()
    {
        try
        {
            // Depends on machine and user names, so the key changes when either changes.
            string seed = Environment.MachineName + "_" + Environment.UserName + "<LEGACY_MACHINE_KEY_SALT>";
            return SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        }
        catch
        {
            return LegacyStaticKey;
        }
    }

    /// <summary>
    /// Static fields initialise in text order, so LegacyStaticKey is still null when
    /// DeriveLegacyMachineKey runs; its catch branch would return null.
    /// </summary>
    private static readonly byte[] DeviceBoundKey = GetOrGenerateDeviceKey();
    private static readonly byte[] LegacyStaticKey = SHA256.HashData(Encoding.UTF8.GetBytes("<LEGACY_STATIC_KEY_SEED>"));
    private static readonly byte[] LegacyMachineKey = DeriveLegacyMachineKey();

    /// <summary>
    /// Шифрує звичайний текст з використанням AES-256. Повертає рядок з префіксом ENCRYPTED:
    /// </summary>
    public static string Encrypt(string plainText)
    {
        // Blank input becomes an empty string, not ciphertext.
        if (string.IsNullOrWhiteSpace(plainText)) return string.Empty;
        
        // Якщо рядок вже зашифрований, не будемо його подвійно шифрувати
        if (plainText.StartsWith(EncryptedPrefix, StringComparison.Ordinal))
            return plainText;

        using Aes aes = Aes.Create();
        aes.Key = DeviceBoundKey;
        // A fresh random IV per call means the same text encrypts differently each time.
        aes.GenerateIV();

        using MemoryStream ms = new();
        // Записуємо вектор ініціалізації (IV) на початок потоку для дешифрування
        ms.Write(aes.IV, 0, aes.IV.Length);

        using ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
        using (CryptoStream cs = new(ms, encryptor, CryptoStreamMode.Write))
        using (StreamWriter sw = new(cs, Encoding.UTF8))
        {
            sw.Write(plainText);
        }

        // Layout: prefix, then Base64 of a 16-byte IV followed by the ciphertext.
        return EncryptedPrefix + Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>
    /// Дешифрує рядок. Перевіряє наявність префікса ENCRYPTED:.
    /// Якщо дешифрування неможливе, повертає рядок як є.
    /// </summary>
    public static string Decrypt(string cipherText)
    {
        if (string.IsNullOrWhiteSpace(cipherText)) return string.Empty;

        string base64Cipher = cipherText;
        // Input without the prefix is still tried as Base64, to read older values.
        if (cipherText.StartsWith(EncryptedPrefix, StringComparison.Ordinal))
        {
            base64Cipher = cipherText.Substring(EncryptedPrefix.Length);
        }

        // Спроба 1: З унікальним ключем пристрою
        try
        {
            // A wrong key usually fails on padding and moves on to the next key, but can rarely
            // yield garbage text without failing.
            return DecryptWithKey(base64Cipher, DeviceBoundKey);
        }
        catch { }

        // Спроба 2: З legacy-ключем, прив'язаним до машини ПК
        try
        {
            return DecryptWithKey(base64Cipher, LegacyMachineKey);
        }
        catch { }

        // Спроба 3: Зі стандартним статичним ключем
        try
        {
            return DecryptWithKey(base64Cipher, LegacyStaticKey);
        }
        catch { }

        // Якщо дешифрування неможливе, повертаємо вихідний текст (мабуть, незашифрований)
        return cipherText;
    }

    private static string DecryptWithKey(string base64Cipher, byte[] key)
    {
        byte[] fullCipher = Convert.FromBase64String(base64Cipher);
        
        // Перші 16 байтів — це вектор ініціалізації (IV)
        if (fullCipher.Length < 16) throw new CryptographicException();

        byte[] iv = new byte[16];
        byte[] cipher = new byte[fullCipher.Length - 16];

        Buffer.BlockCopy(fullCipher, 0, iv, 0, 16);
        Buffer.BlockCopy(fullCipher, 16, cipher, 0, cipher.Length);

        using Aes aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;

        using ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
        using MemoryStream ms = new(cipher);
        using CryptoStream cs = new(ms, decryptor, CryptoStreamMode.Read);
        using StreamReader sr = new(cs, Encoding.UTF8);

        return sr.ReadToEnd();
    }
}
