/*
 * Holds the compound and unit settings used to interpret data, and reads and writes measurement
 * series as binary .data files. The shared instance loads the user configuration from XML and adds
 * compound names found in stored records. It then builds name-to-position lookups that GetCompound
 * and GetUnit consult. GetDataPath builds file paths under the data root. The static
 * DateValues2File and File2DateValues share one checksum rule: the ticks of the record time plus
 * each point's time and value, each scaled by 100 and rounded.
 */
using System;
using System.Collections.Generic;
using System.IO;

using PelteTor.Logger;
using PelteTor.Common;
using PelteTor.DataDef;

namespace PelteTor.Modules
{
    public class DataDefiner : SysParams
    {
        private static DataDefiner mSelf = null;
        private DataDefSysCfg _sysCfg = new DataDefSysCfg();
        private DataDefUsrCfg _usrCfg = new DataDefUsrCfg();
        public DataDefSysCfg SysCfg { get { return _sysCfg; } set { _sysCfg = value; } }
        public DataDefUsrCfg UsrCfg { get { return _usrCfg; } set { _usrCfg = value; } }

        /// <summary>
        /// The instance is created lazily, so the XML reads and the database query run on the first
        /// call here.
        /// </summary>
        public static DataDefiner GetInstance()
        {
            if (mSelf == null)
            {
                mSelf = new DataDefiner();
            }
            return mSelf;
        }

