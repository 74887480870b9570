namespace CysaLin
{
    /// <summary>
    /// Fixed product details shown in the application.
    /// </summary>
    internal static class AppInfo
    {
        public const string ProductName = "小L工具箱";
        public const string Version = "1.0.2";
        public const int Build = 3;
        /// <summary>
        /// Combines Version and Build; update it whenever either changes.
        /// </summary>
        public const string VersionLabel = "1.0.2 (3)";
        public const string ReleaseDate = "2026.07.15";
        public const string Author = "Jordan Blake";
    }
}
