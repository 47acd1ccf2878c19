/*
 * Implements ISysCtrl by forwarding calls to an instrument's HTTP API under ApiRoot, so the
 * instrument is driven remotely. Init reads ApiRoot and starts a background thread that polls two
 * run statuses and the user configuration every 300 ms, keeping local copies and raising
 * SysStateChanged when a status changes. Callers edit the staged configuration through UsrCfg and
 * push it with SaveUsrCfg, while the poller overwrites it whenever the instrument's configuration
 * changes. Several members throw NotSupportedException or return empty results instead of calling
 * the instrument.
 */
using System.Diagnostics;
using Newtonsoft.Json;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Modules;

public class SysCtrlWeb : ISysCtrl
{
    /// <summary>
    /// Shared instance handed out by GetInstance, created on its first call.
    /// </summary>
    private static ISysCtrl _mself;
    /// <summary>
    /// Set only by Init, and passed to OnLoadingStatus subscribers by UpdateLoadingStatus.
    /// </summary>
    private LoadStep _loadstep;

    #region 属性

    /// <summary>
    /// Last run status polled from the RunStatus endpoint; the poller replaces it only when a fetch
    /// is not null and differs from it.
    /// </summary>
    public SysCtrlStatus Status
    {
        get => _status;
        set => _status = value;
    }

    /// <summary>
    /// Second run status, polled from RunStatus2 only while the current sequence has OpenSeq2 set;
    /// otherwise it keeps its last value.
    /// </summary>
    public SysCtrlStatus Status2
    {
        get => _status2;
        set => _status2 = value;
    }

    public SysCtrlSysCfg SysCfg => throw new NotSupportedException();

    /// <summary>
    /// Reads return the staged copy of the last configuration polled from the instrument, and
    /// edits only change that copy; nothing reaches the instrument until SaveUsrCfg is called.
    /// </summary>
    public SysCtrlUsrCfg UsrCfg
    {
        get => _usrcfgCache;
        set => _usrcfgCache = value;
    }

    public List<IModule> Modules => throw new NotSupportedException();

    #endregion

    #region 事件

    public event SysStatNotify SysStateChanged;

    public event Func<object, bool> MtdChanged;

    public event Func<object, bool> SeqChanged;

    #endregion

    private SysCtrlStatus _status = new();
    private SysCtrlStatus _status2 = new();
    /// <summary>
    /// Last configuration fetched from or saved to the instrument; each poll compares its fetch
    /// against this copy to detect changes made on the instrument.
    /// </summary>
    private SysCtrlUsrCfg _usrcfgRemote = new();
    /// <summary>
    /// Staged copy exposed by UsrCfg; SaveUsrCfg posts it, and the poller replaces it when the
    /// instrument's configuration changes.
    /// </summary>
    private SysCtrlUsrCfg _usrcfgCache = new();
    /// <summary>
    /// Base of every request URL; Init overwrites this default with the WebApi user config.
    /// </summary>
    public string ApiRoot { get; set; } = @"http://172.16.2.52/api/";

    public LoadStep LoadingStatus => _loadstep;

    public event Func<DisplayMsg, LoadStep, ErrorType, Task> OnLoadingStatus;

    #region 方法

    public static ISysCtrl GetInstance()
    {
        if (_mself == null) _mself = new SysCtrlWeb();
        return _mself;
    }

    public DataStruct GetData(string name)
    {
        // The name becomes the last path segment, so name "X" requests ApiRoot +
        // "SysCtrl/GetData/X".
        return HttpFuncs.HttpApi<DataStruct>(ApiRoot + "SysCtrl/GetData/" + name);
    }

    public List<DataStruct> GetDatas(bool onlychanged)
    {
        throw new NotSupportedException();
    }

    public string GetDeviceSN()
    {
        return HttpFuncs.HttpApi<string>(ApiRoot + "SysCtrl/GetDeviceSN");
    }

    public T GetFirstModule<T>()
    {
        throw new NotSupportedException();
    }

    public string GetLastResultPath()
    {
        throw new NotSupportedException();
    }

    public LoadStep GetLoadStep(ref string info)
    {
        throw new NotSupportedException();
    }

    public List<T> GetModules<T>()
    {
        throw new NotSupportedException();
    }

    public SysCtrlStatus GetPrevStatus(double time)
    {
        throw new NotSupportedException();
    }

