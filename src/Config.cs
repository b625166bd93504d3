/*
 * Where the client keeps its config and run log: FilePath holds key=value lines (ExitGate.LocalPwd
 * reads exit_pwd from it) and Log appends to client.log, which SoftwareForm's 运行日志 opens.
 */
using System;
using System.IO;
using System.Text;

namespace DaldeRia
{
    internal static class Config
    {
        public static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DaldeRia");
        public static readonly string FilePath = Path.Combine(Dir, "config.ini");

        // 写一行带时间的日志，写不进去也不影响程序
        public static void Log(string text)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.AppendAllText(Path.Combine(Dir, "client.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + "\r\n", Encoding.UTF8);
            }
            catch { }
        }
    }
}
