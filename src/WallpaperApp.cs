/*
 * Finds an executable matching the versioned tool-name pattern in one folder; a missing folder or
 * no match yields an empty string.
 */
using System.IO;

namespace DaldeRia
{
    internal static class WallpaperApp
    {
        // 找带版本号的曲库同步工具，如 曲库同步工具7.0.exe；没有就返回空串
        public static string FindSongExe(string dir)
        {
            if (!Directory.Exists(dir)) return "";
            string[] files = Directory.GetFiles(dir, "曲库同步工具*.exe");
            return files.Length > 0 ? files[0] : "";
        }
    }
}
