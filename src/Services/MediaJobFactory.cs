namespace CysaLin.Services
{
    /// <summary>
    /// Builds the ffmpeg jobs of the media tools.
    /// </summary>
    internal static class MediaJobFactory
    {
        /// <summary>
        /// Wraps a path in double quotes for a process argument string.
        /// </summary>
        public static string Quote(string path)
        {
            return "\"" + (path ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }
    }
}
