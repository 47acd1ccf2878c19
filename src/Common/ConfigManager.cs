/*
 * Keeps an XML list of configuration pages under the current root, with the item names on each
 * page. Each method reads the file, changes it in memory and writes it back under one lock, so
 * calls in this process don't overwrite each other's changes. Adding a page adds no items, so
 * AddConfigPage2UsrCfg must run for a page before AddConfigItems2Page can fill it.
 */
using System.Collections.Generic;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Common
{
    /// <summary>
    /// 配置页: 页名及页内配置项名
    /// </summary>
    public class ConfigPageCfg
    {
        public string Name;
        public List<string> Items = new List<string>();
    }

    /// <summary>
    /// 配置页用户配置 (UsrCfg/ConfigManagerUsrCfg.xml)
    /// </summary>
    public class ConfigManagerUsrCfg
    {
        public List<ConfigPageCfg> Pages = new List<ConfigPageCfg>();
    }

    /// <summary>
    /// 配置管理: 模块把自己的配置页和配置项登记到用户配置, 界面按页显示各模块的配置项
    /// </summary>
    public static class ConfigManager
    {
        private static readonly object _lock = new object();

        private static string CfgFile
        {
            // Built from the root path on each access, so a root change takes effect at the next
            // call.
            get { return mConfig.GetRootPath() + "/UsrCfg/ConfigManagerUsrCfg.xml"; }
        }

        /// <summary>
        /// 添加配置页, 已有同名页时不变
        /// </summary>
        public static void AddConfigPage2UsrCfg(ConfigPage page)
        {
            lock (_lock)
            {
                ConfigManagerUsrCfg cfg = mConfig.XmlRead<ConfigManagerUsrCfg>(CfgFile, true);
                if (cfg.Pages.Exists(a => a.Name == page.Name))
                    return;
                cfg.Pages.Add(new ConfigPageCfg { Name = page.Name });
                mConfig.XmlWrite(CfgFile, cfg);
            }
        }

        /// <summary>
        /// 把配置项名加入配置页, 已有的不重复
        /// </summary>
        public static void AddConfigItems2Page(List<string> items, string pageName)
        {
            lock (_lock)
            {
                ConfigManagerUsrCfg cfg = mConfig.XmlRead<ConfigManagerUsrCfg>(CfgFile, true);
                ConfigPageCfg page = cfg.Pages.Find(a => a.Name == pageName);
                if (page == null)
                {
                    // An unknown page name is logged and nothing is written.
                    Log.Error("ConfigManager: no page " + pageName);
                    return;
                }
                // The filter checks only items already on the page: with page {"A"} and items
                // {"A","B","B"}, "A" is skipped but both "B" are added.
                page.Items.AddRange(items.FindAll(a => !page.Items.Contains(a)));
                mConfig.XmlWrite(CfgFile, cfg);
            }
        }
    }
}
