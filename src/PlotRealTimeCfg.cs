/*
 * Loads the real-time plot system settings from the SysCfg XML once and shares them through a
 * singleton. doCXSD reads MaxDataNum from them to cap stored points.
 */
using PelteTor.Common;
using PelteTor.DataDef;

namespace PelteTor.Modules
{
    public class PlotRealTimeCfg
    {
        private static PlotRealTimeCfg mSelf;
        private PlotRealTimeSysCfg _sysCfg;

        public PlotRealTimeSysCfg SysCfg
        {
            get
            {
                return _sysCfg;
            }
        }

        public static PlotRealTimeCfg GetInstance()
        {
            if (mSelf == null)
            {
                mSelf = new PlotRealTimeCfg();
            }
            return mSelf;
        }

        public PlotRealTimeCfg()
        {
            // SysCfg is null when the read does not yield a PlotRealTimeSysCfg.
            _sysCfg = mConfig.XmlRead(mConfig.GetRootPath() + "/SysCfg/PlotRealTimeSysCfg.xml", typeof(PlotRealTimeSysCfg), false) as PlotRealTimeSysCfg;
        }
    }
}
