/*
 * Groups one detector's XML-attribute names, an empty user configuration, its G6800 EPC controller
 * and the igniter runtime data into a single status object.
 */
using System.Xml.Serialization;
using PelteTor.DataDef;

namespace PelteTor.Modules.M6000;

public class MDetSysCfg
{
    [XmlAttribute("DetectorName")]
    public string DetectorName { get; set; } = "";
    [XmlAttribute("EPCName")]
    public string EPCName { get; set; } = "";
    public MFIDIgnCfg FIDCfg = new();
}

public class MDetUsrCfg
{
}

public class MDetStatus
{
    public MDetSysCfg SysCfg { get; set; }
    public MDetUsrCfg UsrCfg { get; set; }
    public G6800 EPC { get; set; }
    public MFIDIgnData Igniter { get; set; } = new();
}
