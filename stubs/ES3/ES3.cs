// Replacement for the ES3 save library: the static entry points (not the library itself; see README).
using System;
using System.Collections.Generic;
using System.Text.Json;

/// <summary>
/// Saves values by key into JSON files under Application.persistentDataPath, encrypted with AES
/// when the settings ask for it.
/// </summary>
public static class ES3
{
    public enum Location
    {
        File
    }

    public enum Directory
    {
        PersistentDataPath
    }

    public enum EncryptionType
    {
        None,
        AES
    }

    public enum CompressionType
    {
        None
    }

    public enum Format
    {
        JSON
    }

    /// <summary>
    /// Nothing to prepare: there is no settings asset or type table to load, and types are read
    /// by reflection on first use.
    /// </summary>
    public static void Init()
    {
    }

    public static bool FileExists(string filePath)
    {
        return FileExists(new ES3Settings(filePath, null));
    }

    public static bool FileExists(ES3Settings settings)
    {
        return System.IO.File.Exists(settings.FullPath);
    }

    public static bool KeyExists(string key, string filePath)
    {
        return KeyExists(key, new ES3Settings(filePath, null));
    }

    /// <summary>
    /// A missing file has no keys; an unreadable one throws.
    /// </summary>
    public static bool KeyExists(string key, ES3Settings settings)
    {
        if (!FileExists(settings))
        {
            return false;
        }

        return ES3Storage.ReadFile(settings).ContainsKey(key);
    }

    public static T Load<T>(string key, string filePath)
    {
        return Load<T>(key, new ES3Settings(filePath, null));
    }

    /// <summary>
    /// Throws FileNotFoundException for a missing file and KeyNotFoundException for a missing key.
    /// </summary>
    public static T Load<T>(string key, ES3Settings settings)
    {
        Dictionary<string, JsonElement> data = ES3Storage.ReadFile(settings);
        if (!data.TryGetValue(key, out JsonElement value))
        {
            throw new KeyNotFoundException(
                "Key \"" + key + "\" was not found in file \"" + settings.FullPath + "\".");
        }

        return ES3Storage.FromElement<T>(value);
    }

    public static void Save<T>(string key, T value, string filePath)
    {
        Save(key, value, new ES3Settings(filePath, null));
    }

    /// <summary>
    /// Rewrites the whole file with the key set, keeping the other keys it already holds.
    /// </summary>
    public static void Save<T>(string key, T value, ES3Settings settings)
    {
        Dictionary<string, JsonElement> data = FileExists(settings)
            ? ES3Storage.ReadFile(settings)
            : new Dictionary<string, JsonElement>();
        data[key] = ES3Storage.ToElement(value);
        ES3Storage.WriteFile(settings, ES3Storage.Encode(data, settings, true));
    }

    /// <summary>
    /// Writes the bytes exactly as given; the settings supply only the path.
    /// </summary>
    public static void SaveRaw(byte[] bytes, ES3Settings settings)
    {
        ES3Storage.WriteFile(settings, bytes);
    }

    /// <summary>
    /// Returns the file's bytes as stored, without decrypting them.
    /// </summary>
    public static byte[] LoadRawBytes(ES3Settings settings)
    {
        return System.IO.File.ReadAllBytes(settings.FullPath);
    }

    /// <summary>
    /// Reads and decodes the whole file, so a wrong password or damaged content throws here.
    /// </summary>
    public static string[] GetKeys(ES3Settings settings)
    {
        Dictionary<string, JsonElement> data = ES3Storage.ReadFile(settings);
        string[] keys = new string[data.Count];
        data.Keys.CopyTo(keys, 0);
        return keys;
    }

    /// <summary>
    /// Names (not paths) of the files in the persistent data folder; none if it does not exist.
    /// </summary>
    public static string[] GetFiles()
    {
        string folder = UnityEngine.Application.persistentDataPath;
        if (string.IsNullOrEmpty(folder) || !System.IO.Directory.Exists(folder))
        {
            return Array.Empty<string>();
        }

        string[] files = System.IO.Directory.GetFiles(folder);
        for (int index = 0; index < files.Length; index++)
        {
            files[index] = System.IO.Path.GetFileName(files[index]);
        }

        Array.Sort(files, StringComparer.Ordinal);
        return files;
    }
}
