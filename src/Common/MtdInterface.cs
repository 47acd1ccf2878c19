/*
 * Holds one process-wide list of method items that modules extend through AddMtdItems, locking on
 * the list itself and ignoring null. MtdItems returns the live list, not a copy.
 */
using System.Collections.Generic;
using PelteTor.DataDef;

namespace PelteTor.Common
{
    /// <summary>
    /// 方法项的登记: 各模块 (含远程设备) 的方法项
    /// </summary>
    public class MtdInterface
    {
        private static MtdInterface _mself;
        private List<MtdItem> _mtdItems = new List<MtdItem>();

        public List<MtdItem> MtdItems
        {
            get { return _mtdItems; }
        }

        public static MtdInterface GetInstance()
        {
            if (_mself == null) _mself = new MtdInterface();
            return _mself;
        }

        public void AddMtdItems(List<MtdItem> items)
        {
            if (items == null)
                return;
            lock (_mtdItems)
            {
                _mtdItems.AddRange(items);
            }
        }
    }
}
