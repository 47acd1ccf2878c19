/*
 * User-adjustable T6800 settings, with their defaults.
 */
namespace PelteTor.Modules;

public class T6800UsrCfg
{
    public int IgnTryTimes = 4; //忽略信号置零时增大信号幅度重试次数
    public string SignalUnit = "μV";
    public double FlowWaitMaxSec = 180;
    public int PeriodTimeMs = 500;
}
