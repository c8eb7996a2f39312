// Replacement for the ES3 save library: file bytes, JSON values and AES (not the library itself; see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

/// <summary>
/// A save file is one JSON object, key -> value. With AES the file is
/// [16-byte salt][16-byte IV][AES-CBC ciphertext of that JSON], the key being PBKDF2-SHA256 of the
/// settings' password with the salt.
/// </summary>
internal static class ES3Storage
{
    private const int SaltSize = 16;
    private const int IvSize = 16;
    private const int KeySize = 32;
    private const int KeyIterations = 10000;
    private const int MaxCachedKeys = 64;

    private static readonly JsonSerializerOptions ValueOptions = CreateValueOptions();

    // The game reads one file many times in a row; deriving its key once per salt keeps that cheap.
    private static readonly object KeyCacheGate = new object();
    private static readonly Dictionary<string, byte[]> KeyCache = new Dictionary<string, byte[]>();

    public static Dictionary<string, JsonElement> ReadFile(ES3Settings settings)
    {
        string path = settings.FullPath;
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("File \"" + path + "\" could not be found.", path);
        }

        return Decode(File.ReadAllBytes(path), settings);
    }

    /// <summary>
    /// Writes to a ".tmp" beside the file, then moves it over the file, so a save that stops
    /// half-way leaves the previous file whole.
    /// </summary>
    public static void WriteFile(ES3Settings settings, byte[] bytes)
    {
        if (bytes == null)
        {
            throw new ArgumentNullException(nameof(bytes));
        }

        string path = settings.FullPath;
        string folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        string temporaryPath = path + ".tmp";
        File.WriteAllBytes(temporaryPath, bytes);
        File.Move(temporaryPath, path, true);
    }

    /// <summary>
    /// An empty file holds no keys. Decryption failures throw CryptographicException, content that
    /// is not a JSON object throws FormatException.
    /// </summary>
    public static Dictionary<string, JsonElement> Decode(byte[] bytes, ES3Settings settings)
    {
        if (bytes == null)
        {
            throw new ArgumentNullException(nameof(bytes));
        }

        Dictionary<string, JsonElement> data = new Dictionary<string, JsonElement>();
        if (bytes.Length == 0)
        {
            return data;
        }

        byte[] json = settings.encryptionType == ES3.EncryptionType.AES
            ? Decrypt(bytes, settings.encryptionPassword)
            : bytes;
        try
        {
            using (JsonDocument document = JsonDocument.Parse(json))
            {
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    throw new FormatException("The save file does not hold a JSON object.");
                }

                foreach (JsonProperty property in document.RootElement.EnumerateObject())
                {
                    data[property.Name] = property.Value.Clone();
                }
            }
        }
        catch (JsonException exception)
        {
            throw new FormatException("The save file is not valid JSON: " + exception.Message, exception);
        }

        return data;
    }

    public static byte[] Encode(Dictionary<string, JsonElement> data, ES3Settings settings, bool applyEncryption)
    {
        byte[] json;
        using (MemoryStream stream = new MemoryStream())
        {
            JsonWriterOptions writerOptions = new JsonWriterOptions { Indented = settings.prettyPrint };
            using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, writerOptions))
            {
                writer.WriteStartObject();
                foreach (KeyValuePair<string, JsonElement> entry in data)
                {
                    writer.WritePropertyName(entry.Key);
                    entry.Value.WriteTo(writer);
                }

                writer.WriteEndObject();
            }

            json = stream.ToArray();
        }

        if (applyEncryption && settings.encryptionType == ES3.EncryptionType.AES)
        {
            return Encrypt(json, settings.encryptionPassword);
        }

        return json;
    }

    public static JsonElement ToElement<T>(T value)
    {
        return JsonSerializer.SerializeToElement(value, ValueOptions);
    }

    public static T FromElement<T>(JsonElement element)
    {
        try
        {
            return element.Deserialize<T>(ValueOptions);
        }
        catch (JsonException exception)
        {
            throw new FormatException(
                "The saved value could not be read as " + typeof(T).Name + ": " + exception.Message, exception);
        }
    }

    private static byte[] Encrypt(byte[] plain, string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
        byte[] iv = RandomNumberGenerator.GetBytes(IvSize);
        using (Aes aes = Aes.Create())
        {
            aes.Key = DeriveKey(password, salt);
            byte[] cipher = aes.EncryptCbc(plain, iv, PaddingMode.PKCS7);
            byte[] result = new byte[SaltSize + IvSize + cipher.Length];
            Buffer.BlockCopy(salt, 0, result, 0, SaltSize);
            Buffer.BlockCopy(iv, 0, result, SaltSize, IvSize);
            Buffer.BlockCopy(cipher, 0, result, SaltSize + IvSize, cipher.Length);
            return result;
        }
    }

    /// <summary>
    /// A wrong password shows as bad padding (CryptographicException) or, rarely, as bytes that
    /// do not parse, which Decode reports.
    /// </summary>
    private static byte[] Decrypt(byte[] bytes, string password)
    {
        int cipherLength = bytes.Length - SaltSize - IvSize;
        if (cipherLength <= 0 || cipherLength % 16 != 0)
        {
            throw new CryptographicException("The data is not an encrypted save file.");
        }

        byte[] salt = new byte[SaltSize];
        byte[] iv = new byte[IvSize];
        Buffer.BlockCopy(bytes, 0, salt, 0, SaltSize);
        Buffer.BlockCopy(bytes, SaltSize, iv, 0, IvSize);
        using (Aes aes = Aes.Create())
        {
            aes.Key = DeriveKey(password, salt);
            ReadOnlySpan<byte> cipher = new ReadOnlySpan<byte>(bytes, SaltSize + IvSize, cipherLength);
            return aes.DecryptCbc(cipher, iv, PaddingMode.PKCS7);
        }
    }

    private static byte[] DeriveKey(string password, byte[] salt)
    {
        if (string.IsNullOrEmpty(password))
        {
            throw new CryptographicException("AES encryption needs an encryption password in the settings.");
        }

        string cacheKey = Convert.ToBase64String(salt) + "\n" + password;
        lock (KeyCacheGate)
        {
            if (KeyCache.TryGetValue(cacheKey, out byte[] cached))
            {
                return cached;
            }
        }

        byte[] key = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password), salt, KeyIterations, HashAlgorithmName.SHA256, KeySize);
        lock (KeyCacheGate)
        {
            if (KeyCache.Count >= MaxCachedKeys)
            {
                KeyCache.Clear();
            }

            KeyCache[cacheKey] = key;
        }

        return key;
    }

    /// <summary>
    /// Field-based, as Unity serializers are: public fields and [SerializeField] private fields,
    /// public properties with a setter or an auto-property backing field; readonly fields and
    /// [NonSerialized] fields are left out. Floats keep NaN and infinities.
    /// </summary>
    private static JsonSerializerOptions CreateValueOptions()
    {
        DefaultJsonTypeInfoResolver resolver = new DefaultJsonTypeInfoResolver();
        resolver.Modifiers.Add(ApplySerializedMembers);
        return new JsonSerializerOptions
        {
            IncludeFields = true,
            IgnoreReadOnlyFields = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            MaxDepth = 256,
            TypeInfoResolver = resolver
        };
    }

    private static void ApplySerializedMembers(JsonTypeInfo typeInfo)
    {
        if (typeInfo.Kind != JsonTypeInfoKind.Object)
        {
            return;
        }

        HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
        for (int index = typeInfo.Properties.Count - 1; index >= 0; index--)
        {
            JsonPropertyInfo property = typeInfo.Properties[index];
            if (property.AttributeProvider is FieldInfo field && field.IsDefined(typeof(NonSerializedAttribute), false))
            {
                typeInfo.Properties.RemoveAt(index);
                continue;
            }

            if (property.AttributeProvider is PropertyInfo propertyMember && property.Set == null)
            {
                // A get-only auto-property (as on readonly structs) is restored through its
                // backing field; a computed property is not stored at all.
                FieldInfo backingField = propertyMember.DeclaringType.GetField(
                    "<" + propertyMember.Name + ">k__BackingField",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (backingField == null)
                {
                    typeInfo.Properties.RemoveAt(index);
                    continue;
                }

                property.Set = backingField.SetValue;
            }

            names.Add(property.Name);
        }

        for (Type type = typeInfo.Type; type != null && type != typeof(object); type = type.BaseType)
        {
            FieldInfo[] fields = type.GetFields(
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            for (int index = 0; index < fields.Length; index++)
            {
                FieldInfo field = fields[index];
                if (field.IsInitOnly ||
                    field.IsDefined(typeof(NonSerializedAttribute), false) ||
                    !HasSerializeField(field) ||
                    !names.Add(field.Name))
                {
                    continue;
                }

                JsonPropertyInfo property = typeInfo.CreateJsonPropertyInfo(field.FieldType, field.Name);
                property.Get = field.GetValue;
                property.Set = field.SetValue;
                typeInfo.Properties.Add(property);
            }
        }
    }

    // Matched by name so the replacement does not depend on which part declares the attribute.
    private static bool HasSerializeField(FieldInfo field)
    {
        foreach (CustomAttributeData attribute in field.CustomAttributes)
        {
            if (attribute.AttributeType.FullName == "UnityEngine.SerializeField")
            {
                return true;
            }
        }

        return false;
    }
}
