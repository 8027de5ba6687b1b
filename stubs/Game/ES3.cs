// Stand-in for the save library ES3 (Easy Save 3): a small key/value file store with an in-memory cache and optional AES.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine;

/// <summary>Where and how a file is stored. Relative paths are under Application.persistentDataPath.</summary>
public class ES3Settings
{
    public ES3.Location location = ES3.Location.File;
    public string path = "SaveFile.es3";
    public ES3.EncryptionType encryptionType = ES3.EncryptionType.None;
    public string encryptionPassword = "password";

    public ES3Settings() { }

    /// <summary>Settings from enum values (ES3.Location, ES3.EncryptionType); the others keep their defaults.</summary>
    public ES3Settings(params Enum[] enums)
    {
        foreach (Enum value in enums)
        {
            if (value is ES3.Location location) this.location = location;
            else if (value is ES3.EncryptionType encryption) encryptionType = encryption;
        }
    }

    public ES3Settings(string path, params Enum[] enums) : this(enums) { this.path = path; }

    public ES3Settings(string path, ES3.EncryptionType encryptionType, string encryptionPassword)
    {
        this.path = path;
        this.encryptionType = encryptionType;
        this.encryptionPassword = encryptionPassword;
    }

    public string FullPath => Path.IsPathRooted(path) ? path : Path.Combine(Application.persistentDataPath, path);
}

public static class ES3
{
    public enum Location { File, PlayerPrefs, InternalMS, Resources, Cache }
    public enum EncryptionType { None, AES }

    // Cached files: full path -> key -> serialized value.
    static readonly Dictionary<string, JsonObject> cache = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
    static readonly JsonSerializerOptions json = new JsonSerializerOptions { IncludeFields = true };

    public static void Save<T>(string key, T value, ES3Settings settings = null)
    {
        settings ??= new ES3Settings();
        // Every location except Cache reads and writes the file at FullPath in this stub, so
        // PlayerPrefs, InternalMS and Resources all behave like File; Easy Save 3 itself keeps
        // PlayerPrefs data in Unity's PlayerPrefs and reads Resources data from Unity's resources.
        JsonObject file = settings.location == Location.Cache ? CachedFile(settings, true) : ReadFile(settings) ?? new JsonObject();
        file[key] = new JsonObject { ["__type"] = typeof(T).FullName, ["value"] = JsonSerializer.SerializeToNode(value, json) };
        if (settings.location != Location.Cache) WriteFile(settings, file);
    }

    public static T Load<T>(string key, ES3Settings settings = null)
    {
        settings ??= new ES3Settings();
        JsonObject file = settings.location == Location.Cache ? CachedFile(settings, false) : ReadFile(settings);
        if (file == null) throw new FileNotFoundException("File \"" + settings.FullPath + "\" could not be found.");
        if (!(file[key] is JsonObject entry)) throw new KeyNotFoundException("Key \"" + key + "\" was not found in file \"" + settings.FullPath + "\".");
        return entry["value"].Deserialize<T>(json);
    }

    public static T Load<T>(string key, T defaultValue, ES3Settings settings) => KeyExists(key, settings) ? Load<T>(key, settings) : defaultValue;

    public static bool KeyExists(string key, ES3Settings settings = null)
    {
        settings ??= new ES3Settings();
        JsonObject file = settings.location == Location.Cache ? CachedFile(settings, false) : ReadFile(settings);
        return file != null && file.ContainsKey(key);
    }

    /// <summary>Writes the cached file to its path (creating the folder).</summary>
    public static void StoreCachedFile(ES3Settings settings)
    {
        if (!cache.TryGetValue(settings.FullPath, out JsonObject file)) throw new FileNotFoundException("No cached file for \"" + settings.FullPath + "\".");
        WriteFile(settings, file);
    }

    public static void ClearCache() => cache.Clear();

    static JsonObject CachedFile(ES3Settings settings, bool create)
    {
        string path = settings.FullPath;
        if (cache.TryGetValue(path, out JsonObject file)) return file;
        file = ReadFile(settings);
        if (file == null && !create) return null;
        return cache[path] = file ?? new JsonObject();
    }

    static JsonObject ReadFile(ES3Settings settings)
    {
        string path = settings.FullPath;
        if (!File.Exists(path)) return null;
        byte[] bytes = File.ReadAllBytes(path);
        if (bytes.Length == 0) return new JsonObject();
        if (settings.encryptionType == EncryptionType.AES) bytes = Decrypt(bytes, settings.encryptionPassword);
        return JsonNode.Parse(Encoding.UTF8.GetString(bytes)) as JsonObject ?? throw new FormatException("Not an ES3 file: " + path);
    }

    static void WriteFile(ES3Settings settings, JsonObject file)
    {
        string path = settings.FullPath;
        string folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        byte[] bytes = Encoding.UTF8.GetBytes(file.ToJsonString());
        if (settings.encryptionType == EncryptionType.AES) bytes = Encrypt(bytes, settings.encryptionPassword);
        File.WriteAllBytes(path, bytes);
    }

    // AES-128-CBC; the key comes from the password and a random 16-byte IV (PBKDF2, 100 iterations); the IV leads the file.
    static byte[] Encrypt(byte[] data, string password)
    {
        using Aes aes = Aes.Create();
        aes.GenerateIV();
        aes.Key = Rfc2898DeriveBytes.Pbkdf2(password ?? "", aes.IV, 100, HashAlgorithmName.SHA1, 16);
        byte[] cipher = aes.EncryptCbc(data, aes.IV);
        byte[] result = new byte[16 + cipher.Length];
        Buffer.BlockCopy(aes.IV, 0, result, 0, 16);
        Buffer.BlockCopy(cipher, 0, result, 16, cipher.Length);
        return result;
    }

    static byte[] Decrypt(byte[] data, string password)
    {
        if (data.Length < 32) throw new CryptographicException("Encrypted ES3 file is too short.");
        byte[] iv = new byte[16];
        Buffer.BlockCopy(data, 0, iv, 0, 16);
        using Aes aes = Aes.Create();
        aes.Key = Rfc2898DeriveBytes.Pbkdf2(password ?? "", iv, 100, HashAlgorithmName.SHA1, 16);
        return aes.DecryptCbc(new ReadOnlySpan<byte>(data, 16, data.Length - 16), iv);
    }
}
