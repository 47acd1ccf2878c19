/*
 * Polls and sets two inlet/column channels through the SEPC module. SetModules looks for the SEPC,
 * the CBoard and the P60040 whose name matches the configured temperature controller, and starts a
 * background polling thread only when it finds all three. Each pass queries gas type, purge flow
 * and column flow, caches them in InletStatus and ColStatus, derives split flow and raises
 * DataChanged for items whose change flag was set. Channel 2 is polled only when its back inlet
 * exists. SetMtdValue turns method values into SEPC set commands, and GetData reads the cached
 * values back by name; Init must run before SetModules, GetName, GetData or SetMtdValue, because
 * they read the loaded system config.
 */
using PelteTor.DataDef;
using PelteTor.Modules;
using PelteTor.Common;
using PelteTor.Logger;
using System;
using System.Collections.Generic;
using System.Threading;

namespace PelteTor.Modules
{
    public partial class G6890 : IModule
    {
        /// <summary>
        /// Raised from the polling thread, not the caller's thread, with one list of changed items
        /// per channel and pass.
        /// </summary>
        public virtual event ModuleDef.DataChangedFunc DataChanged;
        public virtual event ModuleDef.ModuleStateFunc StateChanged;

        /// <summary>
        /// Creates the shared instance on the first call and returns that same object afterwards;
        /// because the constructor is public, instances built with new are separate from it.
        /// </summary>
        public static G6890 GetInstance()
        {
            if (mSelf == null)
            {
                mSelf = new G6890();
            }
            return mSelf;
        }

        /// <summary>
        /// Allocates two inlet and two column status slots, index 0 for channel 1 and index 1 for
        /// channel 2; every later method indexes these arrays directly. The config file fields stay
        /// empty until Init.
        /// </summary>
        public G6890()
        {
            _version = "G6890_V1.0.201601009";
            _usrCfgFile = "";
            _sysCfgFile = "";
            _inletStatus = new InletStatus[] { new InletStatus(), new InletStatus() };
            _colStatus = new ColStatus[] { new ColStatus(), new ColStatus() };
            _ovenStatus = new OvenStatus();
        }

        ~G6890()
        {
        }

        public virtual bool Init(string sysFile, string usrFile)
        {
            _usrCfgFile = usrFile;
            _sysCfgFile = sysFile;
            // Both reads are cast with as, so a file that does not load as the expected type
            // leaves the field null while Init still returns true; later members that dereference
            // _sysCfg then throw.
            _sysCfg = mConfig.XmlRead(sysFile, typeof(G6890SysCfg), false) as G6890SysCfg;
            _usrCfg = mConfig.XmlRead(usrFile, typeof(G6890UsrCfg), false) as G6890UsrCfg;

            return true;
        }

        public void Run()
        {
        }

        public List<IModule> GetChildren()
        {
            return null;
        }

        public virtual void SetModules(List<IModule> modules)
        {
            _modules = modules;
            // Scans every module, and a later match of the same type replaces an earlier one. The
            // P60040 test reads _sysCfg.TempCtrlName, so Init must already have run.
            foreach (IModule m in modules)
            {
                if (m is SEPC)
                {
                    _sepc = m as SEPC;
                }
                else if (m is P60040 && m.GetName() == _sysCfg.TempCtrlName)
                {
                    _tempCtrl = m as P60040;
                }
                else if (m is CBoard)
                {
                    _cboard = m as CBoard;
                }
            }

            // If any of the three dependencies is missing, no thread starts, nothing is polled and
            // GetData serves the constructor defaults. Calling SetModules again with a full list
            // starts another thread.
            if(_sepc != null && _tempCtrl != null && _cboard != null)
            {
                _runThread = new Thread(ThreadRun);
                _runThread.Name = "G6890";
                // A background thread does not keep the process alive, so the endless loop in
                // ThreadRun ends when the application exits.
                _runThread.IsBackground = true;
                _runThread.Start();
            }
        }

