/*
 * Date and time format strings plus a calibration subpath used to build data locations. They are
 * static and writable, so a change affects every path built afterwards.
 */
namespace PelteTor.DataDef
{
    /// <summary>
    /// 数据文件路径参数：&lt;root&gt;/Data/&lt;日期&gt;/&lt;时间&gt;.data/，校准信息在 &lt;root&gt; + DataCalibPath
    /// </summary>
    public class SysParams
    {
        public static string DataPathDateFormat = "yyyy-MM-dd";
        public static string DataPathTimeFormat = "HH-mm-ss";
        public static string DataCalibPath = "/DataCalib/";
    }
}
