/*
 * Turns method items into pulses on a digital output owned by another module, and turns that
 * module's input changes into ready, running and state data. Init loads the IO list into three
 * lookups, keyed by name, control name and id. SetModules then subscribes to the controller named
 * in the config, so Init must run first. SetMtdValue pulses the output through the controller, and
 * the controller's DataChanged feeds Notify_DataChanged, which updates IO values and republishes
 * status through this module's own DataChanged.
 */
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;
using System;
using System.Collections.Generic;
using System.Threading;

namespace PelteTor.Modules
{
    public partial class GC2010IO : IModule
    {
        public event ModuleDef.DataChangedFunc DataChanged;
        public event ModuleDef.ModuleStateFunc StateChanged;

        /// <summary>
        /// Returns false when the system config does not load. The three cached data items take
        /// their names from the config so that GetData can match them.
        /// </summary>
        public bool Init(string sysCfg, string usrCfg)
        {
            _sysCfg = mConfig.XmlRead(sysCfg, typeof(GC2010IOSysCfg), false) as GC2010IOSysCfg;
            if (_sysCfg == null)
                return false;

            _readyData.Name = _sysCfg.ReadyName;
            _runningData.Name = _sysCfg.RunningName;
            _stateData.Name = _sysCfg.StateName;

            // Because the dictionaries are filled through the indexer, a later IO entry with the
            // same name, control name or id replaces the earlier one instead of throwing.
            for (int i = 0; i < _sysCfg.IOList.Count; i++)
            {
                _ioNames[_sysCfg.IOList[i].Name] = _sysCfg.IOList[i];
                _ioCtrlNames[_sysCfg.IOList[i].CtrlName] = _sysCfg.IOList[i];
                _ioIds[_sysCfg.IOList[i].Id] = _sysCfg.IOList[i];
            }

            return true;
        }

        public void Run()
        {

        }

        public List<IModule> GetChildren()
        {
            return null;
        }

        public string GetName()
        {
            return _sysCfg.Name;
        }

        public ModuleState GetState()
        {
            return ModuleState.FULLY;
        }

        public string GetVersion()
        {
            return "GC2010IO_V1.0.170222";
        }

        public List<ErrorCfg> GetErrorCfgs()
        {
            return null;
        }

        public List<MtdItem> GetMtdItems()
        {
            return _sysCfg.MtdList;
        }

        /// <summary>
        /// Only method names found in the IO list are handled; any other name returns false. The
        /// same MtdValue and parameter object are reused with Value flipped between sends, so the
        /// controller sees false, true after 500 ms, then false after 1000 ms, which blocks the
        /// caller for about 1.5 s.
        /// </summary>
        public bool SetMtdValue(MtdValue value)
        {
            GC2010GPIO ioValue;
            if(_ioNames.TryGetValue(value.Name,out ioValue))
            {
                bool ret = true;
                MtdValue ctrlValue = new MtdValue();
                ctrlValue.Name = ioValue.CtrlName;
                ctrlValue.Time = value.Time;

                MtdValue.ParamValue pv = new MtdValue.ParamValue();
                pv.Name = "开关状态";
                pv.Value = false;
                ctrlValue.Params.Add(pv);
                // ret stays true only when all three calls succeed.
                ret &= _ioCtrl.SetMtdValue(ctrlValue);

                Thread.Sleep(500);
                pv.Value = true;
                ret &= _ioCtrl.SetMtdValue(ctrlValue);

                Thread.Sleep(1000);
                pv.Value = false;
                ret &= _ioCtrl.SetMtdValue(ctrlValue);

                Log.Info(string.Format( "GC2010 ready:{0} cmd:{1} state:{2}",_readyData.State,value.Name,(GC2010State)Convert.ToInt32(_stateData.Value)));

                List<DataStruct> datas = new List<DataStruct>();
                // Only the state item is published here; ready and running are republished when
                // the controller reports input changes.
                datas.Add(_stateData);
                if (DataChanged != null)
                {
                    DataChanged(datas);
                }

                return ret;
            }
            return false;
        }

        /// <summary>
        /// Returns the shared cached objects rather than new ones, so callers holding them see the
        /// later updates made by UpdateRunState.
        /// </summary>
        public DataStruct GetData(string key)
        {
            if (key == _readyData.Name)
                return _readyData;
            else if (key == _runningData.Name)
                return _runningData;
            else if (key == _stateData.Name)
                return _stateData;
            return null;
        }

        public bool SetDataRange(string key, double Min, double Max)
        {
            return false;
        }

        /// <summary>
        /// Subscribes to every module whose name equals the configured IO controller; if several
        /// match, each is subscribed and the last becomes _ioCtrl.
        /// </summary>
        public void SetModules(List<IModule> modules)
        {
            _modules = modules;
            for (int i = 0; i < _modules.Count; i++)
            {
                if (_modules[i].GetName() == this._sysCfg.IOCtrlor)
                {
                    _modules[i].DataChanged += new ModuleDef.DataChangedFunc(Notify_DataChanged);
                    _ioCtrl = _modules[i];
                }
            }
        }

        public void SetRunState(RUNState state)
        {

        }

        /// <summary>
        /// Runs on the controller's notification thread, and the lock serialises concurrent
        /// notifications. Each item matched by control name stores nonzero as true and calls
        /// UpdateRunState, so one notification can raise DataChanged several times.
        /// </summary>
        protected void Notify_DataChanged(List<DataStruct> data)
        {
            try
            {
                lock (this)
                {
                    for (int i = 0; i < data.Count; i++)
                    {
                        GC2010GPIO value;
                        if (_ioCtrlNames.TryGetValue(data[i].Name, out value))
                        {
                            value.Value = Convert.ToBoolean(data[i].Value);
                            UpdateRunState();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e.Message + e.InnerException + e.StackTrace);
            }
        }

        /// <summary>
        /// Looks up the Ready and Running entries by id; a config missing either id throws
        /// KeyNotFoundException, which Notify_DataChanged logs. Ready maps 1 to Normal and 0 to
        /// Error, while Running maps 1 to Normal and 0 to Ignore.
        /// </summary>
        private void UpdateRunState()
        {
            _readyData.Value = Convert.ToDouble(_ioIds[GC2010IOID.Ready].Value);
            _readyData.State = (_readyData.Value > 0) ? DataState.Normal : DataState.Error;

            _runningData.Value = Convert.ToDouble(_ioIds[GC2010IOID.Running].Value);
            _runningData.State = (_runningData.Value > 0) ? DataState.Normal : DataState.Ignore;

            List<DataStruct> datas = new List<DataStruct>();
            datas.Add(_readyData);
            datas.Add(_runningData);
            datas.Add(_stateData);
            if (DataChanged != null)
            {
                DataChanged(datas);
            }
        }

        /// <summary>
        /// Creates the data items and lookups in the constructor because Init fills them without
        /// allocating.
        /// </summary>
        public GC2010IO()
        {
            _runningData = new DataStruct();
            _readyData = new DataStruct();
            _stateData = new DataStruct();

            _ioNames = new Dictionary<string, GC2010GPIO>();
            _ioIds = new Dictionary<GC2010IOID, GC2010GPIO>();
            _ioCtrlNames = new Dictionary<string, GC2010GPIO>();
        }
    }
}
