/*
 * Collects signal samples from other modules, buffers them per plot channel, and streams them as
 * text commands to connected plot clients through the inherited socket server. It also keeps a
 * local LineSeries per channel. Init reads the system and user configs and builds the per-channel
 * lists, and SetModules subscribes to signal sources. Signal events flow through
 * Notify_SignalDataChanged into AddData or UpdatePoints. Run starts ThreadMonitor, whose
 * PeriodSend drains the buffers through Data2Plot and then sends database results through
 * Result2Plot. _plots, _singlePlotLine, _singlePlotInfo and _usrCfg.Channels are kept
 * index-aligned with _sysCfg.Channels, and Init must run before SetModules, Run or any client
 * connect, since all of them dereference _sysCfg.
 */
using OxyPlot;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;
namespace PelteTor.Modules
{
    /// <summary>
    /// 绘图服务
    /// </summary>
    public class RTPlotServer : ServerInterface2, IModule
    {
        /// <summary>
        /// 数据变化事件
        /// </summary>
        public event Action<int, PlotInfo> PlotDataChanged;
        /// <summary>
        /// RecvOK raises DataChanged with a null argument whenever a client reply is not an OK
        /// reply; ConnectTried raises StateChanged after each connection round.
        /// </summary>
        public event ModuleDef.DataChangedFunc DataChanged;
        public event ModuleDef.ModuleStateFunc StateChanged;
        /// <summary>
        /// Sources subscribed to Notify_SignalDataChanged. RemoveChannel walks this list to
        /// renumber the init commands of the signals that remain.
        /// </summary>
        private List<ISignalSource> _signals= new List<ISignalSource>();
        /// <summary>
        /// 用户配置
        /// </summary>
        private PlotUsrCfg _usrCfg =null;
        private string _usrCfgFile="";
        private string _sysCfgFile="";
        /// <summary>
        /// 系统配置
        /// </summary>
        private PlotSysCfg _sysCfg=null;
        /// <summary>
        /// Shared instance created lazily by GetInstance; the constructor is public, so other
        /// instances can still be made directly.
        /// </summary>
        private static RTPlotServer mSelf = null;
        /// <summary>
        /// Entry i belongs to _sysCfg.Channels[i]; i+1, written in hex, is the channel number in
        /// every client command prefix, e.g. index 10 gives "CB".
        /// </summary>
        private List<PlotInfo> _plots = new List<PlotInfo>();
        /// <summary>
        /// Result2Plot resends the result table whenever the database's last insert date differs
        /// from this value; ForgetLastInsertDate resets it so a reconnected client gets the results
        /// again.
        /// </summary>
        private string _lastInsertDate = "";
        /// <summary>
        /// Local per-channel lines. Each has its own ZeroTime in the matching _singlePlotInfo
        /// entry, set by SetRunState; points are added only while that ZeroTime is not NaN.
        /// </summary>
        private List<LineSeries> _singlePlotLine = new List<LineSeries>();
        List<PlotInfo> _singlePlotInfo = new List<PlotInfo>();

        /// <summary>
        /// 输入绘制消息列表（根据对应获得的数据可绘制出线条）
        /// </summary>
        public List<PlotInfo> Plots
        {
            get { return _plots;}
        }
        /// <summary>
        /// 系统配置
        /// </summary>
        public PlotSysCfg SysCfg
        {
            get { return _sysCfg; }
        }
        /// <summary>
        /// 用户配置
        /// </summary>
        public PlotUsrCfg UsrCfg
        {
            get { return _usrCfg; }
        }
        /// <summary>
        /// 版本号
        /// </summary>
        public string Version = "-------------";

        public ISysCtrl SysCtrl { get; set; }
        public IModule Parent { get; set; }
        public string SN { get; set; }
        /// <summary>
        /// 构造函数
        /// </summary>
        public RTPlotServer()
        {

        }

        /// <summary>
        /// 析构函数
        /// </summary>
        ~RTPlotServer()
        {

        }

        /// <summary>
        /// 返回当前实例
        /// </summary>
        /// <returns>返回RealTimePlot实例</returns>
        public static RTPlotServer GetInstance()
        {
            if (mSelf == null)
            {
                mSelf = new RTPlotServer();
            }
            return mSelf;
        }

        /// <summary>
        /// Returns false if either XML config fails to load, and leaves the lists empty in that
        /// case. The user channel list is padded so it is at least as long as the system list: with
        /// 3 system channels and 1 user channel, two default user entries are added.
        /// </summary>
        public bool Init(string sysFile, string usrFile)
        {
            _usrCfgFile = usrFile;
            _sysCfgFile = sysFile;
            _sysCfg = mConfig.XmlRead(sysFile, typeof(PlotSysCfg), false) as PlotSysCfg;
            _usrCfg = mConfig.XmlRead(usrFile, typeof(PlotUsrCfg), false) as PlotUsrCfg;

            if (null == _sysCfg || null == _usrCfg)
            {
                return false;
            }

            for (int i = 0; i < _sysCfg.Channels.Count; i++)
            {
                if (_usrCfg.Channels.Count <= i)
                {
                    _usrCfg.Channels.Add(new PlotChannelUsrCfg());
                }
                PlotInfo myPlot = new PlotInfo();
                myPlot.IsValid = _sysCfg.Channels[i].IsAvailable;
                myPlot.Name = _sysCfg.Channels[i].DataName;
                _plots.Add(myPlot);

                // Lines built here are always red, whereas channels added later by
                // CreateNewChannel take their colour from the user config's RawLineColor.
                LineSeries line = PlotDef.LineCreate();
                line.Color = OxyColor.FromArgb(255, 255, 0, 0);
                line.Title = _sysCfg.Channels[i].DataName;
                line.StrokeThickness = 1;
                _singlePlotLine.Add(line);
                _singlePlotInfo.Add(new PlotInfo());
            }
            return true;
        }

