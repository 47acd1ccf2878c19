/*
 * Polls an ADAM4017 eight-channel input over a shared RS485 master, using ASCII commands built
 * from the slave ID. HandShake sends "$<id>F" between ConnectBeginTrying and ConnectTried, which
 * clear and then report the presence flag and update this module's error entries. PeriodSend sends
 * "#<id>", parses eight readings into _status and raises DataChanged for the channels whose value
 * moved. Both need Init and SetModules to have set _sysCfg, _usrCfg and _master first; without
 * them the calls throw inside the try blocks and the exception is logged.
 */
using System;
using System.Collections.Generic;
using PelteTor.Common;
using System.Timers;
using System.Threading;
using System.Xml.Serialization;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Modules
{
    public partial class ADAM4017
    {
        /// <summary>
        /// 檢查通訊連線狀態
        /// </summary>
        /// <returns></returns>
        public bool HandShake()
        {
            // If an exception follows ConnectBeginTrying, _isExist stays false, so the method
            // returns false.
            try
			{
				// 通訊開始嘗試
				ConnectBeginTrying();
				// 傳送資料
				string cmd = "$" + _sysCfg.SlaveId + "F";
				string res = _master.SendData(cmd, 1000);
				// 解析回應
				if (!string.IsNullOrEmpty(res) && res.Length >= 3)
				{
					// Drops the first three characters of the reply and keeps the rest as the
					// version text; a shorter reply counts as no answer.
					_version = "ADAM4017_" + res.Substring(3, res.Length - 3);
					_isExist = true;
				}
				// 通訊嘗試完畢
				ConnectTried();
			}
			catch (Exception ex)
			{
				Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
			}
			// Returns whether the device answered, as IsExist does.
			return _isExist;
        }
			/// <summary>
			/// 週期任務
			/// </summary>
			/// <returns></returns>
			public void PeriodSend()
        {
			try
			{
				// Only channels whose reading differs from the stored one are collected, so
				// subscribers get changes rather than full snapshots.
				List<DataStruct> changeData = new List<DataStruct>();
				// 傳送資料
				string cmdRead = "#" + _sysCfg.SlaveId;
				string res = _master.SendData(cmdRead, 1000);
				// 確認通訊
				if (string.IsNullOrEmpty(res))
				{
					// An empty reply marks the device absent, while a reply that fails the checks
					// below leaves the presence flag unchanged.
					_isExist = false;
					return;
				}
				// 取得資料
				if (res.Substring(0, 1) != ">")
				{
					return;
				}
				// 確認長度
				if (res.Length != 1 + 7 * 8)
				{
					// A valid reply is ">" followed by eight fixed 7-character fields, 57
					// characters in all; any other length is dropped.
					return;
				}
				if (_usrCfg.OpenLog)
				{
					Log.Info("[" + _sysCfg.Name + "] received data: " + res);
				}
				for(int i = 0; i < 8; i++)
				{
					double value = Convert.ToDouble(res.Substring(1+(7*i), 7));
					// The comparison is exact, so any difference counts as a change.
					// _sysCfg.Channels must hold at least eight entries, because Init pads only
					// the status and user lists to eight.
					if (_status.Channels[i].VAct != value)
					{
						_status.Channels[i].VAct = value;
						// GetData reports the scaled value, not the raw voltage stored above.
						changeData.Add(GetData(_sysCfg.Channels[i].Name));
					}
				}
				if (changeData.Count > 0 && DataChanged != null)
				{
					DataChanged(changeData);
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
			}
			// This pause sets the polling pace; the early returns above leave without it.
			Thread.Sleep(_usrCfg.PeriodMs);
        }
        /// <summary>
        /// 通訊開始嘗試
        /// </summary>
        protected void ConnectBeginTrying()
        {
            // Presence starts false on every attempt, so only a valid reply in HandShake sets it.
            _isExist = false;
            if (_firstConnect)
            {
                // Raised on the first attempt of each instance only, and cleared again in
                // ConnectTried.
                ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorHandler.BASIC_MODULE_ERRORDEF.INIT_CONNECT, true);
                _firstConnect = false;
            }
        }
        /// <summary>
        /// 通訊嘗試完畢
        /// </summary>
        protected void ConnectTried()
        {
            if (StateChanged != null)
            {
                // Listeners are notified before the error flags below change.
                StateChanged(this);
            }
            ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorHandler.BASIC_MODULE_ERRORDEF.INIT_CONNECT, false);
            // DISCONNECT follows the outcome, and TIMEOUT_2S is raised only when the device
            // answered.
            ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorHandler.BASIC_MODULE_ERRORDEF.DISCONNECT, !_isExist);
            if (_isExist)
            {
                ErrorHandler.GetInstance().UpdateError(_sysCfg.ModuleId, (uint)ErrorHandler.BASIC_MODULE_ERRORDEF.TIMEOUT_2S, true);
            }
        }

        
        /// <summary>
        /// 設定可設定值
        /// </summary>
        /// <param name="index"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private bool SetValue(int index, double value)
        {
            // Returns false for every index and value, so SetMtdValue never reports a successful
            // write.
            return false;
        }
    }
}
