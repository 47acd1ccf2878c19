/*
 * Declares part of GC2010IO: its system config; the ready, running and state data points;
 * GC2010GPIO lookup tables keyed by name, by control name and by GC2010IOID; the module list; the
 * IO-controlling module; and the module link properties.
 */
using System.Collections.Generic;
using PelteTor.DataDef;

namespace PelteTor.Modules
{
    public partial class GC2010IO
    {
        private GC2010IOSysCfg _sysCfg;
        // 就绪、运行及状态数据
        private DataStruct _readyData;
        private DataStruct _runningData;
        private DataStruct _stateData;
        // 按名称、控制名称、编号查找 IO
        private Dictionary<string, GC2010GPIO> _ioNames;
        private Dictionary<string, GC2010GPIO> _ioCtrlNames;
        private Dictionary<GC2010IOID, GC2010GPIO> _ioIds;
        private List<IModule> _modules;
        // 控制 IO 的模块 (IOCtrlor)
        private IModule _ioCtrl;

        public ISysCtrl SysCtrl { get; set; }
        public IModule Parent { get; set; }
        public string SN { get; set; }
    }
}
