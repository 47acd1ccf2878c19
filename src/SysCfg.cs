/*
 * Plain configuration classes whose defaults come from field initializers. XmlSerializer writes
 * the ProServiceSysCfg fields as elements, and the ConsumItem and FirmwareItem fields as
 * attributes.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using PelteTor.DataDef;


namespace PelteTor.Modules
{
    public class ProServiceSysCfg
    {
        public uint ModuleId = 999;
        public string Name = "ProService";
        public string ServiceFlag = "Service";
        public string DeviceName = "P5100";
        public string HardDisk = "D";
        public Int64 HDMinSpace = 512;
        /// <summary>
        /// The lists start empty rather than null, so callers can add items or loop over them
        /// without null checks.
        /// </summary>
        public List<ConsumItem> ConsumItems = new List<ConsumItem>();
        public List<FirmwareItem> FWItems = new List<FirmwareItem>();
        public List<ErrorCfg> ErrorList = new List<ErrorCfg>();
    }
    public class ConsumItem
    {
        [XmlAttribute("Name")]
        public string Name = "";
        [XmlAttribute("PicPath")]
        public string PicPath = "";
        [XmlAttribute("TotalHours")]
        public double TotalHours = 0;
    }

    public class FirmwareItem
    {
        [XmlAttribute("Name")]
        public string Name = "";
        [XmlAttribute("Url")]
        public string Url = "";
    }
}
