/*
 * Describes a module's digital I/O. Each GC2010GPIO pairs an id with display and control names and
 * a boolean value. GC2010IOSysCfg gathers those points together with the module's id, its status
 * names and its method items.
 */
namespace PelteTor.Modules
{
    using EngrFileOpClass;
    using System.Collections.Generic;
    using System.Xml.Serialization;
    using PelteTor.DataDef;

    public class GC2010GPIO
    {
        /// <summary>
        /// XmlAttribute makes XmlSerializer write each field as an attribute of the point's element
        /// rather than as a child element.
        /// </summary>
        [XmlAttribute("Id")]
        public GC2010IOID Id;
        
        [XmlAttribute("Name")]
        public string Name = "";
        
        [XmlAttribute("CtrlName")]
        public string CtrlName = "";
        
        [XmlAttribute("Value")]
        public bool Value;
    }

    public class GC2010IOSysCfg
    {
        public uint ModuleId;
        public string Name;
        public string ReadyName;
        public string RunningName;
        public string StateName;
        public string IOCtrlor = "";
        public List<GC2010GPIO> IOList = new List<GC2010GPIO>();

        public List<MtdItem> MtdList = new List<MtdItem>();
    }
}
