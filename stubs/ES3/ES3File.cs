// Replacement for the ES3 save library: a save file held in memory (not the library itself; see README).
using System.Collections.Generic;
using System.Text.Json;

/// <summary>
/// Keys and values of one save file kept in memory; nothing is written to disk by this class.
/// </summary>
public class ES3File
{
    private readonly ES3Settings settings;
    private readonly Dictionary<string, JsonElement> data;

    /// <summary>
    /// Starts empty, or with the file's current content when syncWithFile is set and it exists.
    /// </summary>
    public ES3File(ES3Settings settings, bool syncWithFile)
    {
        this.settings = settings;
        data = syncWithFile && ES3.FileExists(settings)
            ? ES3Storage.ReadFile(settings)
            : new Dictionary<string, JsonElement>();
    }

    /// <summary>
    /// Decodes bytes as a file written with these settings would hold them (decrypting them when
    /// the settings ask for AES); a wrong password or damaged bytes throw.
    /// </summary>
    public ES3File(byte[] bytes, ES3Settings settings)
    {
        this.settings = settings;
        data = ES3Storage.Decode(bytes, settings);
    }

    public void Save<T>(string key, T value)
    {
        data[key] = ES3Storage.ToElement(value);
    }

    public T Load<T>(string key)
    {
        if (!data.TryGetValue(key, out JsonElement value))
        {
            throw new KeyNotFoundException("Key \"" + key + "\" was not found in this ES3File.");
        }

        return ES3Storage.FromElement<T>(value);
    }

    public bool KeyExists(string key)
    {
        return data.ContainsKey(key);
    }

    /// <summary>
    /// The file's bytes: encrypted only when the settings set postprocessRawCachedData.
    /// </summary>
    public byte[] LoadRawBytes()
    {
        return ES3Storage.Encode(data, settings, settings.postprocessRawCachedData);
    }
}