        /// <summary>
        /// Builds Root/Data/&lt;folder&gt;/&lt;saveName&gt;.data/&lt;FileName&gt;. The folder is
        /// the date-formatted time unless SavePath is given, and saveName defaults to the
        /// time-formatted time. Here .data ends a folder name, not the file. Returns an empty
        /// string if any step throws.
        /// </summary>
        public static string GetDataPath( DateTime time,string FileName, string SavePath = "", string saveName="")
        {
            try
            {
                string strPath = "";
                if (string.IsNullOrWhiteSpace(saveName)) saveName = time.ToString(DataPathTimeFormat);
                if (string.IsNullOrEmpty(SavePath))
                {
                    strPath = mConfig.GetRootPath() + "/Data/" + time.ToString(DataPathDateFormat) +"/"+ saveName +".data";
                }
                else
                {
                    // Backslashes become forward slashes, so a SavePath such as a\b yields
                    // Root/Data/a/b/... with the same separators as the rest of the path.
                    SavePath = SavePath.Replace('\\', '/');
                    strPath = mConfig.GetRootPath() + "/Data/" + SavePath +"/"+ saveName + ".data";
                }
                // The whole combined path goes through the character filter, not just FileName.
                return StringExtensions.RemoveInvalidPathAndFileChars(strPath + "/" + FileName);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// These map a name to its position in UsrCfg.Compounds or UsrCfg.Units. They are filled
        /// once in the constructor, so entries added to those lists later are not found by
        /// GetCompound or GetUnit.
        /// </summary>
        Dictionary<string, int> _indexComp = new Dictionary<string, int>();
        Dictionary<string, int> _indexUnit = new Dictionary<string, int>();

        public class DataDefSysCfg
        {
            public DataDefSysCfg()
            {
            }
        }

        public class DataDefUsrCfg
        {
            public List<CompoundCfg> Compounds = new List<CompoundCfg>();
            public List<UnitCfg> Units = new List<UnitCfg>();
        }

        public DataDefiner()
        {
            _sysCfg =  mConfig.XmlRead(mConfig.GetRootPath() + "/SysCfg/DataDefSysCfg.xml", typeof(DataDefSysCfg), false) as DataDefSysCfg;
            _usrCfg = mConfig.XmlRead(mConfig.GetRootPath() + "/UsrCfg/DataDefUsrCfg.xml", typeof(DataDefUsrCfg), false) as DataDefUsrCfg;
            // Without a readable user file the lookups stay empty, so every GetCompound and
            // GetUnit call returns its placeholder.
            if(_usrCfg==null)
            {
                return;
            }
            //通过数据记录更新CompoundCfg
            System.Data.DataTable dt = Sqliter.GetInstance().GetCompoundName(DateTime.Now.AddYears(-10),DateTime.Now);//获取前十年内的数据中出现过的化合物名称
            if(dt!=null&&dt.Rows.Count>0)
            {
                for(int i=0;i<dt.Rows.Count;i++)
                {
                    string compName = dt.Rows[i][0].ToString();
                    if(!string.IsNullOrEmpty(compName))
                    {
                       // Names already configured keep their settings, and unknown ones get ppmV
                       // with factor 1. These additions live only in memory, and nothing here
                       // writes them back to the XML file.
                       var comp1 = _usrCfg.Compounds.Find(a => a.Name == compName);
                        if(comp1==null)
                        {
                            comp1 = new CompoundCfg();
                            comp1.Name = compName;
                            comp1.Unit = "ppmV";
                            comp1.UnitFactor = 1;
                            _usrCfg.Compounds.Add(comp1);
                        }
                    }
                }
            }
            
            for (int i = 0; i < _usrCfg.Compounds.Count; i++)
            {
                // If two entries share a name, the later index overwrites the earlier one, so the
                // last entry wins.
                _indexComp[_usrCfg.Compounds[i].Name] = i;
            }
            for (int i = 0; i < _usrCfg.Units.Count; i++)
            {
                _indexUnit[_usrCfg.Units[i].Name] = i;
            }
        }
        public CompoundCfg GetCompound(string name)
        {
            int index = 0;
            if (_indexComp.TryGetValue(name, out index))
            {
                return _usrCfg.Compounds[index];
            }
            // A new placeholder is built on each miss, so callers can change it without touching
            // the configuration.
            return new CompoundCfg { Name = "",Unit="", UnitFactor=1 };
        }
        public UnitCfg GetUnit(string name)
        {
            int index = 0;
            if (_indexUnit.TryGetValue(name, out index))
            {
                return _usrCfg.Units[index];
            }
            return new UnitCfg { Name = "", defFactor=1 };
        }

        public static bool DateValues2File(string file, DateValues datas)
        {
            Stream fs = null;
            BinaryWriter bw = null;
            try
            {
                fs = new FileStream(file, FileMode.Create, FileAccess.ReadWrite);
                bw = new BinaryWriter(fs);
                // Checksum example: for points (1.5, 2.25) and (3, 0.1), the sum starts at the
                // ticks of Time and adds 150+225+300+10 = 685. The result is also stored back into
                // datas.
                datas.CheckCode = Convert.ToDateTime(datas.Time).Ticks; 
                for (int i = 0; i < datas.List.Count; i++)
                {
                    datas.CheckCode += Convert.ToInt64(datas.List[i].Time * 100);
                    datas.CheckCode += Convert.ToInt64(datas.List[i].Value * 100);
                }
                // Layout: an Int64 checksum, the length-prefixed Time and Unit strings, then each
                // point as two 8-byte doubles.
                bw.Write(datas.CheckCode);
                bw.Write(datas.Time);
                bw.Write(datas.Unit);
                for(int i=0;i<datas.List.Count;i++)
                {
                    bw.Write(datas.List[i].Time);
                    bw.Write(datas.List[i].Value);
                    bw.Flush();
                }
                bw.Close();
                fs.Close();
                return true;
            }
            catch (Exception ee)
            {
                if (bw != null) bw.Close();
                if (fs != null) fs.Close();
                Log.Error(ee.Message+ee.InnerException?.ToString()+ee.StackTrace);
                return false;
            }
        }

        public static DateValues File2DateValues(string file)
        {
            Stream fs = null;
            BinaryReader br = null;
            try
            {
                if (File.Exists(file) == false) return null;
                // Files with an .xml extension are read as serialized DateValues and returned
                // without the checksum test.
                if (Path.GetExtension(file) == ".xml")//为兼容老版本的数据文件
                {
                    return mConfig.XmlRead(file, typeof(DateValues), false) as DateValues;
                }
                DateValues Datas = new DateValues();
                fs = new FileStream(file, FileMode.Open, FileAccess.Read);
                br = new BinaryReader(fs);
                long verifyNum = 0;
                Datas.CheckCode = br.ReadInt64();
                Datas.Time = br.ReadString();
                Datas.Unit = br.ReadString();
                verifyNum = Convert.ToDateTime(Datas.Time).Ticks;
                //为了速度，采用分块读取的方法
                try
                {
                    int sizeof_double = sizeof(double);
                    // Everything after the two strings is read in one block. The count drops any
                    // trailing partial pair, so 40 bytes give 2 points and leave 8 bytes unused.
                    int length = (int)(br.BaseStream.Length - br.BaseStream.Position);
                    int size_of_datavalue = sizeof_double * 2;
                    int count = length / size_of_datavalue;
                    Datas.List.Capacity =  count;
                    var datas = br.ReadBytes(length);
                    br.Close();
                    fs.Close();
                    int startIndex =0;
                    DateValue[] readDatas = new DateValue[count];
                    for (int i = 0;i < count;i++)
                    {
                        double first = BitConverter.ToDouble(datas, startIndex);
                        startIndex += sizeof_double;
                        double second = BitConverter.ToDouble(datas, startIndex);
                        startIndex += sizeof_double;
                        readDatas[i] =  new DateValue(first, second);
                    }
                    Datas.List.AddRange(readDatas);
                    foreach(var item in  Datas.List   )
                    {
                        verifyNum += Convert.ToInt64(item.Time * 100);
                        verifyNum += Convert.ToInt64(item.Value * 100);
                    }
                }
                catch (EndOfStreamException)
                {
                }
                catch (Exception ee)
                {
                    Log.Error(ee);
                }
                // A mismatch rejects the whole file with null. This happens with damaged bytes, or
                // when an error caught above left the list partial.
                if (Datas.CheckCode == verifyNum)
                {
                    return Datas;
                }
                else
                {
                    Log.Error(file+ " CheckCode Error");
                    return null;
                }
            }
            catch (Exception ee)
            {
                if (br != null) br.Close();
                if (fs != null) fs.Close();
                Log.Error(ee.Message + ee.InnerException?.ToString() + ee.StackTrace);
                return null;
            }
        }
    }
}
