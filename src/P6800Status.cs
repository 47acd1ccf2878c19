/*
 * Runtime state: an on flag and two module references, all unset until assigned.
 */
using PelteTor.DataDef;

namespace PelteTor.Modules;

public class P6800Status {
    public bool IsON { get; set; } = false; //模块管理器等待据此来激活监控

    public IModule EPCModule { get; set; } = null;
    public IModule CtrlModule { get; set; } = null;
}
