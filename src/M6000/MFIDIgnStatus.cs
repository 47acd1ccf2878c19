/*
 * Holds flame-ionization igniter settings as XML attributes, plus the per-detector runtime data
 * that MDetStatus keeps in Igniter. Because the settings are public fields, XmlSerializer maps
 * each one directly.
 */
using System.Xml.Serialization;
using PelteTor.DataDef;

namespace PelteTor.Modules.M6000;

public class MFIDIgnCfg
{
    [XmlAttribute("AirFlow")]
    public double AirFlow;

    [XmlAttribute("AirName")]
    public string AirName;

    [XmlAttribute("H2Name")]
    public string H2Name;

    [XmlAttribute("MaxH2Flow")]
    public double MaxH2Flow;

    [XmlAttribute("MinH2Flow")]
    public double MinH2Flow;

    [XmlAttribute("FIDName")]
    public string FIDName;

    [XmlAttribute("IgnCmd")]
    public string IgnCmd;

    [XmlAttribute("IgnStatusName")]
    public string IgnStatusName;

    [XmlAttribute("IgnStepName")]
    public string IgnStepName;

    [XmlAttribute("IsValid")]
    public bool IsValid;
}

public class MFIDIgnData
{
    public IModule FID;
    /// <summary>
    /// Each of the three per-gas arrays has length 3. UsrGas starts at zero, OnGas starts all false
    /// and GasFree starts all true.
    /// </summary>
    public double[] UsrGas = new double[3];
    public bool[] OnGas = new bool[3];
    public bool[] GasFree = new bool[] { true, true, true };
    public int IgnStep;
    public FIDFlameStatus Flame;
}
