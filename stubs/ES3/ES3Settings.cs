// Replacement for the ES3 save library: the settings of one save file (not the library itself; see README).
using System;
using System.IO;

/// <summary>
/// Where a save file lives and how its bytes are written. The defaults are a plain, indented JSON
/// file under the persistent data folder.
/// </summary>
public class ES3Settings : ICloneable
{
    public ES3.Location location = ES3.Location.File;
    public ES3.Directory directory = ES3.Directory.PersistentDataPath;
    public ES3.EncryptionType encryptionType = ES3.EncryptionType.None;
    public string encryptionPassword;
    public ES3.CompressionType compressionType = ES3.CompressionType.None;
    public ES3.Format format = ES3.Format.JSON;
    public bool prettyPrint = true;
    /// <summary>
    /// When set, ES3File.LoadRawBytes returns the bytes encrypted as a file would be written;
    /// otherwise it returns the plain JSON.
    /// </summary>
    public bool postprocessRawCachedData;

    private string path;

    /// <summary>
    /// Copies every setting from the given settings when there are any, then takes the path.
    /// </summary>
    public ES3Settings(string path, ES3Settings settings)
    {
        if (settings != null)
        {
            location = settings.location;
            directory = settings.directory;
            encryptionType = settings.encryptionType;
            encryptionPassword = settings.encryptionPassword;
            compressionType = settings.compressionType;
            format = settings.format;
            prettyPrint = settings.prettyPrint;
            postprocessRawCachedData = settings.postprocessRawCachedData;
        }

        this.path = path;
    }

    /// <summary>
    /// An absolute path is used as is; a relative one is under Application.persistentDataPath,
    /// read at each call so a host can move the data folder.
    /// </summary>
    public string FullPath
    {
        get
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("The save settings carry no file path.");
            }

            if (Path.IsPathRooted(path))
            {
                return path;
            }

            return Path.Combine(UnityEngine.Application.persistentDataPath, path);
        }
    }

    public object Clone()
    {
        return MemberwiseClone();
    }
}
