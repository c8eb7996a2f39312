/*
 * Works out a default game language code from Steam data. It first walks up from the game's data
 * folder to find a steamapps/common install, reads the matching appmanifest_*.acf file and takes
 * its UserConfig or MountedConfig language. Failing that, it asks a client-language reader, by
 * default the current user's Steam registry value on Windows. A small tolerant VDF parser turns
 * those text files into a tree of case-insensitive VdfNode maps. The Steam language name is then
 * mapped to the game's code, and any failure ends in null so the caller keeps its default
 * language.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace InternetCafeIdle
{
    public static class SteamLanguageDetector
    {
        private const string LogPrefix = "[SteamLanguage] ";
        private const string AppManifestPattern = "appmanifest_*.acf";
        /// <summary>
        /// Caps VDF nesting at 16 levels so recursion in ParseVdfBlock stays bounded.
        /// </summary>
        private const int MaxVdfDepth = 16;
        /// <summary>
        /// TryReadSmallFile skips, rather than reads, any file larger than 1 MiB (1,048,576 bytes).
        /// </summary>
        private const long MaxVdfFileBytes = 1024 * 1024;
        private const uint RrfRtRegSz = 0x00000002;
        private const int ErrorSuccess = 0;
        /// <summary>
        /// Registry buffer size in UTF-16 chars; ReadWindowsRegistryLanguage passes it to the API
        /// as 256 bytes.
        /// </summary>
        private const int LanguageBufferChars = 128;

        /// <summary>
        /// Keys compare case-insensitively and values are the game's language codes, so a Steam
        /// name of "Schinese" still maps to "sc".
        /// </summary>
        private static readonly Dictionary<string, string> SteamToGameLanguage =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["english"] = "en",
                ["german"] = "de",
                ["latam"] = "es-419",
                ["spanish"] = "es-es",
                ["french"] = "fr",
                ["italian"] = "it",
                ["japanese"] = "ja",
                ["koreana"] = "ko",
                ["polish"] = "pl",
                ["brazilian"] = "pt-br",
                ["portuguese"] = "pt-pt",
                ["russian"] = "ru",
                ["schinese"] = "sc",
                ["tchinese"] = "tc",
                ["turkish"] = "tr"
            };

        [DllImport("advapi32.dll", EntryPoint = "RegGetValueW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = false)]
        private static extern int RegGetValueW(
            IntPtr hkey,
            string lpSubKey,
            string lpValue,
            uint dwFlags,
            IntPtr pdwType,
            StringBuilder pvData,
            ref uint pcbData);

        /// <summary>
        /// Blank input returns null so callers keep their default, while any non-blank name missing
        /// from the table returns "en". For example, "  french " trims to "french" and maps to
        /// "fr", but "thai" becomes "en".
        /// </summary>
        public static string MapSteamLanguage(string steamLanguage)
        {
            return string.IsNullOrWhiteSpace(steamLanguage)
                ? null
                : SteamToGameLanguage.TryGetValue(steamLanguage.Trim(), out string language)
                    ? language
                    : "en";
        }

        /// <summary>
        /// Entry point that uses Application.dataPath and the registry reader. It logs the outcome
        /// and turns any exception into null rather than propagating it.
        /// </summary>
        public static string DetectDefaultLanguageCode()
        {
            try
            {
                string steamLanguage = DetectSteamLanguageName(Application.dataPath, ReadSteamClientLanguage);
                string languageCode = MapSteamLanguage(steamLanguage);
                Debug.Log($"{LogPrefix}Steam language '{steamLanguage ?? "<not detected>"}' -> '{languageCode ?? "<default>"}'.");
                return languageCode;
            }
            catch (Exception exception)
            {
                Debug.Log($"{LogPrefix}Detection failed, using the default language: {exception.Message}");
                return null;
            }
        }

        /// <summary>
        /// The manifest language wins over the client reader. The reader can be supplied by the
        /// caller, and a null reader, a blank result or a thrown exception all give null.
        /// </summary>
        public static string DetectSteamLanguageName(string gamePath, Func<string> clientLanguageReader)
        {
            if (TryReadAppManifestLanguage(gamePath, out string appManifestLanguage))
            {
                return appManifestLanguage;
            }

            if (clientLanguageReader == null)
            {
                return null;
            }

            try
            {
                string clientLanguage = clientLanguageReader();
                return string.IsNullOrWhiteSpace(clientLanguage) ? null : clientLanguage.Trim();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Only the first manifest whose AppState.installdir matches the install folder
        /// case-insensitively decides the result. Unreadable, unparsable or non-matching manifests
        /// are skipped. Once a match is found, a missing language returns false without looking at
        /// other manifests. Any IO or parse exception also returns false.
        /// </summary>
        public static bool TryReadAppManifestLanguage(string gamePath, out string steamLanguage)
        {
            steamLanguage = null;
            try
            {
                if (string.IsNullOrWhiteSpace(gamePath) ||
                    !TryFindInstallFolder(gamePath, out string steamAppsPath, out string installDir))
                {
                    return false;
                }

                string[] manifestPaths = Directory.GetFiles(steamAppsPath, AppManifestPattern, SearchOption.TopDirectoryOnly);
                foreach (string manifestPath in manifestPaths)
                {
                    if (!TryReadSmallFile(manifestPath, out string manifestText) ||
                        !TryParseVdf(manifestText, out VdfNode root) ||
                        !root.TryGetPath(out VdfNode appState, "AppState") ||
                        !appState.TryGetString("installdir", out string manifestInstallDir) ||
                        !string.Equals(manifestInstallDir, installDir, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // UserConfig is checked before MountedConfig, so its language takes precedence
                    // when both are present.
                    if (appState.TryGetPath(out VdfNode userConfig, "UserConfig") &&
                        userConfig.TryGetString("language", out steamLanguage) &&
                        !string.IsNullOrWhiteSpace(steamLanguage))
                    {
                        steamLanguage = steamLanguage.Trim();
                        return true;
                    }

                    if (appState.TryGetPath(out VdfNode mountedConfig, "MountedConfig") &&
                        mountedConfig.TryGetString("language", out steamLanguage) &&
                        !string.IsNullOrWhiteSpace(steamLanguage))
                    {
                        steamLanguage = steamLanguage.Trim();
                        return true;
                    }

                    steamLanguage = null;
                    return false;
                }
            }
            catch (Exception)
            {
                steamLanguage = null;
            }

            return false;
        }

        /// <summary>
        /// Reads Steam's language from a VDF text file whose tree holds Registry &gt; HKCU &gt;
        /// Software &gt; Valve &gt; Steam, with node names matched case-insensitively. Blank values
        /// and any exception both give false.
        /// </summary>
        public static bool TryReadRegistryVdfLanguage(string registryVdfPath, out string steamLanguage)
        {
            steamLanguage = null;
            try
            {
                if (string.IsNullOrWhiteSpace(registryVdfPath) ||
                    !TryReadSmallFile(registryVdfPath, out string registryText) ||
                    !TryParseVdf(registryText, out VdfNode root) ||
                    !root.TryGetPath(out VdfNode steamNode, "Registry", "HKCU", "Software", "Valve", "Steam") ||
                    !steamNode.TryGetString("language", out steamLanguage) ||
                    string.IsNullOrWhiteSpace(steamLanguage))
                {
                    steamLanguage = null;
                    return false;
                }

                steamLanguage = steamLanguage.Trim();
                return true;
            }
            catch (Exception)
            {
                steamLanguage = null;
                return false;
            }
        }

        public static string ReadSteamClientLanguage()
        {
            return ReadWindowsRegistryLanguage();
        }

        /// <summary>
        /// On platforms without advapi32 the import fails with DllNotFoundException or
        /// EntryPointNotFoundException. Those are caught here like any other error, so the method
        /// just returns null.
        /// </summary>
        private static string ReadWindowsRegistryLanguage()
        {
            try
            {
                var hive = new IntPtr(unchecked((int)0x80000001)); // HKEY_CURRENT_USER
                var buffer = new StringBuilder(LanguageBufferChars);
                // The API takes the buffer size in bytes, so 128 chars become 256. A non-zero
                // result, such as for a missing value or one too long for the buffer, returns
                // null.
                uint size = (uint)(buffer.Capacity * sizeof(char));
                int result = RegGetValueW(
                    hive,
                    @"Software\Valve\Steam",
                    "Language",
                    RrfRtRegSz,
                    IntPtr.Zero,
                    buffer,
                    ref size);
                if (result != ErrorSuccess)
                {
                    return null;
                }

                string language = buffer.ToString().Trim();
                return language.Length == 0 ? null : language;
            }
            catch (DllNotFoundException)
            {
                return null;
            }
            catch (EntryPointNotFoundException)
            {
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Climbs from gamePath to the first folder whose parent is named common and whose
        /// grandparent is named steamapps, compared case-insensitively. For
        /// .../steamapps/common/Game/Game_Data the first step fails because Game is not common. The
        /// next step yields steamAppsPath .../steamapps and installDir Game.
        /// </summary>
        private static bool TryFindInstallFolder(string gamePath, out string steamAppsPath, out string installDir)
        {
            steamAppsPath = null;
            installDir = null;

            for (var directory = new DirectoryInfo(gamePath); directory != null; directory = directory.Parent)
            {
                DirectoryInfo commonDirectory = directory.Parent;
                DirectoryInfo steamAppsDirectory = commonDirectory?.Parent;
                if (commonDirectory != null &&
                    steamAppsDirectory != null &&
                    string.Equals(commonDirectory.Name, "common", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(steamAppsDirectory.Name, "steamapps", StringComparison.OrdinalIgnoreCase))
                {
                    steamAppsPath = steamAppsDirectory.FullName;
                    installDir = directory.Name;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Refuses missing files and files over MaxVdfFileBytes before reading, so either case is
        /// reported as false instead of being loaded.
        /// </summary>
        private static bool TryReadSmallFile(string path, out string text)
        {
            text = null;
            var file = new FileInfo(path);
            if (!file.Exists || file.Length > MaxVdfFileBytes)
            {
                return false;
            }

            text = File.ReadAllText(path, Encoding.UTF8);
            return true;
        }

        /// <summary>
        /// Succeeds only when at least one key was parsed at the top level. root is never null,
        /// even on failure.
        /// </summary>
        private static bool TryParseVdf(string text, out VdfNode root)
        {
            root = new VdfNode();
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            int index = 0;
            ParseVdfBlock(text, ref index, root, 0);
            return root.HasChildren;
        }

        /// <summary>
        /// Reads key/value pairs until it meets a token that is not a key string. A following
        /// string sets a value, and an opening brace recurses into a child block. Anything else,
        /// including the closing brace of this block, returns to the caller. Because the shared
        /// index has already passed that brace, the parent resumes right after the child block.
        /// </summary>
        private static void ParseVdfBlock(string text, ref int index, VdfNode node, int depth)
        {
            while (true)
            {
                VdfToken key = NextVdfToken(text, ref index, out string keyValue);
                if (key != VdfToken.String)
                {
                    return;
                }

                VdfToken next = NextVdfToken(text, ref index, out string stringValue);
                if (next == VdfToken.String)
                {
                    node.SetValue(keyValue, stringValue);
                    continue;
                }

                if (next != VdfToken.Open)
                {
                    return;
                }

                VdfNode child = node.GetOrAddChild(keyValue);
                // Past MaxVdfDepth the child is added but its contents are not parsed into it,
                // which bounds recursion on deeply nested input.
                if (depth >= MaxVdfDepth)
                {
                    return;
                }

                ParseVdfBlock(text, ref index, child, depth + 1);
            }
        }

        /// <summary>
        /// Skips whitespace, byte-order marks and // comments up to the newline, then classifies
        /// the next character. Unquoted text other than braces yields End, which stops parsing, and
        /// so does a string with no closing quote.
        /// </summary>
        private static VdfToken NextVdfToken(string text, ref int index, out string value)
        {
            value = null;
            while (index < text.Length)
            {
                char c = text[index];
                if (char.IsWhiteSpace(c) || c == '\uFEFF')
                {
                    index++;
                    continue;
                }

                if (c == '/' && index + 1 < text.Length && text[index + 1] == '/')
                {
                    while (index < text.Length && text[index] != '\n')
                    {
                        index++;
                    }

                    continue;
                }

                break;
            }

            if (index >= text.Length)
            {
                return VdfToken.End;
            }

            char current = text[index];
            if (current == '{')
            {
                index++;
                return VdfToken.Open;
            }

            if (current == '}')
            {
                index++;
                return VdfToken.Close;
            }

            if (current != '"')
            {
                return VdfToken.End;
            }

            index++;
            var builder = new StringBuilder();
            while (index < text.Length)
            {
                char ch = text[index++];
                if (ch == '"')
                {
                    value = builder.ToString();
                    return VdfToken.String;
                }

                // In escapes, n and t become newline and tab, and any other escaped character is
                // kept literally, so backslash-quote gives a quote and a double backslash gives
                // one backslash.
                if (ch == '\\' && index < text.Length)
                {
                    char escaped = text[index++];
                    builder.Append(escaped switch
                    {
                        'n' => '\n',
                        't' => '\t',
                        _ => escaped
                    });
                    continue;
                }

                builder.Append(ch);
            }

            return VdfToken.End;
        }

        private enum VdfToken
        {
            End,
            String,
            Open,
            Close
        }

        /// <summary>
        /// Tree node for parsed VDF, with separate case-insensitive maps for string values and
        /// child blocks. Repeated keys keep their first value, while repeated block keys merge into
        /// the same child.
        /// </summary>
        private sealed class VdfNode
        {
            private readonly Dictionary<string, VdfNode> children = new Dictionary<string, VdfNode>(StringComparer.OrdinalIgnoreCase);
            private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public bool HasChildren => children.Count > 0 || values.Count > 0;

            public void SetValue(string key, string value)
            {
                if (!values.ContainsKey(key))
                {
                    values.Add(key, value);
                }
            }

            public VdfNode GetOrAddChild(string key)
            {
                if (!children.TryGetValue(key, out VdfNode child))
                {
                    child = new VdfNode();
                    children.Add(key, child);
                }

                return child;
            }

            public bool TryGetString(string key, out string value)
            {
                return values.TryGetValue(key, out value);
            }

            /// <summary>
            /// Walks child blocks one name at a time. node ends up null when any step is missing,
            /// and an empty path returns this node itself.
            /// </summary>
            public bool TryGetPath(out VdfNode node, params string[] path)
            {
                node = this;
                for (int i = 0; i < path.Length; i++)
                {
                    if (!node.children.TryGetValue(path[i], out node))
                    {
                        node = null;
                        return false;
                    }
                }

                return true;
            }
        }
    }
}