        public void SetRunState(RUNState state)
        {

        }

        /// <summary>
        /// Dispatches on the method item name; sub-items are matched as the parent config name
        /// concatenated with the sub-item name, e.g. Col1Cfg.Name + Col1Cfg.ColFlowName for the
        /// column-1 flow item. Parameters whose names match no configured name are skipped. Any
        /// parse or send exception is logged and the call returns false, as it does for an
        /// unmatched name.
        /// </summary>
        public virtual bool SetMtdValue(MtdValue data)
        {
            try
            {
                if (data.Name == _sysCfg.InjectMtd.Name)
                {
                    // Blocks the caller and polls the CBoard inject signal every 200 ms until it
                    // reads 0. The loop exits only on that reading or on an exception from
                    // GetData.
                    while(true)
                    {
                        if(_cboard.GetData(_sysCfg.Inlet1Cfg.InjectName).Value == 0)
                        {
                            break;
                        }
                        Thread.Sleep(200);
                    }
                    return true;
                }
                else if (data.Name == _sysCfg.Inlet1Cfg.Name)
                {
                    foreach (MtdValue.ParamValue pv in data.Params)
                    {
                        if (pv.Name == _sysCfg.Inlet1Cfg.OnOffName)
                        {
                            // The setting is sent at once, one command per matching parameter, so
                            // a method item carrying both on/off and gas type produces two
                            // separate commands.
                            SetInletON(0, Convert.ToBoolean(pv.Value));
                        }
                        else if (pv.Name == _sysCfg.Inlet1Cfg.GasTypeName)
                        {
                            // Enum.Parse accepts either the member name or its numeric text. An
                            // unrecognised value throws, which ends the whole call with false and
                            // skips the remaining parameters.
                            GAS_TYPE type = (GAS_TYPE)Enum.Parse(typeof(GAS_TYPE), Convert.ToString(pv.Value));
                            SetInletGas(0, type);
                        }
                    }
                    return true;
                }
                else if (data.Name == _sysCfg.Inlet1Cfg.Name + _sysCfg.Inlet1Cfg.SSLCfg.Name)
                {
                    foreach (MtdValue.ParamValue pv in data.Params)
                    {
                        if (pv.Name == _sysCfg.Inlet1Cfg.SSLCfg.SplitRatioName)
                        {
                            double value = Convert.ToDouble(pv.Value);
                            SetSSLRatio(0, value);
                        }
                    }
                    return true;
                }
                else if (data.Name == _sysCfg.Col1Cfg.Name)
                {
                    foreach (MtdValue.ParamValue pv in data.Params)
                    {
                        if (pv.Name == _sysCfg.Col1Cfg.ColModeName)
                        {
                            // The mode is stored before it is sent because SetColFlowPres chooses
                            // between flow and pressure commands from this stored mode. A flow
                            // item that arrives before any mode item uses the ConstantFlow default
                            // set in ColStatus.
                            _colStatus[0].Mode = (SEPC.COL_MODE_TYPE)Enum.Parse(typeof(SEPC.COL_MODE_TYPE), Convert.ToString(pv.Value));
                            SetColMode(0, _colStatus[0].Mode);
                        }
                    }
                    return true;
                }
                else if (data.Name == _sysCfg.Col1Cfg.Name + _sysCfg.Col1Cfg.ColFlowName)
                {
                    // Only the second parameter is read, by position rather than by name; with
                    // fewer than two parameters the call returns false and sends nothing.
                    if(data.Params.Count < 2)
                    {
                        return false;
                    }

                    double value = Convert.ToDouble(data.Params[1].Value);
                    SetColFlowPres(0, value);
                    return true;
                }
                else if (data.Name == _sysCfg.Col1Cfg.Name + _sysCfg.Col1Cfg.ColInfo.Name)
                {
                    // Each recognised parameter updates the cached column geometry, and fields
                    // absent from this item keep their earlier values. SetColInfo then sends the
                    // complete set in one command.
                    foreach (MtdValue.ParamValue pv in data.Params)
                    {
                        if (pv.Name == _sysCfg.Col1Cfg.ColInfo.ColInletName)
                        {
                            _colStatus[0].InletType = (SEPC.COL_INLET_TYPE)Enum.Parse(typeof(SEPC.COL_INLET_TYPE), Convert.ToString(pv.Value));
                        }
                        else if (pv.Name == _sysCfg.Col1Cfg.ColInfo.ColOutletModeName)
                        {
                            _colStatus[0].OutletType = (SEPC.COL_OUTLET_TYPE)Enum.Parse(typeof(SEPC.COL_OUTLET_TYPE), Convert.ToString(pv.Value));
                        }
                        else if (pv.Name == _sysCfg.Col1Cfg.ColInfo.ColOutletPresName)
                        {
                            _colStatus[0].OutletPres = Convert.ToDouble(pv.Value);
                        }
                        else if (pv.Name == _sysCfg.Col1Cfg.ColInfo.ColLengthName)
                        {
                            _colStatus[0].Length = Convert.ToDouble(pv.Value);
                        }
                        else if (pv.Name == _sysCfg.Col1Cfg.ColInfo.ColDiameterName)
                        {
                            _colStatus[0].Diameter = Convert.ToDouble(pv.Value);
                        }
                        else if (pv.Name == _sysCfg.Col1Cfg.ColInfo.ColThickName)
                        {
                            _colStatus[0].Thick = Convert.ToDouble(pv.Value);
                        }
                    }
                    SetColInfo(0);
                    return true;
                }
                else if (data.Name == _sysCfg.Inlet2Cfg.Name)
                {
                    // The channel 2 branches repeat the channel 1 logic with index 1, which the
                    // send helpers turn into J2 and C2 addresses.
                    foreach (MtdValue.ParamValue pv in data.Params)
                    {
                        if (pv.Name == _sysCfg.Inlet2Cfg.OnOffName)
                        {
                            SetInletON(1, Convert.ToBoolean(pv.Value));
                        }
                        else if (pv.Name == _sysCfg.Inlet2Cfg.GasTypeName)
                        {
                            GAS_TYPE type = (GAS_TYPE)Enum.Parse(typeof(GAS_TYPE), Convert.ToString(pv.Value));
                            SetInletGas(1, type);
                        }
                    }
                    return true;
                }
                else if (data.Name == _sysCfg.Inlet2Cfg.Name + _sysCfg.Inlet2Cfg.SSLCfg.Name)
                {
                    foreach (MtdValue.ParamValue pv in data.Params)
                    {
                        if (pv.Name == _sysCfg.Inlet2Cfg.SSLCfg.SplitRatioName)
                        {
                            double value = Convert.ToDouble(pv.Value);
                            SetSSLRatio(1, value);
                        }
                    }
                    return true;
                }
                else if (data.Name == _sysCfg.Col2Cfg.Name)
                {
                    foreach (MtdValue.ParamValue pv in data.Params)
                    {
                        if (pv.Name == _sysCfg.Col2Cfg.ColModeName)
                        {
                            _colStatus[1].Mode = (SEPC.COL_MODE_TYPE)Enum.Parse(typeof(SEPC.COL_MODE_TYPE), Convert.ToString(pv.Value));
                            SetColMode(1, _colStatus[1].Mode);
                        }
                    }
                    return true;
                }
                else if (data.Name == _sysCfg.Col2Cfg.Name + _sysCfg.Col2Cfg.ColFlowName)
                {
                    if (data.Params.Count < 2)
                    {
                        return false;
                    }

                    double value = Convert.ToDouble(data.Params[1].Value);
                    SetColFlowPres(1, value);
                    return true;
                }
                else if (data.Name == _sysCfg.Col2Cfg.Name + _sysCfg.Col2Cfg.ColInfo.Name)
                {
                    foreach (MtdValue.ParamValue pv in data.Params)
                    {
                        if (pv.Name == _sysCfg.Col2Cfg.ColInfo.ColInletName)
                        {
                            _colStatus[1].InletType = (SEPC.COL_INLET_TYPE)Enum.Parse(typeof(SEPC.COL_INLET_TYPE), Convert.ToString(pv.Value));
                        }
                        else if (pv.Name == _sysCfg.Col2Cfg.ColInfo.ColOutletModeName)
                        {
                            _colStatus[1].OutletType = (SEPC.COL_OUTLET_TYPE)Enum.Parse(typeof(SEPC.COL_OUTLET_TYPE), Convert.ToString(pv.Value));
                        }
                        else if (pv.Name == _sysCfg.Col2Cfg.ColInfo.ColOutletPresName)
                        {
                            _colStatus[1].OutletPres = Convert.ToDouble(pv.Value);
                        }
                        else if (pv.Name == _sysCfg.Col2Cfg.ColInfo.ColLengthName)
                        {
                            _colStatus[1].Length = Convert.ToDouble(pv.Value);
                        }
                        else if (pv.Name == _sysCfg.Col2Cfg.ColInfo.ColDiameterName)
                        {
                            _colStatus[1].Diameter = Convert.ToDouble(pv.Value);
                        }
                        else if (pv.Name == _sysCfg.Col2Cfg.ColInfo.ColThickName)
                        {
                            _colStatus[1].Thick = Convert.ToDouble(pv.Value);
                        }
                    }
                    SetColInfo(1);
                    return true;
                }
            }
            catch (Exception e)
            {
                // Logs the message, inner exception and stack trace; execution then falls through
                // to return false.
                Log.Error(e.Message + e.InnerException + e.StackTrace);
            }
            return false;
        }