    public ModuleState GetState(string moduleName)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Merges the two channels by reporting whichever RunState compares higher in enum order: if
    /// _status holds a value below that of _status2, the second channel's state is returned.
    /// </summary>
    public RUNState GetState()
    {
        var state1 = _status.RunState;
        if (state1 < _status2.RunState) state1 = _status2.RunState;

        return state1;
    }
    public string GetVersion()
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// ApiRoot is taken from the WebApi user config before the polling thread starts, so every
    /// request goes to the configured host. Always returns OK; a failure is only logged, and the
    /// load step is still set to Init.
    /// </summary>
    public InitResult Init()
    {
        try
        {
            ApiRoot = WebApi.GetInstance().UsrCfg.ApiRoot;
            // The thread is a background thread, so it does not keep the process alive; it runs
            // ThreadRefresh's endless loop at lowest priority.
            new Thread(ThreadRefresh)
            {
                Name = "SysCtrlWeb",
                IsBackground = true,
                Priority = ThreadPriority.Lowest
            }.Start();
        }
        catch (Exception e)
        {
            Log.Error(e.Message + e.InnerException + e.StackTrace);
        }
        finally
        {
            _loadstep = LoadStep.Init;
        }

        return InitResult.OK;
    }

    /// <summary>
    /// Passes the current _loadstep to subscribers; an exception thrown by a subscriber is logged
    /// here instead of reaching the caller.
    /// </summary>
    private void UpdateLoadingStatus(DisplayMsg info, ErrorType errorType = ErrorType.NONE)
    {
        try
        {
            if (OnLoadingStatus != null) OnLoadingStatus.Invoke(info, _loadstep, errorType);
        }
        catch (Exception ex)
        {
            Log.Error(ex);
        }
    }

    /// <summary>
    /// Both checks use the merged state; a state in neither IsIdle's list nor IsRunning's makes
    /// both return false.
    /// </summary>
    public bool IsIdle()
    {
        var s = GetState();
        if (s == RUNState.FINISH
            || s == RUNState.IDLE)
            return true;

        return false;
    }

    public bool IsRunning()
    {
        var s = GetState();
        if (s == RUNState.INIT
            || s == RUNState.PAUSED
            || s == RUNState.RUNNING
            || s == RUNState.STOPPING)
            return true;

        return false;
    }

    public RunRespMsg Pause()
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Posts the command as JSON and discards any response.
    /// </summary>
    public void RunCmd(SysCtrlCmd cmd)
    {
        HttpFuncs.HttpApi(ApiRoot + "SysCtrl/RunCmd", JsonConvert.SerializeObject(cmd), "post");
    }

    public bool RunMtdValue(MtdValue value)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// The remote copy is replaced only after the post returns without throwing, so a failed save
    /// leaves the last polled configuration in place and returns false.
    /// </summary>
    public bool SaveUsrCfg()
    {
        try
        {
            SetRemoteUsrCfg(_usrcfgCache);
            // Recording what was sent as the remote copy means the next poll finds no difference
            // if the instrument returns the same configuration, so the staged edits are not
            // reloaded over themselves.
            _usrcfgRemote = mConfig.Clone(_usrcfgCache);
            return true;
        }
        catch (Exception e)
        {
            Log.Error(e);
        }
        return false;
    }

    public void SaveSysCfg()
    {
    }

    #region 设置

    public bool SetDataRange(string name, double Min, double Max)
    {
        throw new NotSupportedException();
    }

    public bool SetDeviceState(DeviceState state)
    {
        throw new NotSupportedException();
    }

    public RunRespMsg RunSingleInject()
    {
        throw new NotSupportedException();
    }
    /// <summary>
    /// 开始执行收集循环次数
    /// </summary>
    /// <param name="times"></param>
    /// <param name="runseq"></param>
    /// <returns></returns>
    public RunRespMsg Start(int times, bool runseq = false)
    {
        // times and runseq become path segments: Start(3) requests ApiRoot +
        // "SysCtrl/Start/3/False", since a bool formats as True or False.
        return HttpFuncs.HttpApi<RunRespMsg>($"{ApiRoot}SysCtrl/Start/{times}/{runseq}");
    }

    public RunRespMsg Stop()
    {
        return HttpFuncs.HttpApi<RunRespMsg>(ApiRoot + "SysCtrl/Stop");
    }

    public RunRespMsg StopCurrentMtd()
    {
        return HttpFuncs.HttpApi<RunRespMsg>(ApiRoot + "SysCtrl/StopCurrentMtd");
    }

