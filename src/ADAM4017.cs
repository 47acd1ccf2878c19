/*
 * Implements the module interface for the ADAM4017 on top of RS485Slave. Init loads system and
 * user settings from XML and pads the per-channel lists. SetModules finds the named RS485 master
 * and adds this module to its clients. The query methods then read the shared _sysCfg, _usrCfg and
 * _status. A channel is found by name through its index in _sysCfg.Channels, and that same index
 * selects its entries in _status.Channels and _usrCfg.Channels. Writes and range settings report
 * false, and presence comes from _isExist, which the polling methods set.
 */
using PelteTor.Common;
using System.Collections.Generic;
using System.Xml.Serialization;
using PelteTor.Logger;
using PelteTor.DataDef;
using System;
using System.Timers;
using System.Linq;

namespace PelteTor.Modules
{
	public partial class ADAM4017 : RS485Slave, IModule
	{
		/// <summary>
		/// PeriodSend raises this with the list of channels whose reading changed.
		/// </summary>
		public event ModuleDef.DataChangedFunc DataChanged;
		/// <summary>
		/// ConnectTried raises this after each handshake attempt.
		/// </summary>
		public event ModuleDef.ModuleStateFunc StateChanged;
		/// <summary>
		/// 物件系統設定
		/// </summary>
		public ADAM4017SysCfg SysCfg
		{
			get
			{
				return _sysCfg;
			}
			set
			{
				_sysCfg = value;
			}
		}
		/// <summary>
		/// 物件使用者設定
		/// </summary>
		public ADAM4017UsrCfg UsrCfg
		{
			get
			{
				return _usrCfg;
			}
			set
			{
				_usrCfg = value;
			}
		}
		/// <summary>
		/// 物件狀態
		/// </summary>
		public ADAM4017Status Status
		{
			get
			{
				return _status;
			}
		}

		/// <summary>
		/// 物件系統設定檔檔名
		/// </summary>
		public string SysCfgFile
		{
			get
			{
				return _sysCfgFile;
			}
			set
			{
				_sysCfgFile = value;
			}
		}
		/// <summary>
		/// 物件使用者設定檔檔名
		/// </summary>
		public string UsrCfgFile
		{
			get
			{
				return _usrCfgFile;
			}
			set
			{
				_usrCfgFile = value;
			}
		}

		/// <summary>
		/// Matches the field initialisers: a new instance has no settings, an empty status, a
		/// placeholder version and its first connect still pending.
		/// </summary>
		public ADAM4017()
		{
			_usrCfgFile = "";
			_sysCfgFile = "";
			_status = new ADAM4017Status();
			_version = "-------------";
			_firstConnect = true;
		}

		/// <summary>
		/// 內部子模組列表
		/// </summary>
		/// <returns></returns>
		public List<IModule> GetChildren()
		{
			// There are no sub-modules, and callers get null rather than an empty list.
			return null;
		}
		/// <summary>
		/// 取得實體物件
		/// </summary>
		/// <returns></returns>
		public static ADAMMaster GetInstance()
		{
			// Creates one ADAMMaster on the first call and keeps it in a static field shared by
			// all ADAM4017 instances.
			if (mSelf == null)
			{
				mSelf = new ADAMMaster();
			}
			return mSelf;
		}
		/// <summary>
		/// 初始化物件
		/// </summary>
		/// <param name="sysFile"></param>
		/// <param name="usrFile"></param>
		/// <returns></returns>
		public bool Init(string sysFile, string usrFile)
		{
			_usrCfgFile = usrFile;
			_sysCfgFile = sysFile;
			// The as casts give null when the loaded object is not of the expected type.
			_sysCfg = mConfig.XmlRead(sysFile, typeof(ADAM4017SysCfg), false) as ADAM4017SysCfg;
			_usrCfg = mConfig.XmlRead(usrFile, typeof(ADAM4017UsrCfg), false) as ADAM4017UsrCfg;

			if (_usrCfg == null)
			{
				// Missing user settings fall back to defaults, so only the system settings can
				// make Init fail.
				_usrCfg = new ADAM4017UsrCfg();
			}

			// 確認使用者參數個數
			while (_usrCfg.Channels.Count < 8)
			{
				// Pads the list to eight entries because PeriodSend indexes channels 0 to 7; any
				// extra entries are kept.
				_usrCfg.Channels.Add(new ChannelUsrCfg());
			}
			// 確認狀態個數
			while (_status.Channels.Count < 8)
			{
				// Padding only adds entries, so calling Init again keeps the existing status
				// values.
				_status.Channels.Add(new ChannelStatus());
			}

			// Padding runs before this check, so even a failed Init leaves both lists with eight
			// entries.
			if (_sysCfg == null)
			{
				// 系統參數有問題，初始化失敗
				return false;
			}
			return true;
		}
		/// <summary>
		/// 執行物件，啟動物件執行緒
		/// </summary>
		public void Run()
		{
		}
		/// <summary>
		/// 寫入系統設定
		/// </summary>
		/// <param name="cfg"></param>
		/// <returns></returns>
		public bool SaveSysCfg(ADAM4017SysCfg cfg = null)
		{
			if (cfg != null)
			{
				_sysCfg = cfg;
			}
			// Writes to the path set by Init or by SysCfgFile; a null cfg saves the current
			// settings unchanged.
			return mConfig.XmlWrite(_sysCfgFile, _sysCfg);
		}
		/// <summary>
		/// 寫入使用者設定
		/// </summary>
		/// <param name="cfg"></param>
		/// <returns></returns>
		public bool SaveUsrCfg(ADAM4017UsrCfg cfg = null)
		{
			if (cfg != null)
			{
				_usrCfg = cfg;
			}
			// Follows the same rules as SaveSysCfg, using the user-settings path.
			return mConfig.XmlWrite(_usrCfgFile, _usrCfg);
		}
		/// <summary>
		/// 設定連線模組列表
		/// </summary>
		/// <param name="modules">模組列表</param>
		public void SetModules(List<IModule> modules)
		{
			_modules = modules;

			// Requires _sysCfg to be loaded. The first RS485Master whose name equals MasterName is
			// chosen.
			for (int i = 0; i < _modules.Count; i++)
			{
				// 尋找主控
				if (_modules[i] is RS485Master && _modules[i].GetName() == _sysCfg.MasterName)
				{
					_master = (_modules[i] as RS485Master);
					break;
				}
			}
			if (_master != null)
			{
				// Adds this module to the master's Clients list; when no module matches, nothing
				// is added.
				_master.Clients.Add(this);
			}
		}
		/// <summary>
		/// 設定執行狀態
		/// </summary>
		/// <param name="state">狀態權責或等級</param>
		public void SetRunState(RUNState state)
		{

		}
		/// <summary>
		/// 設定設備的資料值
		/// </summary>
		/// <param name="data">資料結構</param>
		/// <returns>是否成功</returns>
		
