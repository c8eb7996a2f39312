namespace InternetCafeIdle
{
    /// <summary>
    /// A language the game can show: its code (such as en) and its name in that language.
    /// </summary>
    public readonly struct LocalizationLanguageInfo
    {
        public string Code { get; }
        public string NativeName { get; }

        public LocalizationLanguageInfo(string code, string nativeName)
        {
            Code = code ?? string.Empty;
            NativeName = nativeName ?? string.Empty;
        }
    }
}
