/*
 * Defines the module contract: data and state events, links to the system controller and parent,
 * lifecycle calls (Init with system and user config files, Run, SetRunState), method and range
 * setters, and queries for children, errors, method items and data. ModuleBase fills the contract
 * with fixed empty or default results. ISysCtrl is the controller interface that modules reach
 * through their SysCtrl property.
 */
using System.Collections.Generic;

namespace PelteTor.DataDef
{
    /// <summary>
    /// 模块事件
    /// </summary>
    public class ModuleDef
    {
        /// <summary>
        /// A handler receives a batch of DataStruct in one call rather than one point per call.
        /// </summary>
        public delegate void DataChangedFunc(List<DataStruct> datas);
        public delegate void ModuleStateFunc(IModule module);
    }

    /// <summary>
    /// 模块接口
    /// </summary>
    public interface IModule
    {
        event ModuleDef.DataChangedFunc DataChanged;
        event ModuleDef.ModuleStateFunc StateChanged;

        ISysCtrl SysCtrl { get; set; }
        IModule Parent { get; set; }
        string SN { get; set; }

        bool Init(string sysFile, string usrFile);
        void Run();
        List<IModule> GetChildren();
        void SetModules(List<IModule> modules);
        void SetRunState(RUNState state);
        bool SetMtdValue(MtdValue data);
        bool SetDataRange(string name, double min, double max);
        string GetName();
        string GetVersion();
        List<ErrorCfg> GetErrorCfgs();
        List<MtdItem> GetMtdItems();
        DataStruct GetData(string name);
        ModuleState GetState();
    }

    /// <summary>
    /// 最简模块: 只有名称和序列号, 作为子模块的占位
    /// </summary>
    public class ModuleBase : IModule
    {
        /// <summary>
        /// ModuleBase declares both events, but none of its methods raise them.
        /// </summary>
        public event ModuleDef.DataChangedFunc DataChanged;
        public event ModuleDef.ModuleStateFunc StateChanged;

        public ISysCtrl SysCtrl { get; set; }
        public IModule Parent { get; set; }
        public string SN { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Init returns true without reading either file. SetMtdValue and SetDataRange below always
        /// return false.
        /// </summary>
        public bool Init(string sysFile, string usrFile) { return true; }
        public void Run() { }
        /// <summary>
        /// Each call returns a new empty list, so callers can add to it without affecting the
        /// module.
        /// </summary>
        public List<IModule> GetChildren() { return new List<IModule>(); }
        public void SetModules(List<IModule> modules) { }
        public void SetRunState(RUNState state) { }
        public bool SetMtdValue(MtdValue data) { return false; }
        public bool SetDataRange(string name, double min, double max) { return false; }
        /// <summary>
        /// Name is null until a caller sets it, so GetName can return null.
        /// </summary>
        public string GetName() { return Name; }
        public string GetVersion() { return ""; }
        public List<ErrorCfg> GetErrorCfgs() { return new List<ErrorCfg>(); }
        public List<MtdItem> GetMtdItems() { return new List<MtdItem>(); }
        /// <summary>
        /// Returns null for every name, so callers must handle a missing data point.
        /// </summary>
        public DataStruct GetData(string name) { return null; }
        /// <summary>
        /// Always reports Normal, whatever calls were made before.
        /// </summary>
        public ModuleState GetState() { return ModuleState.Normal; }
    }

    /// <summary>
    /// 系统控制接口
    /// </summary>
    public interface ISysCtrl
    {
        SysCtrlSysCfg SysCfg { get; }
        DataStruct GetData(string name);
        InitResult Init();
        RUNState GetState();
        bool IsIdle();
        bool IsRunning();
        RunRespMsg Start(int times, bool runseq = false);
        RunRespMsg Stop();
    }

    public class SysCtrlSysCfg
    {
        public List<string> RawDataName = new List<string>();
    }
}
