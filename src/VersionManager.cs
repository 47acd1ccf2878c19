/*
 * Reads SysCfg/DorbeNoVersion.xml under the configured root on every call, with no caching, and
 * copies its name, main version, date and dependencies into a new VersionInfo.
 */
using PelteTor.Common;
using PelteTor.DataDef;

namespace PelteTor.Modules
{
    /// <summary>
    /// 本软件的版本: SysCfg/DorbeNoVersion.xml, 无此文件时为 DorbeNoVersion 的缺省值
    /// </summary>
    public static class VersionManager
    {
        public static VersionInfo GetSWVersion()
        {
            var ver = mConfig.XmlRead<DorbeNoVersion>(mConfig.GetRootPath() + "/SysCfg/DorbeNoVersion.xml", true);
            return new VersionInfo()
            {
                Name = ver.SWName,
                MainVersion = ver.MainVersion,
                Date = ver.Date,
                Dependencies = ver.Dependencies,
            };
        }
    }
}
