/*
 * Holds a T6800 module's fixed configuration on top of DBoardSysCfg. SignalName, OnPres and
 * MtdZero start null; every other field starts as a new empty object.
 */
using PelteTor.DataDef;

namespace PelteTor.Modules;

public class T6800SysCfg : DBoardSysCfg
{
    public string SignalName;
    public T6800OnPres OnPres;
    public T6800OnTemp OnTemp = new();
    public List<T6800Data> DataList = new();
    public ClientCmd TurnOnCmd = new();
    public List<ClientCmd> CmdList = new();
    public List<ClientCmd> InitCmds = new();
    public List<MtdItem> MtdList = new();
    public List<ErrorCfg> ErrorList = new();
    public List<ClientCmd> PeriodCmds = new();
    public MtdItem MtdZero;
}
