/*
 * Reads the desktop client's update manifest from the download host (key=value lines: version,
 * notes, size, url), compares dotted versions, downloads with progress, and applies an update by
 * downloading, size-checking, saving and starting the installer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

namespace DaldeRia
{
    internal static class ClientUpdateService
    {
        /// <summary>
        /// Fetch reads the manifest from this address with a 15-second timeout.
        /// </summary>
        private const string ManifestUrl = "https://downloads.example/photos/desk_version.txt";

        /// <summary>
        /// Splits the manifest on '\n' and trims key and value, so '\r' line ends do no harm. A
        /// repeated key overwrites the earlier one, and unknown keys are ignored. A download
        /// failure propagates to the caller.
        /// </summary>
        public static CloudUpdateInfo Fetch()
        {
            CloudUpdateInfo info = new CloudUpdateInfo();
            string text = Encoding.UTF8.GetString(Download(ManifestUrl, 15000, null));
            foreach (string raw in text.Split('\n'))
            {
                int eq = raw.IndexOf('=');
                // A line with no '=' is skipped, and so is one starting with '=', which would have
                // an empty key.
                if (eq <= 0) continue;
                string key = raw.Substring(0, eq).Trim().ToLowerInvariant();
                // Only the first '=' splits, so a value may contain '=' (for example a URL query
                // a=b).
                string val = raw.Substring(eq + 1).Trim();
                if (key == "version") info.Version = val;
                else if (key == "notes") info.Notes = val;
                else if (key == "url") info.Url = val;
                else if (key == "size") long.TryParse(val, out info.Size);
            }
            return info;
        }

        // a 比 b 新才返回 true，按每段数字比较：2026.12.16.10 > 2026.12.16.2
        public static bool IsNewer(string a, string b)
        {
            // A null version becomes one empty part, which parses as 0.
            string[] pa = (a ?? "").Split('.');
            string[] pb = (b ?? "").Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                long x = 0, y = 0;
                // A part that fails to parse counts as 0, and so does a missing one. So 1.2 equals
                // 1.2.0, and 1.2.1 beats 1.2 because 1 > 0.
                if (i < pa.Length) long.TryParse(pa[i], out x);
                if (i < pb.Length) long.TryParse(pb[i], out y);
                if (x != y) return x > y;
            }
            // All parts are equal, so equal versions are not newer.
            return false;
        }

        public static byte[] Download(string url, int timeoutMs, Action<long, long> progress)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            // A null proxy makes the request connect directly, ignoring any system proxy.
            req.Proxy = null;
            req.Timeout = timeoutMs;
            // Timeout covers getting the response; ReadWriteTimeout covers each read of the body.
            req.ReadWriteTimeout = timeoutMs;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream rs = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                // This is -1 when the server sends no Content-Length, and progress then receives
                // -1 as the total.
                long total = resp.ContentLength;
                byte[] buf = new byte[65536];
                int n;
                while ((n = rs.Read(buf, 0, buf.Length)) > 0)
                {
                    ms.Write(buf, 0, n);
                    // The callback gets the running byte count after every chunk, on the caller's
                    // thread.
                    if (progress != null) progress(ms.Length, total);
                }
                return ms.ToArray();
            }
        }

        /// <summary>立即更新：下载安装包（回调进度），核对大小，存盘后启动安装器。出错直接抛出。</summary>
        public static void Apply(CloudUpdateInfo info, Action<long, long> progress)
        {
            // Installers get 120-second timeouts; any network error propagates out of Apply.
            byte[] data = Download(info.Url, 120000, progress);
            // A Size of 0 (key missing or unparsable) skips the check. A mismatch throws before
            // anything is written to disk.
            if (info.Size > 0 && data.Length != info.Size)
                throw new Exception("安装包大小不对（" + data.Length + " / " + info.Size + " 字节）");
            // The file name comes from the URL path without its query, and an existing temp file
            // of that name is overwritten.
            string path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(info.Url).LocalPath));
            File.WriteAllBytes(path, data);
            // Starts the saved file and returns without waiting for it.
            Process.Start(path);
        }
    }
}
