/*
 * Holder that Fetch fills; empty strings and Size 0 mean the key was absent.
 */
namespace DaldeRia
{
    /// <summary>云端更新清单里的一个版本：版本号、说明、安装包大小和地址。</summary>
    internal class CloudUpdateInfo
    {
        public string Version = "";
        public string Notes = "";
        public long Size;
        public string Url = "";
    }
}
