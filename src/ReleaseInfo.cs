namespace ElvaLio
{
    // The calendar version of this launcher, kept zero-padded, unlike the
    // .NET assembly version.
    internal static class ReleaseInfo
    {
        /// <summary>
        /// The zero padding keeps every part at a fixed width, so a plain string comparison sorts
        /// versions correctly.
        /// </summary>
        public const string Version = "2026.10.29.0912";
    }
}
