/*
 * Resolves configuration paths against a root directory and loads or saves XML config objects,
 * logging IO and serialization errors instead of throwing. Also provides a lazily loaded
 * CommonUsrCfg, JSON-based deep copy and MD5 fingerprinting, invariant-culture conversions, and a
 * path character filter. The root defaults to the application base directory with no trailing
 * separator, and callers append "/UsrCfg/..." style suffixes to it. SetRootPath moves the root and
 * drops the cached CommonUsrCfg, so the next UsrCfg read uses the new location.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using System.Xml.Serialization;
using Newtonsoft.Json;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Common
{
    /// <summary>
    /// 公共用户配置 (UsrCfg/CommonUsrCfg.xml)
    /// </summary>
    public class CommonUsrCfg
    {
        public int PortBase = 9500;
        public PresUnit DisplayPresUnit = PresUnit.kPa;
    }

    /// <summary>
    /// 配置文件读写与公共函数
    /// </summary>
    public static class mConfig
    {
        /// <summary>
        /// Trailing separators are trimmed so that root + "/UsrCfg/..." never produces a doubled
        /// separator.
        /// </summary>
        private static string _rootPath = AppContext.BaseDirectory.TrimEnd('/', '\\');
        private static CommonUsrCfg _usrCfg;

        /// <summary>
        /// 公共用户配置, 首次使用时从根目录读取
        /// </summary>
        public static CommonUsrCfg UsrCfg
        {
            get
            {
                // The file is read with createIfMissing, so a missing file gives default values.
                // These are cached but not saved.
                if (_usrCfg == null)
                    _usrCfg = XmlRead<CommonUsrCfg>(_rootPath + "/UsrCfg/CommonUsrCfg.xml", true);
                return _usrCfg;
            }
        }

        /// <summary>
        /// 设置根目录 (含 SysCfg/, UsrCfg/, Data/)
        /// </summary>
        public static void SetRootPath(string path)
        {
            // A relative path is resolved against the current working directory. Clearing _usrCfg
            // forces a reload from the new root.
            _rootPath = Path.GetFullPath(path).TrimEnd('/', '\\');
            _usrCfg = null;
        }

        public static string GetRootPath()
        {
            return _rootPath;
        }

        public static object XmlRead(string path, Type type, bool createIfMissing = false)
        {
            try
            {
                // FileShare.ReadWrite lets the read succeed while another handle has the file open
                // for writing.
                if (File.Exists(path))
                {
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        return new XmlSerializer(type).Deserialize(fs);
                }
            }
            catch (Exception ex)
            {
                Log.Error("XmlRead " + path + ": " + ex.Message);
            }
            // Both a missing file and a failed parse end here: the result is null, or a fresh
            // default instance when createIfMissing is set. The type needs a parameterless
            // constructor.
            return createIfMissing ? Activator.CreateInstance(type) : null;
        }

        public static T XmlRead<T>(string path, bool createIfMissing) where T : class
        {
            // The result is either an instance of T or null, so the as-cast does not throw.
            return XmlRead(path, typeof(T), createIfMissing) as T;
        }

        public static bool XmlWrite(string path, object obj, XmlSerializerNamespaces ns = null)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                // Path.GetDirectoryName returns empty for a bare file name, and in that case no
                // directory is created.
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                // FileMode.Create truncates an existing file before serialization starts.
                using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
                    new XmlSerializer(obj.GetType()).Serialize(fs, obj, ns);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("XmlWrite " + path + ": " + ex.Message);
                // Failures are only logged, so callers must check the returned bool.
                return false;
            }
        }

        public static T Clone<T>(T obj)
        {
            if (obj == null)
                return default(T);
            // A deep copy made by a JSON round trip. Only members that Json.NET serializes are
            // carried over, and the copy's type is T rather than the runtime type of obj.
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(obj));
        }

        /// <summary>
        /// 对象内容的 MD5, 用于检测变化
        /// </summary>
        public static string GetMD5(object obj)
        {
            // The hash covers the JSON text, so two objects with equal serialized content give the
            // same 32-character uppercase hex string.
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(obj)));
            return Convert.ToHexString(hash);
        }

        public static string GetVersion(Assembly assembly)
        {
            // An assembly without a version yields "" rather than null.
            return assembly.GetName().Version?.ToString() ?? "";
        }
    }

    /// <summary>
    /// 类型转换
    /// </summary>
    public static class AConvert
    {
        public static int ToInt32(object value)
        {
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        public static double ToDouble(object value)
        {
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        public static bool ToBoolean(object value)
        {
            // Numeric strings are tested against zero, so "0" gives false and "2.5" gives true.
            // Other strings such as "True" go to Convert.ToBoolean, which throws for text it does
            // not recognise.
            if (value is string s && double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double d))
                return d != 0;
            return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }
    }

    public static class StringExtensions
    {
        /// <summary>
        /// 去掉路径和文件名中的非法字符, 保留目录分隔符
        /// </summary>
        public static string RemoveInvalidPathAndFileChars(this string path)
        {
            if (path == null)
                return null;
            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder();
            foreach (char c in path)
            {
                // The invalid character set comes from the running platform, so results can differ
                // between operating systems. '/' and '\\' are kept explicitly, so separators
                // survive even where the platform lists them as invalid file-name characters.
                if (c == '/' || c == '\\' || Array.IndexOf(invalid, c) < 0)
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