        /// <summary>
        /// 开始运行
        /// </summary>
        public void Run()
        {
            try
            {
                // Calls the inherited int/string Init overload, not the config reader above. The
                // configured port is shifted by the user's PortBase: Port 9502 with PortBase 10000
                // gives 10002.
                Init(_sysCfg.Port - 9500 + mConfig.UsrCfg.PortBase, "127.0.0.1");
                // The background flag keeps this endless loop from holding the process open, and
                // the lowest priority lets it yield to other work.
                Thread threadUpdate = new Thread(ThreadMonitor);
                threadUpdate.Name = "RTPlotServer";
                threadUpdate.IsBackground = true;
                threadUpdate.Priority = ThreadPriority.Lowest;
                threadUpdate.Start();
            }
            catch (Exception ex)
            {
            	// If the server Init throws, the monitor thread is never started and the error is
            	// only logged.
            	Log.Error(ex);
            }
        }

        public List<IModule> GetChildren()
        {
            return null;
        }

        public DataStruct GetData(string name)
        {
            return null;
        }

        public string GetVersion()
        {
            return Version;
        }

        public string GetName()
        {
            // Throws if the system config was not loaded, since _sysCfg is still null.
            return _sysCfg.Name;
        }

        public List<ErrorCfg> GetErrorCfgs()
        {
            return null;
        }

        public List<MtdItem> GetMtdItems()
        {
            return null;
        }

        /// <summary>
        /// Reports RUNING only while a client is connected; the config state does not affect the
        /// result.
        /// </summary>
        public ModuleState GetState()
        {
            if (HasClient())
            {
                return ModuleState.RUNING;
            }
            return ModuleState.NOT_INITIAL;
        }

