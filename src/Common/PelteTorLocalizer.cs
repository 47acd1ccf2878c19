/*
 * Gives indexer access to display strings: the one-argument indexer returns the key itself, or ""
 * for null, and the other applies string.Format to that key.
 */
using System;
using PelteTor.DataDef;

namespace PelteTor.Common
{
    /// <summary>
    /// 多语言字符串; 本版本没有翻译表, 键按原样返回
    /// </summary>
    public class PelteTorLocalizer
    {
        public static LanguageDef CurrentLanguage = LanguageDef.Chinese;

        public string Name { get; }
        public LanguageDef Language { get; }

        public PelteTorLocalizer(string name, LanguageDef language)
        {
            Name = name;
            Language = language;
        }

        public string this[string key]
        {
            get
            {
                return key ?? "";
            }
        }

        public string this[string key, params object[] args]
        {
            get
            {
                string format = this[key];
                try
                {
                    // Example: key "{0} of {1}" with args 3 and 5 gives "3 of 5"; a malformed
                    // brace or a placeholder past the args throws FormatException, and the
                    // unformatted key is returned.
                    return args == null || args.Length == 0 ? format : string.Format(format, args);
                }
                catch (FormatException)
                {
                    return format;
                }
            }
        }
    }
}
