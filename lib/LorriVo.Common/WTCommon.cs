namespace LorriVo.Common
{
    /// <summary>
    /// Switches of the common package.
    /// </summary>
    public static class WTCommon
    {
        /// <summary>
        /// When set, <see cref="Text.StringBase.Create(string)"/> keeps text whose characters all
        /// fit in one byte in the Latin-1 form, at one byte a character.
        /// </summary>
        public static bool AllowLatin1StringCompression { get; set; }
    }
}
