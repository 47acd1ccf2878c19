/*
 * Defines the XML-attribute records T6800Data, T6800OnPres and T6800OnTemp; T6800Data also tracks
 * whether its value changed since it was last checked.
 */
using System.Xml.Serialization;

namespace PelteTor.Modules;

public class T6800Data
{
    [XmlAttribute("Type")] public T6800.DataType Type;

    [XmlAttribute("Name")] public string Name;

    private bool _isChanged;

    private double _dValue;

    [XmlAttribute("dValue")]
    public double dValue
    {
        get => _dValue;
        set
        {
            // Assigning the value it already holds leaves the flag alone.
            if (_dValue != value)
            {
                _isChanged = true;
                _dValue = value;
            }
        }
    }

    /// <summary>
    /// Reading clears the flag: after dValue goes from 0 to 2, the first read returns true and
    /// later reads return false until another change.
    /// </summary>
    public bool isChanged
    {
        get
        {
            var ret = _isChanged;
            _isChanged = false;
            return ret;
        }
    }
}

public class T6800OnPres
{
    [XmlAttribute("Module")] public string Module;

    [XmlAttribute("Name")] public string Name;

    [XmlAttribute("Value")] public double Value;
}

public class T6800OnTemp
{
    [XmlAttribute("Name")] public string Name = "";

    [XmlAttribute("Value")] public double Value = 150;
}