        public bool SetDataRange(string name, double Min, double Max)
        {
            return false;
        }

        public string GetVersion()
        {
            return _version;
        }

        public virtual string GetName()
        {
            // Reads the name from the system config, so it throws if Init has not loaded one.
            return _sysCfg.Name;
        }

        public virtual List<ErrorCfg> GetErrorCfgs()
        {
            return null;
        }

        public virtual List<MtdItem> GetMtdItems()
        {
            return null;
        }

        public virtual ModuleState GetState()
        {
            // Reports PHYSICAL until SetModules has found an SEPC module and FULLY after that; the
            // CBoard and temperature controller are not checked here.
            if (_sepc == null)
            {
                return ModuleState.PHYSICAL;
            }
            return ModuleState.FULLY;
        }

        /// <summary>
        /// Builds a new DataStruct on each call from the cached status, so the values reflect the
        /// last polling pass rather than a fresh device read. Names other than the six handled here
        /// return null, as does any exception.
        /// </summary>
        public virtual DataStruct GetData(string name)
        {
            try
            {
                DataStruct retData = new DataStruct();
                retData.Name = name;

                if(name == _sysCfg.Inlet1Cfg.Name + _sysCfg.Inlet1Cfg.PurgeFlowName)
                {
                    retData.State = DataState.Normal;
                    retData.Value = _inletStatus[0].PurgeFlow;
                    return retData;
                }
                else if(name == _sysCfg.Inlet1Cfg.Name + _sysCfg.Inlet1Cfg.GasTypeName)
                {
                    retData.State = DataState.Normal;
                    // The enum is converted to its integer value and then to double, so a GAS_TYPE
                    // member whose value is 2 is reported as 2.0.
                    retData.Value = Convert.ToDouble(Convert.ToInt32(_inletStatus[0].GasType));
                    return retData;
                }
                else if(name == _sysCfg.Col1Cfg.Name + _sysCfg.Col1Cfg.ColFlowName)
                {
                    // The column flow's state comes from SEPC's column pressure item, while its
                    // value is the polled column flow.
                    retData.State = _sepc.GetData(_sysCfg.Col1Cfg.Name + _sysCfg.Col1Cfg.ColPresName).State;
                    retData.Value = _colStatus[0].Flow;
                    return retData;
                }
                else if (name == _sysCfg.Inlet2Cfg.Name + _sysCfg.Inlet2Cfg.PurgeFlowName)
                {
                    retData.State = DataState.Normal;
                    retData.Value = _inletStatus[1].PurgeFlow;
                    return retData;
                }
                else if (name == _sysCfg.Inlet2Cfg.Name + _sysCfg.Inlet2Cfg.GasTypeName)
                {
                    retData.State = DataState.Normal;
                    retData.Value = Convert.ToDouble(Convert.ToInt32(_inletStatus[1].GasType));
                    return retData;
                }
                else if (name == _sysCfg.Col2Cfg.Name + _sysCfg.Col2Cfg.ColFlowName)
                {
                    retData.State = _sepc.GetData(_sysCfg.Col2Cfg.Name + _sysCfg.Col2Cfg.ColPresName).State;
                    retData.Value = _colStatus[1].Flow;
                    return retData;
                }

                return null;
            }
            catch(Exception e)
            {
                Log.Error(e.Message + e.InnerException + e.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Each loop iteration is one polling pass: query, parse, cache, then notify. Queries wait
        /// up to 5000 ms for a reply, steps are spaced by 200 ms sleeps, and set commands are sent
        /// with a wait of 0.
        /// </summary>
        private void ThreadRun()
        {
            while (true)
            {
                try
                {
                    // While SEPC is missing or disconnected, the loop idles in 3 s steps and sends
                    // no queries.
                    if (null == _sepc || !_sepc.IsConnected())
                    {
                        Thread.Sleep(3000);
                        continue;
                    }

                    string recvStr = "";
                    string[] strValue = null;
                    List<DataStruct> datas = new List<DataStruct>();

                    // The reply is expected as the echoed header, a space and an integer. A reply
                    // with a different header or without a space leaves the cached gas type
                    // unchanged.
                    recvStr = _sepc.SendData("J1ssGS ?", 5000);
                    strValue = SplitRecv(recvStr);
                    if (strValue.Length == 2 && strValue[0] == "ssJ1GS")
                    {
                        _inletStatus[0].GasType = (GAS_TYPE)Convert.ToInt32(strValue[1]);
                    }
                    // Reading IsChanged clears the flag, and gas type and purge flow share one
                    // flag per inlet. This check therefore consumes any gas type change, and the
                    // purge flow check below sees only changes made after it.
                    if(_inletStatus[0].IsChanged)
                    {
                        datas.Add(GetData(_sysCfg.Inlet1Cfg.Name + _sysCfg.Inlet1Cfg.GasTypeName));
                    }

                    Thread.Sleep(200);

                    recvStr = _sepc.SendData("J1ssPF ?", 5000);
                    strValue = SplitRecv(recvStr);
                    if (strValue.Length == 2 && strValue[0] == "ssJ1PF")
                    {
                        // The raw reading is multiplied by SEPC.FLOW_SCALE, and SetColFlowPres
                        // divides by the same factor when it sends, so cached values and setpoints
                        // share one unit.
                        _inletStatus[0].PurgeFlow = Convert.ToDouble(strValue[1]) * SEPC.FLOW_SCALE;
                    }
                    if (_inletStatus[0].IsChanged)
                    {
                        datas.Add(GetData(_sysCfg.Inlet1Cfg.Name + _sysCfg.Inlet1Cfg.PurgeFlowName));
                    }

                    Thread.Sleep(200);

                    recvStr = _sepc.SendData("C1ssFA ?", 5000);
                    strValue = SplitRecv(recvStr);
                    if (strValue.Length == 2 && strValue[0] == "ssC1FA")
                    {
                        _colStatus[0].Flow = Convert.ToDouble(strValue[1]) * SEPC.FLOW_SCALE;
                    }
                    if(_colStatus[0].IsChanged)
                    {
                        datas.Add(GetData(_sysCfg.Col1Cfg.Name + _sysCfg.Col1Cfg.ColFlowName));
                    }

                    Thread.Sleep(200);

                    // The split flow is derived as total minus column minus purge. For example, 50
                    // total, 2 column and 3 purge give a split flow of 45. Each channel reads its
                    // inlet's total flow (IF_FLOW, IB_FLOW).
                    double totalFlow = _sepc.GetChanData((int)SEPC.CHAN_ID.IF_FLOW).FlowAct;
                    _inletStatus[0].SSLStat.SplitFlow = totalFlow - _colStatus[0].Flow - _inletStatus[0].PurgeFlow;

                    Thread.Sleep(200);

                    // Listeners are called only when at least one item changed and the event has
                    // subscribers, because an event with no subscribers is null.
                    if(datas.Count > 0 && DataChanged != null)
                    {
                        DataChanged(datas);
                    }

                    // The temperature controller's oven reading is forwarded with two decimals on
                    // every pass, changed or not, e.g. 35.5 is sent as "C1ssTS 35.50" without
                    // waiting for a reply.
                    DataStruct ovenTemp = _tempCtrl.GetData(_sysCfg.OvenCfg.OvenTempName);
                    _sepc.SendData("C1ssTS " + ovenTemp.Value.ToString("0.00"), 0);

                    //以下为第2通道状态，如果仪器未连接第2通道，则不执行
                    if(_sepc.IsExist(SEPC.MODULE_ID.BACK_INLET))
                    {
                        // A fresh list keeps channel 2 notifications separate from the channel 1
                        // list already sent.
                        datas = new List<DataStruct>();
                        recvStr = _sepc.SendData("J2ssGS ?", 5000);
                        strValue = SplitRecv(recvStr);
                        if (strValue.Length == 2 && strValue[0] == "ssJ2GS")
                        {
                            _inletStatus[1].GasType = (GAS_TYPE)Convert.ToInt32(strValue[1]);
                        }
                        if (_inletStatus[1].IsChanged)
                        {
                            datas.Add(GetData(_sysCfg.Inlet2Cfg.Name + _sysCfg.Inlet2Cfg.GasTypeName));
                        }

                        Thread.Sleep(200);

                        recvStr = _sepc.SendData("J2ssPF ?", 5000);
                        strValue = SplitRecv(recvStr);
                        if (strValue.Length == 2 && strValue[0] == "ssJ2PF")
                        {
                            _inletStatus[1].PurgeFlow = Convert.ToDouble(strValue[1]) * SEPC.FLOW_SCALE;
                        }
                        if (_inletStatus[1].IsChanged)
                        {
                            datas.Add(GetData(_sysCfg.Inlet2Cfg.Name + _sysCfg.Inlet2Cfg.PurgeFlowName));
                        }

                        Thread.Sleep(200);

                        recvStr = _sepc.SendData("C2ssFA ?", 5000);
                        strValue = SplitRecv(recvStr);
                        if (strValue.Length == 2 && strValue[0] == "ssC2FA")
                        {
                            _colStatus[1].Flow = Convert.ToDouble(strValue[1]) * SEPC.FLOW_SCALE;
                        }
                        if (_colStatus[1].IsChanged)
                        {
                            datas.Add(GetData(_sysCfg.Col2Cfg.Name + _sysCfg.Col2Cfg.ColFlowName));
                        }

                        Thread.Sleep(200);

                        // Channel 2 applies the same subtraction to the back inlet's total flow.
                        totalFlow = _sepc.GetChanData((int)SEPC.CHAN_ID.IB_FLOW).FlowAct;
                        _inletStatus[1].SSLStat.SplitFlow = totalFlow - _colStatus[1].Flow - _inletStatus[1].PurgeFlow;

                        Thread.Sleep(200);

                        if (datas.Count > 0 && DataChanged != null)
                        {
                            DataChanged(datas);
                        }

                        // Channel 2 receives the same oven reading that was sent to channel 1 in
                        // this pass.
                        _sepc.SendData("C2ssTS " + ovenTemp.Value.ToString("0.00"), 0);
                    }
                }
                catch (Exception ex)
                {
                    // An exception ends the current pass, and continue restarts immediately
                    // without the 3 s idle, so a failure that persists is logged on every pass.
                    Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                    continue;
                }
            }
        }

        /// <summary>
        /// Splits at the first space only, so "ssJ1PF 1.5" gives ["ssJ1PF", "1.5"] and any later
        /// spaces stay in the value. Null gives [""] and text without a space gives a single
        /// element; both fail the callers' length-2 check.
        /// </summary>
        private string[] SplitRecv(string strRecv)
        {
            if (strRecv == null)
            {
                return new string[] { "" };
            }
            int pos = strRecv.IndexOf(' ');
            if (pos < 0)
            {
                return new string[] { strRecv };
            }
            return new string[] { strRecv.Substring(0, pos), strRecv.Substring(pos + 1,strRecv.Length-(pos+1)) };
        }

        public partial class InletStatus
        {
            /// <summary>
            /// Reading this property resets the flag, so each read reports only changes since the
            /// previous read, and a second reader would consume changes meant for the first.
            /// </summary>
            public bool IsChanged
            {
                get
                {
                    bool ret = _isChanged;
                    _isChanged = false;
                    return ret;
                }
            }

            public bool IsOn
            {
                get { return _isOn; }
                // Setters raise the flag only when the new value differs, so re-polling an
                // unchanged reading triggers no notification; doubles are compared exactly.
                set
                {
                    if (_isOn != value)
                    {
                        _isChanged = true;
                        _isOn = value;
                    }
                }
            }
            public GAS_TYPE GasType
            {
                get { return _gasType; }
                set
                {
                    if (_gasType != value)
                    {
                        _isChanged = true;
                        _gasType = value;
                    }
                }
            }
            public double TotalFlow
            {
                get { return _totalFlow; }
                set
                {
                    if (_totalFlow != value)
                    {
                        _isChanged = true;
                        _totalFlow = value;
                    }
                }
            }
            public double PurgeFlow
            {
                get { return _purgeFlow; }
                set
                {
                    if (_purgeFlow != value)
                    {
                        _isChanged = true;
                        _purgeFlow = value;
                    }
                }
            }
            public double ColPres
            {
                get { return _colPres; }
                set
                {
                    if (_colPres != value)
                    {
                        _isChanged = true;
                        _colPres = value;
                    }
                }
            }
            /// <summary>
            /// SSLStat is created here because ThreadRun writes SplitFlow into it without checking
            /// for null.
            /// </summary>
            public InletStatus()
            {
                SSLStat = new M6000.SSLStatus();
            }
        }

        public partial class ColStatus
        {
            /// <summary>
            /// Uses the same read-and-clear behaviour as InletStatus; the Flow setter below raises
            /// the flag.
            /// </summary>
            public bool IsChanged
            {
                get
                {
                    bool ret = _isChanged;
                    _isChanged = false;
                    return ret;
                }
            }
            public double Flow
            {
                get { return _flow; }
                set
                {
                    if (_flow != value)
                    {
                        _isChanged = true;
                        _flow = value;
                    }
                }
            }

            /// <summary>
            /// ConstantFlow is the default mode, so flow setpoints go out as column flow commands
            /// until a mode item changes it.
            /// </summary>
            public ColStatus()
            {
                Mode = SEPC.COL_MODE_TYPE.ConstantFlow;
            }
        }

        /// <summary>
        /// Sends the split ratio scaled by 10000 to inlet index + 1, e.g. index 0 and ratio 50 send
        /// "J1ssRS 500000". Errors are logged and not returned to the caller.
        /// </summary>
        private void SetSSLRatio(int index, double value)
        {
            try
            {
                string cmd = string.Format("J{0}ssRS {1}", index + 1, value * 10000);
                _sepc.SendData(cmd, 0);
            }
            catch (Exception e)
            {
                Log.Error(e.Message + e.InnerException + e.StackTrace);
            }
        }

        private void SetInletON(int index, bool onoff)
        {
            try
            {
                // The bool is sent as 1 or 0, e.g. turning inlet 2 on sends "J2ssON 1".
                string cmd = string.Format("J{0}ssON {1}", index+1, Convert.ToInt32(onoff));
                _sepc.SendData(cmd, 0);
            }
            catch (Exception e)
            {
                Log.Error(e.Message + e.InnerException + e.StackTrace);
            }
        }

        private void SetInletGas(int index, GAS_TYPE gas)
        {
            try
            {
                // The enum's integer value is sent, which matches the integer that ThreadRun
                // parses back from the gas type query.
                string cmd = string.Format("J{0}ssGS {1}", index+1, (int)gas);
                _sepc.SendData(cmd, 0);
            }
            catch (Exception e)
            {
                Log.Error(e.Message + e.InnerException + e.StackTrace);
            }
        }

        private void SetColMode(int index, SEPC.COL_MODE_TYPE mode)
        {
            try
            {
                string cmd = string.Format("C{0}ssMS {1}", index+1, (int)mode);
                _sepc.SendData(cmd, 0);
            }
            catch (Exception e)
            {
                Log.Error(e.Message + e.InnerException + e.StackTrace);
            }
        }

        /// <summary>
        /// Interprets the value using the cached mode. ConstantFlow sends a column flow setpoint
        /// divided by FLOW_SCALE, ConstantPres sends an inlet pressure setpoint divided by
        /// PRES_PSI_SCALE to the inlet with the same number, and any other mode sends nothing.
        /// </summary>
        private void SetColFlowPres(int index, double value)
        {
            try
            {
                if (_colStatus[index].Mode == SEPC.COL_MODE_TYPE.ConstantFlow)
                {
                    string cmd = string.Format("C{0}ssFS {1}", index + 1, value / SEPC.FLOW_SCALE);
                    _sepc.SendData(cmd, 0);
                }
                else if (_colStatus[index].Mode == SEPC.COL_MODE_TYPE.ConstantPres)
                {
                    string cmd = string.Format("J{0}ssPS {1}", index + 1, value / SEPC.PRES_PSI_SCALE);
                    _sepc.SendData(cmd, 0);
                }
            }
            catch (Exception e)
            {
                Log.Error(e.Message + e.InnerException + e.StackTrace);
            }
        }

        /// <summary>
        /// Builds one command from the cached geometry. Vacuum outlet sets the outlet flag to 1
        /// with pressure 0; Corrected sets the corrected flag and sends OutletPres divided by
        /// PRES_PSI_SCALE; any other outlet sends pressure 0 and both flags 0. Length and thickness
        /// are multiplied by 100, e.g. length 30 and thickness 0.25 send 3000 and 25, while
        /// diameter is sent unscaled.
        /// </summary>
        private void SetColInfo(int index)
        {
            try
            {
                int outletMode = 0;
                int corrected = 0;
                double pres = 0.0;
                if (_colStatus[index].OutletType == SEPC.COL_OUTLET_TYPE.Vacuum)
                {
                    outletMode = 1;
                }
                else if (_colStatus[index].OutletType == SEPC.COL_OUTLET_TYPE.Corrected)
                {
                    corrected = 1;
                    pres = _colStatus[index].OutletPres / SEPC.PRES_PSI_SCALE;
                }
                string cmd = string.Format("C{0}ssCS {1},{2},{3},{4},{5},{6},{7},{8}", index+1, _colStatus[index].Length * 100,
                    _colStatus[index].Diameter, _colStatus[index].Thick * 100,
                    (int)_colStatus[index].InletType, (int)_colStatus[index].DetectorType,
                    pres, outletMode, corrected);
                _sepc.SendData(cmd, 0);
            }
            catch (Exception e)
            {
                Log.Error(e.Message + e.InnerException + e.StackTrace);
            }
        }
    }
}