    public bool ToIdleState()
    {
        return HttpFuncs.HttpApi<bool>(ApiRoot + "SysCtrl/ToIdleState");
    }

    public bool ToMtdState(ref MtdValues v)
    {
        throw new NotSupportedException();
    }

    #endregion

    /// <summary>
    /// Runs for the life of the process; each pass sleeps 300 ms first, then skips all polling
    /// while WebApi reports no connection.
    /// </summary>
    private void ThreadRefresh()
    {
        while (true)
        {
            Thread.Sleep(300);
            try
            {
                if (!WebApi.GetInstance().Status.IsConnected) continue;

                // A null fetch never replaces the held status, and an unchanged one raises no
                // event.
                var remote1 = GetRunStatus();
                if (mConfig.GetMD5(remote1) != mConfig.GetMD5(_status)
                    && remote1 != null)
                {
                    _status = remote1;
                    SysStateChanged?.Invoke(_status, null);
                }

                // The second status is polled only when a current sequence exists and has OpenSeq2
                // set; a null cseq skips it.
                var cseq = SeqInterface.GetInstance().CurSeq;
                if (cseq is { OpenSeq2: true })
                {
                    var remote2 = GetRunStatus2();
                    if (mConfig.GetMD5(remote2) != mConfig.GetMD5(_status2)
                        && remote2 != null)
                    {
                        _status2 = remote2;
                        SysStateChanged?.Invoke(_status, null);
                    }
                }

                var usrcfg = GetRemoteUsrCfg();
                // A remote change replaces the remote copy and the staged copy with it.
                if (mConfig.GetMD5(usrcfg) != mConfig.GetMD5(_usrcfgRemote)
                    && usrcfg != null)
                {
                    Log.Info("用户在仪器上修改了系统配置");
                    _usrcfgRemote = usrcfg;
                    // Any unsaved edits in the staged copy are lost when the instrument's
                    // configuration changes.
                    _usrcfgCache = mConfig.Clone(usrcfg);
                }
            }
            catch (Exception e)
            {
                // A failure in any step ends only this pass; it is logged and polling continues
                // after the next sleep.
                Log.Error(e);
            }
        }
    }

    private SysCtrlStatus GetRunStatus()
    {
        return HttpFuncs.HttpApi<SysCtrlStatus>(ApiRoot + "SysCtrl/RunStatus");
    }

    private SysCtrlStatus GetRunStatus2()
    {
        return HttpFuncs.HttpApi<SysCtrlStatus>(ApiRoot + "SysCtrl/RunStatus2");
    }

    private SysCtrlUsrCfg GetRemoteUsrCfg()
    {
        return HttpFuncs.HttpApi<SysCtrlUsrCfg>(ApiRoot + "SysCtrl/GetUsrCfg");
    }

    /// <summary>
    /// Serializes the configuration to JSON and posts it; SaveUsrCfg ignores the returned string
    /// and counts only an exception as failure.
    /// </summary>
    private string SetRemoteUsrCfg(SysCtrlUsrCfg usrcfg)
    {
        var strjson = JsonConvert.SerializeObject(usrcfg);
        return HttpFuncs.HttpApi<string>(ApiRoot + "SysCtrl/SetUsrCfg", strjson, "post");
    }

    public RespMsg SetDatasIgnore(Dictionary<string, bool> ignorecfgs)
    {
        throw new NotSupportedException();
    }

    public RespMsg SetDatasIgnore(Dictionary<string, bool> ignorecfgs, int index)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Posts the value as JSON and returns the endpoint's RespMsg.
    /// </summary>
    public RespMsg SetData(MtdValue mtdValue)
    {
        var strjson = JsonConvert.SerializeObject(mtdValue);
        return HttpFuncs.HttpApi<RespMsg>(ApiRoot + "SysCtrl/SetData", strjson, "post");
    }
    /// <summary>
    /// Returns a new empty list, and the GetDataTable overloads return null, without contacting the
    /// instrument.
    /// </summary>
    public List<string> GetDataGroups()
    {
        return new List<string>();
    }

    public TableData GetDataTable(string ctrlname, bool showSetting = false)
    {
        return null;
    }

    public TableData GetDataTable(string ctrlname, string group, bool showSetting = false)
    {
        return null;
    }

    public List<DataStruct> GetPrevDatas(MtdValues mtd, double time)
    {
        throw new NotSupportedException();
    }

    #endregion
}