        /// <summary>
        /// Builds the four setup commands for one channel: clear, name and colour, Y unit, and X
        /// unit. The command names also act as keys, because CreateNewChannel and RemoveChannel
        /// find and delete entries in InitCmds by name. If reading the config or parsing the colour
        /// throws, the error is logged and an empty list is returned.
        /// </summary>
        public List<ClientCmd> CreatePlotInitCmds(int index, ISignalSource signal)
        {
            List<ClientCmd> lst = new List<ClientCmd>();
            try
            {
                SignalCfg cfg = signal.GetSignalCfg();
                // The colour string is parsed only so that its R, G and B components can be
                // written into the config command.
                OxyColor rgb = OxyColor.Parse(cfg.SignalColor);
                lst = new List<ClientCmd>()
                {
                    new ClientCmd()
                    {
                        name=$"Clear Plot {index+1}",
                        cmd=$"C{index+1:X}ssSY null",
                        waitTime=5000
                    },
                    new ClientCmd()
                    {
                        name=$"Config Plot {index+1}",
                        cmd=$"C{index+1:X}ssSY {signal.SignalName},1,{rgb.R},{rgb.G},{rgb.B},{cfg.Type}",
                        waitTime=5000
                    },
                    new ClientCmd()
                    {
                        name=$"Config Plot {index+1} Y-Axis",
                        cmd=$"C{index+1:X}ssYU {signal.GetSignalCfg().Unit}",
                        waitTime=5000
                    },
                    new ClientCmd()
                    {
                        name=$"Config Plot {index+1} X-Axis",
                        cmd=$"C{index+1:X}ssXU {signal.GetSignalCfg().XUnit}",
                        waitTime=5000
                    }
                };
            }catch(Exception ex)
            {
                Log.Error(ex);
            }
            return lst;

        }
        /// <summary>
        /// Adds a plot channel for an enabled signal whose name is not yet in the system config; a
        /// second signal with the same name gets no channel. The new system channel's Id equals the
        /// previous channel count. The plot, line and user entries are appended at the same
        /// position so the lists stay aligned.
        /// </summary>
        void CreateNewChannel(IModule m, ISignalSource signal)
        {
            try
            {
                if (false == signal.GetSignalCfg().Enable)
                    return;
                if (_sysCfg.Channels.Find(a => { return a.DataName == signal.SignalName; }) != null)
                    return;
                PlotChan c = new PlotChan()
                {
                    DataName=signal.SignalName,
                     DataSource=m.GetName(),
                     DataUnit=signal.GetSignalCfg().Unit,
                     IsAvailable=true,
                     Id=_sysCfg.Channels.Count
                    ,
                     RawFileName=signal.SignalName+"_RawData.raw"
                };
                _sysCfg.Channels.Add(c);
                PlotChannelUsrCfg pc = null;
                var p= new PlotInfo() { IsValid = c.IsAvailable, Name = c.DataName, Cfg = signal.GetSignalCfg() };
                _plots.Add(p);
                // Reuses the user entry at the new plot's position when one exists. For example,
                // if _plots now has 4 entries and there are 5 user entries, entry 3 is taken;
                // otherwise a default entry is appended.
                if (_usrCfg.Channels.Count>=_plots.Count)
                {
                    pc = _usrCfg.Channels[_plots.Count - 1];
                }else
                {
                    pc = new PlotChannelUsrCfg();
                    _usrCfg.Channels.Add(pc);
                }

                LineSeries line = PlotDef.LineCreate();
                // OxyColor.Parse throws on an unparsable RawLineColor. In that case the catch
                // below logs it, and the system channel and plot entry added above remain without
                // a matching line.
                line.Color = OxyColor.Parse(pc.RawLineColor);
                line.Title = m.GetName();
                line.StrokeThickness = 1;
                _singlePlotLine.Add(line);
                _singlePlotInfo.Add(new PlotInfo());
                _signals.Add(signal);
                signal.SignalReceived += Notify_SignalDataChanged;
                // The channel number comes from the plot count, so it only matches the system
                // channel position while both lists have the same length.
                var initcmds = CreatePlotInitCmds(_plots.Count - 1, signal);
                // The clear command goes to the front of InitCmds and the other three go to the
                // end, so a client clears every plot before any plot is configured.
                _sysCfg.InitCmds.Insert(0, initcmds[0]);
                for (int i = 1;i< initcmds.Count; i++)
                {
                    _sysCfg.InitCmds.Add(initcmds[i]);
                }
            }catch(Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Finds the position by signal name and removes that position from every parallel list,
        /// keeping them aligned. When the name is not found (index -1), the lists are left alone,
        /// but the system entries, raw file name and subscription are still removed.
        /// </summary>
        void RemoveChannel(IModule m, ISignalSource signal)
        {
            try
            {
                int index = _sysCfg.Channels.FindIndex(a => { return a.DataName.Equals(signal.SignalName); });
                if (index >= 0 && index < _plots.Count)
                {
                    _plots.RemoveAt(index);
                }
                if (index >= 0 && index < _singlePlotInfo.Count)
                {
                    _singlePlotInfo.RemoveAt(index);
                }
                if (index >= 0 && index < _singlePlotLine.Count)
                {
                    _singlePlotLine.RemoveAt(index);
                }
                if (index >= 0 && index < _usrCfg.Channels.Count)
                {
                    _usrCfg.Channels.RemoveAt(index);
                }
                _sysCfg.Channels.RemoveAll(a => { return a.DataName == signal.SignalName; });
                // The file name is rebuilt with the same suffix that CreateNewChannel uses for
                // RawFileName, so only that signal's raw file entry is dropped.
                this.SysCtrl.SysCfg.RawDataName.RemoveAll(a=> { return a ==(signal.SignalName + "_RawData.raw"); });
                signal.SignalReceived -= Notify_SignalDataChanged;
                _signals.Remove(signal);
                // Indices shift after a removal: the commands made for the removed channel are
                // dropped, and those made for each later channel are made again at its new channel
                // index. Configured commands stay.
                var rmvcmds= CreatePlotInitCmds(index, signal);
                // Commands are matched by name because the names carry the channel number;
                // configured commands with other names are untouched.
                _sysCfg.InitCmds.RemoveAll(a => rmvcmds.Exists(b => b.name == a.name));
                for (int i = 0; i < _signals.Count; i++)
                {
                    // Example: the channel at index 1 is removed, and a signal that sat at index 2
                    // now finds c = 1. CreatePlotInitCmds(2) rebuilds its old "Plot 3" names to
                    // delete them, and CreatePlotInitCmds(1) adds "Plot 2" commands. Signals
                    // without a channel return -1 and are skipped by the check below.
                    int c = _sysCfg.Channels.FindIndex(a => a.DataName == _signals[i].SignalName);
                    if (index < 0 || c < index)
                        continue;
                    var oldcmds = CreatePlotInitCmds(c + 1, _signals[i]);
                    // A signal with no commands under its old number, such as one that SetModules
                    // only subscribed, gets no new commands either.
                    if (_sysCfg.InitCmds.RemoveAll(a => oldcmds.Exists(b => b.name == a.name)) == 0)
                        continue;
                    var initcmds = CreatePlotInitCmds(c, _signals[i]);
                    _sysCfg.InitCmds.Insert(0, initcmds[0]);
                    for (int j = 1; j <  initcmds.Count; j++)
                    {
                        _sysCfg.InitCmds.Add(initcmds[j]);
                    }
                }
                // Only the clear command for the removed position is broadcast to connected
                // clients, and none when the signal had no channel.
                if (index >= 0)
                    BroadcastData(rmvcmds[0].cmd);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }
        /// <summary>
        /// Keeps the module list and wires each signal source. A single-signal module whose name
        /// matches a channel's DataSource is only subscribed, and only if that channel is enabled;
        /// it gets no new plot entry or init commands. If its name matches no channel, a channel is
        /// created. Multi-signal modules get a channel per signal and a list-change handler. Other
        /// modules are ignored.
        /// </summary>
        public void SetModules(List<IModule> modules)
        {
            _modules = modules;
            foreach (var m in _modules)
            {
                ISignalSource s = m as ISignalSource;
                if (s!= null)
                {
                   // Matches on the module name, not the signal name, and takes the first channel
                   // from that module.
                   var cfg= _sysCfg.Channels.Find(a => { return a.DataSource == m.GetName(); });

                    if (cfg != null)
                    {
                        //设置了启用，才创建新数据通道
                        if (cfg.IsAvailable == true)
                        {
                            s.SignalReceived += Notify_SignalDataChanged;
                            _signals.Add(s);
                        }
                    }else
                    {
                        CreateNewChannel(m, s);
                    }
                }else
                {
                    ISignalSources ss = m as ISignalSources;
                    if (ss!= null)
                    {
                      for(int i=0;i< ss.Signals.Count; i++)
                        {
                            CreateNewChannel(m, ss.Signals[i]);
                        }
                        ss.SignalListChanged += SignalListChanged;
                    }
                }
            }
        }
        private List<IModule> _modules;
        /// <summary>
        /// Both branches run under the InitCmds lock, so a change to the channel list cannot
        /// interleave with a client's init sequence, PeriodSend or SetRunState.
        /// </summary>
        private void SignalListChanged(ISignalSources source, ListChangedType t, ISignalSource s)
        {
            try
            {
                switch (t)
                {
                    case ListChangedType.ItemAdded:
                        // Connected clients get the new channel's setup commands at once, 10 ms
                        // apart; clients that connect later receive them from InitCmds instead.
                        lock(_sysCfg.InitCmds)
                        {
                            int plots = _plots.Count;
                            CreateNewChannel(source as IModule, s);
                            // Only a channel that was created is announced.
                            var initcmds= _plots.Count > plots ? CreatePlotInitCmds(_plots.Count - 1, s) : new List<ClientCmd>();
                            for (int j = 0; j < initcmds.Count; j++)
                            {
                                BroadcastData(initcmds[j].cmd);
                                Thread.Sleep(10);
                            }
                            Log.Info($"{_sysCfg.Name} after add {s.SignalName} signals count={_signals.Count}, plot count={_plots.Count}, cmds count:{_sysCfg.InitCmds.Count}");
                        }
                        break;
                    case ListChangedType.ItemDeleted:
                        lock (_sysCfg.InitCmds)
                        {
                            RemoveChannel(source as IModule, s);
                            Log.Info($"{_sysCfg.Name} after remove {s.SignalName} signals count={_signals.Count}, plot count={_plots.Count}, cmds count:{_sysCfg.InitCmds.Count}");
                        }
                        break;
                    // Changes to an existing signal are ignored.
                    case ListChangedType.ItemChanged:
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        public bool SetDataRange(string key, double Min, double Max)
        {
            // Data ranges are not supported here; the call always reports failure.
            return false;
        }

        /// <summary>
        /// Handles the configured zeroing method. Params[0] must match the configured first value.
        /// Params[1], when present, is a 1-based channel number, and 0 or an absent value selects
        /// all channels. For example, Params[1] = 2 marks only _plots[1]. Each selected plot gets
        /// the current time in milliseconds as ZeroTickPC, which the next AddData for that plot
        /// turns into a zero-shift command.
        /// </summary>
        public bool SetMtdValue(MtdValue data)
        {
            if (data.Name== _sysCfg.ZeroMtd.Name
                && data.Params.Count > 0 && _sysCfg.ZeroMtd.Params.Count > 0 )
            {
                int index = 0;
                if (data.Params.Count > 1)
                {
                    index = AConvert.ToInt32(data.Params[1].Value);
                }else
                {
                    index = 0;
                }
                if(data.Params[0].Value.ToString() == _sysCfg.ZeroMtd.Params[0].Value.ToString())
                {
                    for (int i = 0; i < _plots.Count; i++)
                    {
                        lock (_plots[i])
                        {
                            if (index != 0 && i != (index - 1))
                                continue;
                            _plots[i].ZeroTickPC = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                        }
                    }
                    // Returns true whenever the first value matched, even if the channel number
                    // selects no existing plot.
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// For any state other than RUNNING or STAY, each local line's ZeroTime is reset to NaN, so
        /// Data2Plot stops adding points to it. On RUNNING or STAY, each line without a zero first
        /// flushes every valid plot to the clients through Data2Plot. It then clears its points and
        /// takes its channel's NextBeginTime as the new zero, so the line restarts at t = 0 from
        /// the next sample.
        /// </summary>
        public void SetRunState(RUNState state)
        {
            // The channel lists change under the InitCmds lock (SignalListChanged).
            lock (_sysCfg.InitCmds)
            for (int i=0;i< _singlePlotInfo.Count;i++)
            { 
                switch (state)
                {
                    case RUNState.RUNNING:
                    case RUNState.STAY:
                        break;
                    default:
                        if (!double.IsNaN(_singlePlotInfo[i].ZeroTime))
                        {
                            _singlePlotInfo[i].ZeroTime = double.NaN;
                        }
                        continue;
                }

                if (state == RUNState.RUNNING || state == RUNState.STAY)
                {
                    if (double.IsNaN(_singlePlotInfo[i].ZeroTime))
                    {
                        for (int j = 0; j < _plots.Count; j++)
                        {
                            if (_plots[j].IsValid)
                            {
                                Data2Plot(j);
                            }
                        }
                        _singlePlotLine[i].Points.Clear();
                        _singlePlotInfo[i].ZeroTime = _plots[i].NextBeginTime;
                    }
                }
            }
        }
        /// <summary>
        /// 获取单曲线实例
        /// </summary>
        /// <param name="index">获取曲线的索引</param>
        /// <returns>返回曲线实例</returns>
        public LineSeries GetSingleLine(int index)
        {
            // An index outside 0 to GetLineCount() - 1 throws ArgumentOutOfRangeException.
            return _singlePlotLine[index];
        }

        /// <summary>
        /// 获取单曲线范围数据
        /// beginIndex不小于0小于单曲线列表的总点数
        /// length不小于1小于单曲线列表的总点数
        /// beginIndex+length小于单曲线列表的总点数
        /// 返回从beginIndex开始的指定个数单曲线数据
        /// 返回的实际点数可能少于指定个数，比如传入possition:3 ,count：100
        /// 而列表中只有5个点。所以返回的5个点的单曲线。
        /// </summary>
        /// <param name="lineIndex">多line中的line索引</param>
        /// <param name="beginIndex">返回的第一个点位置</param>
        /// <param name="length">返回的数据量</param>
        /// <returns>返回满足范围条件的曲线实例</returns>
        public LineSeries GetSingleLineRange(int lineIndex,int beginIndex, int length)
        {
            // Copies into a new series only the points that exist in the range. For example, with
            // 5 points, beginIndex 3 and length 100, it returns the points at indices 3 and 4. A
            // negative beginIndex throws.
            LineSeries lines = new LineSeries();
            for (int i = beginIndex; i < _singlePlotLine[lineIndex].Points.Count && i<(beginIndex+length); i++)   //从beginIndex开始获取指定的个数
            {
                lines.Points.Add(_singlePlotLine[lineIndex].Points[i]);
            }
            return lines;
        }
        /// <summary>
        /// 获取总的曲线数
        /// </summary>
        /// <returns>返回总的曲线数</returns>
        public int GetLineCount()
        {
            return _singlePlotLine.Count;
        }
        /// <summary>
        /// Disconnects are only passed to the base class. A new connection gets the whole InitCmds
        /// sequence on a worker task, so the socket event returns at once.
        /// </summary>
        protected override void ClientConnectEvent(string client, bool isconnect)
        {
            base.ClientConnectEvent(client, isconnect);
            if (isconnect == false)
                return;
            Task.Run(() => 
            {
                try
                {
                    // Clients stays locked for the whole init sequence, so PeriodSend waits on it
                    // until initialisation ends. The Initing flag additionally makes PeriodSend
                    // skip a round. InitCmds is locked first, as SignalListChanged locks it while
                    // it changes the list and broadcasts.
                    lock (_sysCfg.InitCmds)
                    lock (Clients)
                    {
                        Clients[client].Initing = true;
                        Log.Info("[" + _sysCfg.Name + "]开始初始化客户端" + client);
                        // The client socket's monitor is held for the whole sequence. The finally
                        // block below releases it only if GetClient still returns a socket for
                        // this client.
                        Monitor.Enter(GetClient(client));
                        string strRecv = "";
                        //发送初始化命令，并等待反馈
                        for (int i = 0; i < _sysCfg.InitCmds.Count; i++)
                        {
                            object[] paramList = new object[_sysCfg.InitCmds[i].paramList.Count];
                            for (int n = 0; n < paramList.Length; n++)
                            {
                                paramList[n] = _sysCfg.InitCmds[i].paramList[n];
                            }
                            // Each command is a composite format string filled from its own
                            // paramList, so any braces in cmd are read as placeholders.
                            string initCmd = string.Format(_sysCfg.InitCmds[i].cmd, paramList);
                            strRecv = SendData(client, initCmd, _sysCfg.InitCmds[i].waitTime);
                            // An empty reply ends the sequence without disconnecting. The finally
                            // block still clears Initing, and the client then receives periodic
                            // data without the remaining setup.
                            if (string.IsNullOrEmpty(strRecv))
                            {
                                return;
                            }
                            else
                            {

                                // Entries with waitTime 0 skip the reply check. For the others,
                                // RecvOK requires the second space-separated field to be "0":
                                // "C1ssSY 0" passes, while "C1ssSY 1" disconnects the client.
                                if (_sysCfg.InitCmds[i].waitTime != 0 && RecvOK(strRecv) == false)
                                {
                                    Log.Info($"[{_sysCfg.Name}]客户端{client}反馈{initCmd}错误{strRecv}，断开连接");
                                    DisConnect(client);
                                    return;
                                }
                            }

                        }
                        // A newline is appended before parsing the version reply. When the parse
                        // yields at least two fields, the second becomes the suffix of the
                        // reported Version.
                        string msg = SendData(client, "CMssVR ?", 1000);
                        msg += "\n";
                        string[] strs = ParseStrFormat(msg);
                        if (strs.Length < 2)
                            return;
                        Version = "PlotRealTime_" + strs[1];
                    }

                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
                finally
                {
                    Log.Info("[" + _sysCfg.Name + "]结束初始化客户端" + client);
                    try
                    {
                        // Clearing Initing lets PeriodSend resume sending to every client on its
                        // next round.
                        lock (Clients)
                        {
                            if (Clients.ContainsKey(client))
                            {
                                Clients[client].Initing = false;
                            }
                        }
                        Socket s = GetClient(client);
                        if (s != null)
                        {
                            Monitor.Exit(s);
                        }
                    }
                    catch(Exception ex)
                    {
                        Log.Error(ex);
                    }
                }
            });
        }
        #region 数据更新
        /// <summary>
        /// 用于更新数据的线程函数
        /// </summary>
        private void ThreadMonitor()
        {
            // Runs for the process lifetime. With a client, each round is one PeriodSend, which
            // sleeps UpdateTime itself. Without one, it waits 2 s and updates the connection error
            // flags. Exceptions are logged and the loop continues.
            while (true)
            {
                try
                {
                    if (HasClient())
                    {
                        PeriodSend();
                    }
                    else
                    {
                        Thread.Sleep(2000);
                        try
                        {
                            ConnectBeginTrying();  //没有客户端连接时，重新发起连接尝试
                            ConnectTried();
                        }catch//若没有成功或异常
                        {
                            ConnectTried();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }
        }
        #endregion
        /// <summary>
        /// Makes only the first round without a client set the INIT_CONNECT error and forget the
        /// last insert date.
        /// </summary>
        bool _firstConnect = true;
        protected void ConnectBeginTrying()
        {
            if (_firstConnect)   //第一次不更新上次状态
            {
                ForgetLastInsertDate();
                ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorHandler.BASIC_MODULE_ERRORDEF.INIT_CONNECT, true);
                _firstConnect = false;
            }
        }
        
        /// <summary>
        /// After each round without a client, StateChanged is raised and INIT_CONNECT is cleared.
        /// DISCONNECT is set while no client is connected; with a client, TIMEOUT_2S is set
        /// instead. Forgetting the insert date makes Result2Plot resend results once a client is
        /// back.
        /// </summary>
        protected void ConnectTried()    //连接尝试结束
        {
            var evt = StateChanged;
            if (evt != null)
            {
                evt(this);
            }
            ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorHandler.BASIC_MODULE_ERRORDEF.INIT_CONNECT, false);
            ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorHandler.BASIC_MODULE_ERRORDEF.DISCONNECT, !HasClient());
            if (HasClient())
            {
                ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorHandler.BASIC_MODULE_ERRORDEF.TIMEOUT_2S, true);
            }
            else
            {
                ForgetLastInsertDate();
            }
        }

        /// <summary>
        /// 定时发送数据到客户端
        /// </summary>
        protected bool PeriodSend()
        {
            //一个轮任务完成，等待间隔
            Thread.Sleep(_sysCfg.UpdateTime);
            // If any client is still being initialised, the whole round is skipped so no plot data
            // reaches a client before its setup commands. The buffers are then drained on a later
            // round.
            lock (Clients)
            {
                foreach (var c in Clients)
                {
                    if (c.Value.Initing)
                    {
                        Log.Info("[" + _sysCfg.Name + "]正在初始化客户端" + c.Key);
                        return false;
                    }
                }
            }
            //根据通道数据，画线条数据
            // The channel lists change under the InitCmds lock (SignalListChanged).
            lock (_sysCfg.InitCmds)
            for (int i = 0; i < _plots.Count; i++)
            {
                // Disabled channels keep their buffers; AddData still fills them, but they are
                // never sent.
                if (_plots[i].IsValid)   
                {
                    if (Data2Plot(i) == false)
                        return false;
                }
            }
            //画结果界面数据
            Result2Plot();
            return true;
        }
        /// <summary>
        /// Only enabled channels are matched, by signal name, and the channel's position is used as
        /// the plot index, which relies on the lists staying aligned. Table signals are accepted
        /// but not plotted.
        /// </summary>
        private void Notify_SignalDataChanged(ISignalSource source)
        {
            int index=_sysCfg.Channels.FindIndex(a=> { return a.IsAvailable && a.DataName == source.SignalName; });
            if (index < 0)
                return ;

            SignalType st = source.GetSignalCfg().Type;
            switch (st)
            {
                case SignalType.DATA_DOUBLE:
                    AddData(index, source.BeginTime, source.IntervalTime, source.Datas);
                    break;
                case SignalType.DATA_XY_DOUBLE:
                    UpdatePoints(index, source.XYDatas);
                    break;
                case SignalType.DATA_TABLE:
                    break;
            }

        }

        private void ForgetLastInsertDate()
        {
            _lastInsertDate = "";
        }

       
        /// <summary>
        /// 收到数据后增加到数组
        /// </summary>
        /// <param name="data">收到的数据</param>
        public void AddData(int index,double begin, double interval,List<double> data)
        {
            // Samples that arrive while no client is connected are dropped. Times appear to be in
            // milliseconds, since Data2Plot divides them by 60000 to send minutes. NextBeginTime
            // is the time the next buffered sample should have. datastart is the number of leading
            // samples already covered: with NextBeginTime 1000, begin 900 and interval 50,
            // datastart is 2 and the first two samples are skipped.
            if (HasClient() == false)
            {
                return;
            }
            if (null == data || data.Count == 0)
                return;
                lock (_plots[index])
            {
                _plots[index].IntervalTime=interval ;
                // The first batch, or the first after ZeroTime is reset to NaN, sets all three
                // times to its begin time.
                if (double.IsNaN(_plots[index].ZeroTime))
                {
                    _plots[index].ZeroTime = begin;
                    _plots[index].BeginTime = begin;
                    _plots[index].NextBeginTime = begin;
                }
                int datastart = Convert.ToInt32((_plots[index].NextBeginTime - begin) / interval);
                // A negative datastart means a gap. With NextBeginTime 1000, begin 1200 and
                // interval 50, datastart is -4. Four fillers are added until NextBeginTime reaches
                // 1200, and then the whole batch is appended.
                if (datastart < 0)
                {
                    //防止console时间相差12小时，10-6.8---10-6
                    if (datastart >= -1200)
                    {
                        while (_plots[index].NextBeginTime < begin)
                        {
                            double filler;
                            // A filler is the first new sample when nothing has been sent or
                            // buffered yet. Otherwise it is the average of the first new sample
                            // and the last buffered value, or the last sent value when the buffer
                            // is empty.
                            if ((_plots[index].Datas.Count == 0) && (double.IsNaN(_plots[index].LastData)))
                            {
                                filler = data[0];
                            }else if(_plots[index].Datas.Count == 0)
                            {
                                filler = (_plots[index].LastData + data[0]) /2;
                            }
                            else
                            {
                                filler = (_plots[index].Datas[_plots[index].Datas.Count - 1] + data[0]) / 2;
                            }
                            _plots[index].Datas.Add(filler);
                            _plots[index].NextBeginTime += interval;
                        }
                    }
                    else
                    {
                        Log.Error("[" + _sysCfg.Name + "] 接收到" + (-datastart / 20) + "s后数据,时间太久,不再插值补偿");
                        // Gaps larger than 1200 intervals are not filled; the timeline jumps to
                        // the batch's begin time.
                        _plots[index].NextBeginTime = begin;
                    }
                    datastart = 0;
                }
                for (int i = datastart; i < data.Count; i++)
                {
                    _plots[index].Datas.Add(data[i]);
                    _plots[index].NextBeginTime += interval;
                }
                // A pending zero request places the new zero at the end time of this batch minus
                // the milliseconds elapsed since the request, rounded down to a multiple of 50.
                // For example, begin 10000, interval 50 and 20 samples end at 11000; 130 ms
                // elapsed gives 10870, then 10850. With ZeroTime 0, the queued shift is
                // 10850/60000 ≈ 0.18 minutes.
                if(_plots[index].ZeroTickPC>0)
                {
                    long currenttick = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                    double newZero = begin+interval* data.Count - (currenttick - _plots[index].ZeroTickPC);
                    newZero -= (newZero % 50);
                    lock (SyncCmds)
                    {
                        SyncCmds.Add(string.Format("C{0:X}ssZS {1}", index + 1, (newZero - _plots[index].ZeroTime) / 60000));
                    }
                    _plots[index].ZeroTime = newZero;
                    _plots[index].ZeroTickPC = 0;
                }
                // The queue is drained by Data2Plot only while clients are served, so a backlog
                // above 100 commands is logged and discarded.
                lock (SyncCmds)
                if (SyncCmds.Count > 100)
                {
                    Log.Error($"{_sysCfg.Name} have too many SyncCmd: {SyncCmds.Count}");
                    SyncCmds.Clear();
                }
            }
        }

        /// <summary>
        /// 更新点数据，先清空原有数据，并保存新数据
        /// </summary>
        /// <param name="data">新数据</param>
        public void UpdatePoints(int index,List<DataPoint> points)
        {
            // Each call replaces the buffered XY points, so only the latest batch before the next
            // Data2Plot is sent. Calls without a client or with no points leave the buffer as it
            // was.
            if (HasClient() == false)
            {
                return;
            }
            if (points == null || points.Count == 0)
                return;
            lock (_plots[index])
            {
                _plots[index].Points.Clear();
                _plots[index].Points.AddRange(points);
            }
        }
        /// <summary>
        /// An OK reply has at least two space-separated fields after newlines are removed, and its
        /// second field is exactly "0". Every other reply, including an empty one, raises
        /// DataChanged.
        /// </summary>
        private bool RecvOK(string strRecv)
        {
            bool result = true;
            if (strRecv == "")
            {
                result = false;
            }
            else
            {
                strRecv = strRecv.Replace("\n", "");
                if (strRecv.Split(' ').Length < 2)
                {
                    result = false;
                }
                else
                {
                    if (strRecv.Split(' ')[1] != "0")
                    {
                        result = false;
                    }
                    else
                    {
                        result = true;
                    }
                }
            }
            if (result == false && DataChanged != null)
            {
                DataChanged(null);
            }
            return result;
        }

        /// <summary>
        /// Zero-shift commands queued by AddData on signal threads and sent by Data2Plot on the
        /// monitor thread; both sides lock the list.
        /// </summary>
        List<string> SyncCmds = new List<string>();
        /// <summary>
        /// Pending zero-shift commands go out first, followed by a pause of 50 ms per command, so
        /// clients apply a shift before the data measured against it. XY channels send their points
        /// as JSON and clear them. Other channels send one SD command with the batch start relative
        /// to ZeroTime in minutes, the interval in minutes, and each value to 5 decimals.
        /// </summary>
        bool Data2Plot(int index)
        {
            int txtcmd = 0;
            lock (SyncCmds)
            {
                if (SyncCmds.Count > 0)
                {
                    txtcmd = SyncCmds.Count;
                    SyncCmds.ForEach(BroadcastData);
                    SyncCmds.Clear();
                }
            }
            if (txtcmd > 0)
                Thread.Sleep(50 * txtcmd );
            lock (_plots[index])
            {
                if (_plots[index].Cfg.Type == SignalType.DATA_XY_DOUBLE)
                {
                    if (_plots[index].Points.Count > 0)
                    {
                        String sendMsg = string.Format(CultureInfo.InvariantCulture,
                            "C{0:X}ssPS {1}", index + 1, Newtonsoft.Json.JsonConvert.SerializeObject(_plots[index].Points));
                        BroadcastData(sendMsg);
                        _plots[index].Points.Clear();
                    }
                    return true;
                }
                if (_plots[index].Datas.Count==0)
                {
                    return true;
                }
                // Example: BeginTime 70000, ZeroTime 10000 and interval 50 for channel 0 give
                // "C1ssSD 1.00000,0.00083333" followed by the values.
                String strsend = string.Format(CultureInfo.InvariantCulture,
                    "C{0:X}ssSD {1:0.00000},{2:0.00000000}", index + 1, (_plots[index].BeginTime - _plots[index].ZeroTime) / 60000, _plots[index].IntervalTime / 60000);
                for (int i = 0; i < _plots[index].Datas.Count; i++)
                {
                    //发送数据
                    strsend += "," + _plots[index].Datas[i].ToString("0.00000", CultureInfo.InvariantCulture);
                    if (!double.IsNaN(_singlePlotInfo[index].ZeroTime))
                    {
                        // t1 is the sample's time in minutes since the local line's zero; samples
                        // from before that zero are not drawn.
                        double t1 = (_plots[index].BeginTime - _singlePlotInfo[index].ZeroTime + i * _plots[index].IntervalTime) / 60000;
                        if (t1 >= 0)
                        {
                            lock (_singlePlotLine[index].Points)
                            {
                                _singlePlotLine[index].Points.Add(new DataPoint(t1, _plots[index].Datas[i]));
                            }
                        }
                    }
                }
                if (_plots[index].Datas.Count > 0)
                {
                    // LastData is kept after the buffer is cleared so that AddData can average
                    // across a later gap.
                    _plots[index].LastData = _plots[index].Datas[_plots[index].Datas.Count - 1];
                }
                if (null != PlotDataChanged)
                {
                    // Handlers run before the buffer is cleared, so they see the batch that is
                    // being sent.
                    PlotDataChanged(index, _plots[index]);
                }
                _plots[index].Datas.Clear();
                // The next batch starts where this one ended, which is where AddData's timeline
                // now points.
                _plots[index].BeginTime = _plots[index].NextBeginTime;
                //更新单曲线显示
                PlotDef.UpdateView(_singlePlotLine[index].Parent as PlotModel);
                //发送新数据给经PLOT控件
                BroadcastData(strsend);
                return true;
            }
        }
        /// <summary>
        /// 把结果数据全部传送的对话框
        /// </summary>
        void Result2Plot()
        {
            string lastinsertdate = Sqliter.GetInstance().GetLastInsertDate();
            if (_lastInsertDate != lastinsertdate)
            {
                _lastInsertDate = lastinsertdate;
                Thread.Sleep(1000);
                string strcur = Sqliter.GetInstance().GetLastResultDate("");
                // The stored date is updated before this conversion, so if the conversion or the
                // query throws, the same date is not retried until it changes again or is
                // forgotten.
                DateTime cur = Convert.ToDateTime(strcur);
                DataTable dt = Sqliter.GetInstance().GetRecord(cur, cur, 0, 100, false, "");
                //发送清空数据记录命令
                string sendMsg = "RSssBG " + strcur;
                BroadcastData(sendMsg);
                Thread.Sleep(10);
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    sendMsg = "RSssAD ";
                    sendMsg += (dt.Rows[i][6].ToString()) + ",";
                    sendMsg += (dt.Rows[i][8].ToString()) + ",";
                    sendMsg += (dt.Rows[i][9].ToString()) + ",";
                    sendMsg += (dt.Rows[i][10].ToString()) + ",";
                    sendMsg += dt.Rows[i][11].ToString();

                    BroadcastData(sendMsg);
                    Thread.Sleep(10);//添加延时函数
                }
                sendMsg = "RSssFS OK";
                Thread.Sleep(10);
                BroadcastData(sendMsg);
            }
        }
    }
}
