/*
 * Holds the DIYFiles settings as one shared object. It is read from DIYFiles/DIYFilesSysCfg.xml
 * under the root path on the first GetInstance call and kept for later calls.
 */
using System.Xml.Serialization;
using PelteTor.Common;
namespace PelteTor.Modules
{
    public class DIYFilesSysCfg
    {
        private static DIYFilesSysCfg mSelf = null;

        public static DIYFilesSysCfg GetInstance()
        {
            if (mSelf == null)
            {
                mSelf = mConfig.XmlRead(mConfig.GetRootPath() + "/DIYFiles/DIYFilesSysCfg.xml", typeof(DIYFilesSysCfg), false) as DIYFilesSysCfg;
                // If the file cannot be read or parsed, the built-in field defaults are used
                // instead.
                if (mSelf == null)
                {
                    mSelf = new DIYFilesSysCfg();
                }
            }
            return mSelf;
        }

        public string ProChemName = "UniStation";
        public string ProChromName = "UniChroma";

        public string UsrTableName = "";
    }
}
