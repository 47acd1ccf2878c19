/*
 * Controls a set of slave devices that share one network connection, which the ClientInterface
 * base opens at the configured IP and port, and exposes each slave's position as module data. Init
 * loads both XML configs, sets a carriage-return terminator and registers doCP under each slave's
 * ComId+"CP" key. HandShake probes each slave and marks which ones answer. PeriodSend then polls
 * the slaves that answered, and doCP stores each reported position and raises DataChanged when the
 * position moves. SetMtdValue records a target and sends the configured command, and GetData
 * compares the current position with that target. _sysCfg.Items and _status.Items are parallel
 * lists matched by index, so Init must run before any member that reads them.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using PelteTor.DataDef;
using PelteTor.Logger;
using PelteTor.Common;
using static PelteTor.Common.ClientInterface;


namespace PelteTor.Modules
{
    public class VICIControllerNet : ClientInterface, IModule
    {
        /// <summary>
        /// Holds the instance that GetInstance hands out; the constructor is public, so objects
        /// made with new are separate from this one.
        /// </summary>
        static VICIControllerNet mSelf;

        public ISysCtrl SysCtrl { get; set; }
        public IModule Parent { get ; set ; }
        public string SN      { get ; set ; }

        /// <summary>
        /// Filled by Init; the system config supplies the slave list, the names, the error list and
        /// the commands, and the user config supplies the IP and port.
        /// </summary>
        VICIControllerNetSysCfg _sysCfg;
        VICIControllerNetUsrCfg _usrCfg;


        string _version = "VICIControllerNet V1.0.20190105";
        /// <summary>
        /// Init adds one entry per configured slave, in the same order as _sysCfg.Items, so index i
        /// in both lists refers to the same slave.
        /// </summary>
        VICIControllerNetStatus _status = new VICIControllerNetStatus();
        /// <summary>
        /// Makes ConnectBeginTrying raise the initial-connection error on the first attempt only.
        /// </summary>
        bool _firstConnect = true;


        public List<IModule> GetChildren() { return null; }
        public event ModuleDef.DataChangedFunc DataChanged;
        public event ModuleDef.ModuleStateFunc StateChanged;
        public bool IsExist { get; set ; }

        List<IModule> _modules;

        public static VICIControllerNet GetInstance()
        {
            if (mSelf == null)
            {
                mSelf = new VICIControllerNet();
            }
            return mSelf;
        }

        public VICIControllerNet()
        { 
        }
        ~VICIControllerNet()
        { }

        public bool Init(string sysCfg, string usrCfg)
        {
            _sysCfg = mConfig.XmlRead(sysCfg, typeof(VICIControllerNetSysCfg), false) as VICIControllerNetSysCfg;
            _usrCfg = mConfig.XmlRead(usrCfg, typeof(VICIControllerNetUsrCfg), false) as VICIControllerNetUsrCfg;
            // The terminator is set before base.Init, so it is already in place when the client
            // starts; ExtractCmd and SplitRecv strip it from sent and received strings.
            TerminalStr = "\r";

            base.Init(_usrCfg.IP, _usrCfg.Port, ThreadPriority.Normal);

            // Registers one parse key per slave, ComId+"CP", which is the position query that
            // PeriodSend sends.
            foreach (var item in _sysCfg.Items)
            {
                AddParseFunc(item.ComId + "CP", doCP);
                _status.Items.Add(new VICIItemStatus());
            }
            return true;
        }

        /// <summary>
        /// Takes the first two characters as the slave id and the text from index 4 onward as the
        /// position; for "01xx42" this gives comId "01" and num 42. A parameter shorter than four
        /// characters throws on the range, and the outer catch then logs the error and returns
        /// false.
        /// </summary>
        bool doCP(string strCmd, string strParam)
        {
            try
            {
                string comId = strParam[0..2];
                string Rstr = strParam[4..(strParam.Length)];
                int num = 1;
                try
                {
                    num = Convert.ToInt32(Rstr);
                }
                catch
                {
                    // If the tail is not a plain integer, the whole parameter is converted
                    // instead, after the label text is removed.
                    num = AConvert.ToInt32(strParam.Replace("Position is  = ", ""));
                }
                // No break follows a match, so every slave with a matching ComId is updated.
                for (int i = 0; i < _sysCfg.Items.Count; i++)
                {
                    if (comId == _sysCfg.Items[i].ComId)
                    {
                        // DataChanged fires only on a real change, with a one-element list that
                        // GetData builds from the slave's PosName.
                        if (num != _status.Items[i].NowPos)
                        {
                            _status.Items[i].NowPos = num;
                            List<DataStruct> items = new List<DataStruct>();
                            items.Add(GetData(_sysCfg.Items[i].PosName));
                            DataChanged?.Invoke(items);
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e.Message + e.InnerException + e.StackTrace);
                return false;
            }
        }
        
        public void Run()
        {
        }

        public void SetModules(List<IModule> modules)
        {
            _modules = modules;
        }

        public void SetRunState(RUNState state)
        {

        }
        /// <summary>
        /// Acts on the first slave whose SetPosCmd.name matches. Returns false when no slave
        /// matches or when the matching slave failed the HandShake probe, and in that case nothing
        /// is recorded.
        /// </summary>
        public bool SetMtdValue(MtdValue data)
        {
            for (int i = 0; i < _sysCfg.Items.Count; i++)
            {
                if (data.Name == _sysCfg.Items[i].SetPosCmd.name)
                {
                    string cmd = FillCmd(_sysCfg.Items[i].SetPosCmd, data);
                    if (_status.Items[i].IsExist == false)
                    {
                        return false;
                    }
                    // The target is stored before sending, so GetData reports SetNow until a CP
                    // reply makes NowPos equal to it. True is returned whatever the send yields.
                    _status.Items[i].SetPos = AConvert.ToInt32(data.Params[0].Value);
                    SendData(cmd, _sysCfg.Items[i].SetPosCmd.waitTime);
                    return true;
                }
            }
            return false;
        }
        public bool SetDataRange(string key, double Min, double Max)
        {
            return false;
        }
        public string GetName()
        {
            return _sysCfg.Name;
        }
        /// <summary>
        /// Writes this module's ModuleId into each entry in place and returns the config's own
        /// list.
        /// </summary>
        public List<ErrorCfg> GetErrorCfgs()
        {
            foreach (ErrorCfg item in _sysCfg.ErrorList)
            {
                item.ModuleId = _sysCfg.ModuleId;
            }
            return _sysCfg.ErrorList;
        }
        public List<MtdItem> GetMtdItems()
        {
            return _sysCfg.MtdList;
        }
        /// <summary>
        /// Uses the first slave whose PosName equals key. Max and Min stay NaN, and State is End
        /// only when NowPos equals SetPos; for example, NowPos 3 with SetPos 5 gives SetNow. An
        /// unknown key returns null.
        /// </summary>
        public DataStruct GetData(string key)
        {
            DataStruct ret = new DataStruct { Name = key, Max = double.NaN, Min = double.NaN, Set = double.NaN };
            for (int i = 0; i < _sysCfg.Items.Count; i++)
            {
                if (key == _sysCfg.Items[i].PosName)
                {
                    ret.Value = Convert.ToDouble(_status.Items[i].NowPos);
                    ret.Set = Convert.ToDouble(_status.Items[i].SetPos);
                    if (_status.Items[i].NowPos == _status.Items[i].SetPos)
                        ret.State = DataState.End;
                    else
                        ret.State = DataState.SetNow;
                    return ret;
                }
            }
            return null;
        }


        public ModuleState GetState()
        {
            if (!bIsConnect)
                return ModuleState.STOP;
            if (bIsConnect)
                return ModuleState.IDLE;
            return ModuleState.STOP;
        }
        public string GetVersion() { return _version; }

        /// <summary>
        /// Sends ComId+"VR" to each slave, with 1000 ms per try and at most three tries. Any
        /// non-empty reply marks the slave present and ends its retries. The module exists if at
        /// least one slave answered; with no slaves configured, it returns false.
        /// </summary>
        protected override bool HandShake()
        {
            string _strRecv = "";
            
            for (int i = 0; i < _sysCfg.Items.Count; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    _strRecv = SendData(_sysCfg.Items[i].ComId + "VR", 1000);
                    _status.Items[i].IsExist = (_strRecv.Length > 0);
                    if (_status.Items[i].IsExist)
                    {
                        Log.Info($"{_sysCfg.Name} slave {_sysCfg.Items[i].PosName} Exist Test: {_status.Items[i].IsExist}");
                        break;
                    }
                    Log.Error($"{_sysCfg.Name} slave {_sysCfg.Items[i].PosName} Exist Test: {_status.Items[i].IsExist} for {j + 1} times");
                }
            }
            foreach (var item in _status.Items)
            {
                if (item.IsExist)
                {
                    IsExist=true;
                    return true;
                }
            }
            IsExist = false;
            return false;
        }
        protected override void InitClient()
        {
            
        }
        protected override void ConnectBeginTrying()
        {
            if (_firstConnect)
            {
                ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorHandler.BASIC_MODULE_ERRORDEF.INIT_CONNECT, true);
                _firstConnect = false;
            }
        }
        /// <summary>
        /// After each attempt it notifies listeners, clears INIT_CONNECT, and sets DISCONNECT when
        /// the link is down or no slave answered.
        /// </summary>
        protected override void ConnectTried()
        {
            StateChanged?.Invoke(this);
            ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorHandler.BASIC_MODULE_ERRORDEF.INIT_CONNECT, false);
            ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorHandler.BASIC_MODULE_ERRORDEF.DISCONNECT, !IsExist | !bIsConnect);
            if (IsExist && bIsConnect)
                ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorHandler.BASIC_MODULE_ERRORDEF.TIMEOUT_2S, true);
            
        }
        /// <summary>
        /// Polls only the present slaves, allowing 5000 ms per reply and pausing one second after
        /// each, so one pass over three present slaves lasts at least three seconds.
        /// </summary>
        protected override bool PeriodSend()
        {
            for (int i = 0; i < _sysCfg.Items.Count; i++)
            {
                if (_status.Items[i].IsExist)
                {
                    SendData(_sysCfg.Items[i].ComId + "CP", 5000);
                    Thread.Sleep(1000);
                }
            }
            return true;
        }

        public override string ExtractCmd(string strSend)
        {
            return strSend.Replace(TerminalStr, "");
        }
        /// <summary>
        /// The first element is the last command sent, sSendCmd, not text taken from the reply.
        /// </summary>
        public override string[] SplitRecv(string strRecv)
        {
            return new string[] { sSendCmd, strRecv.Replace(TerminalStr, "") };
        }
        
    }
}