		public bool SetMtdValue(MtdValue data)
		{
			// 自動尋找索引值
			if (data == null || string.IsNullOrEmpty(data.Name))
			{
				return false;
			}
			if (!_isExist)
			{
				// Writes are refused until a handshake has found the device.
				return false;
			}
			for (int i = 0; i < _sysCfg.Channels.Count; i++)
			{
				// Needs exactly one parameter, and the first channel with a matching name decides
				// the result.
				if (_sysCfg.Channels[i].Name == data.Name && data.Params.Count == 1)
				{
					if (!_sysCfg.Channels[i].Available)
					{
						return false;
					}
					return SetValue(i, Convert.ToDouble(data.Params[0].Value));
				}
			}
			return false;
		}
	
		/// <summary>
		/// 設定資料範圍
		/// </summary>
		/// <param name="key">資料鍵值</param>
		/// <param name="Min">最小值</param>
		/// <param name="Max">最大值</param>
		/// <returns></returns>
		public bool SetDataRange(string key, double Min, double Max)
		{
			return false;
		}

		/// <summary>
		/// 取得物件名稱
		/// </summary>
		/// <returns></returns>
		public string GetName()
		{
			return _sysCfg.Name;
		}
		/// <summary>
		/// 取得物件錯誤設定
		/// </summary>
		/// <returns></returns>
		public List<ErrorCfg> GetErrorCfgs()
		{
			// 確認錯誤物件本體
			foreach (ErrorCfg cfg in _sysCfg.ErrorList)
			{
				// Stamps every entry with this module's ID in place and returns the same list
				// object, not a copy.
				cfg.ModuleId = _sysCfg.ModuleId;
			}
			return _sysCfg.ErrorList;
		}
		/// <summary>
		/// 取得設備提供的可設定操作方法
		/// </summary>
		/// <returns></returns>
		public List<MtdItem> GetMtdItems()
		{
			// 給予所有設定項目
			return _sysCfg.MtdList;
		}	
		
		/// <summary>
		/// 取得特定讀取資料值
		/// </summary>
		/// <param name="key">通道名稱</param>
		/// <returns></returns>
		public DataStruct GetData(string key)
		{
			if (string.IsNullOrEmpty(key))
			{
				return null;
			}
			DataStruct data = new DataStruct() { Name = key };
			// Min, Max and Set have no meaning for an input reading and stay NaN.
			data.Min = data.Max = data.Set = Double.NaN;
			data.State = DataState.IdleUnknow;
			for (int i = 0; i < _sysCfg.Channels.Count; i++)
			{
				if (_sysCfg.Channels[i].Name == key)
				{
					data.State = DataState.IdleUnknow;
					// Maps 0 to 10 V linearly onto Value0V..Value10V. With the defaults 4 and 20,
					// a reading of 5 V gives 5 × 16 / 10 + 4 = 12.
					data.Value = (_status.Channels[i].VAct - 0) * (_usrCfg.Channels[i].Value10V - _usrCfg.Channels[i].Value0V) / 10 + _usrCfg.Channels[i].Value0V;
					return data;
				}
			}
			// An unknown name gives null, as an empty key does.
			return null;
		}
		public ChannelStatus GetChannel(string key)
		{
			for (int i = 0; i < _sysCfg.Channels.Count; i++)
			{
				if (_sysCfg.Channels[i].Name == key)
				{
					// Returns the live status object, so later polls show through it.
					return _status.Channels[i];
				}
			}
			return null;
		}
		/// <summary>
		/// 取得物件狀態
		/// </summary>
		/// <returns></returns>
		public ModuleState GetState()
		{
			// Only two results occur: NotInit without a reply and Ready with one.
			if (!_isExist)
			{
				return ModuleState.NotInit;
			}
			else if (_isExist)
			{
				return ModuleState.Ready;
			}
			return ModuleState.NotInit;
		}
		/// <summary>
		/// 取得物件版本
		/// </summary>
		/// <returns></returns>
		public string GetVersion()
		{
			return _version;
		}
		/// <summary>
		/// 物件是否存在
		/// </summary>
		/// <returns></returns>
		public bool IsExist()
		{
			return _isExist;
		}
	}
}
