/*
 * Keeps a process-wide list of active errors whose definitions come from an XML file and from
 * modules that add their own, and tells subscribers what to show. Each definition is found through
 * a key built as (ModuleId << 15) + ErrorId, which maps to its position in the configuration list.
 * InsertError and RemoveError change the active list under a lock on the instance. A background
 * thread ages entries every 100 ms, drops those whose Time has run out, and cycles the shown
 * entry. Through StatusChanged it sends the shown entry's text with the highest active severity,
 * and through TypeChanged it sends the overall error type.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Modules
{
	/// <summary>
	/// 错误处理系统配置
	/// </summary>
	public class ErrorSysCfg
	{
		/// <summary>
		/// 系统检查错误的循环时间
		/// </summary> 
		public int LoopTime;

		/// <summary>
		/// 已知错误列表
		/// </summary>
		public List<ErrorCfg> List = new List<ErrorCfg>();
	}

	/// <summary>
	/// 错误处理中心
	/// </summary>
	public class ErrorHandler : IErrorHandler
	{
		/// <summary>
		/// Created on the first GetInstance call and reused afterwards; the constructor is private,
		/// so this is the only way to get an instance.
		/// </summary>
		private static ErrorHandler _objInstance = null;
		/// <summary>
		///  当前状态
		/// </summary>
		public List<ErrorStatus> Status
		{
			get { return _status; }
		}

		/// <summary>
		/// 用于UI刷新错误报警配置，对外不开放RW能力
		/// </summary>
		public ErrorSysCfg SysCfg
		{
			get { return _sysCfg; }
		}

		/// <summary>
		/// 状态更新
		/// 返回 True确认消息已经被处理  返回False 表示消息消息没有被处理
		/// </summary>
		/// <param name="status"></param>
		public delegate bool ErrorStatusChanged(ErrorShowStatus status);
		private event ErrorStatusChanged StatusChanged;


		/// <summary>
		/// 错误类型
		/// </summary>
		/// <param name="type"></param>
		public delegate bool ErrorTypeChanged(ErrorType type);

		public event ErrorTypeChanged TypeChanged;


		/// <summary>
		/// 错误标记记数
		/// </summary>
		public static string ErrorFlagName = "ErrorFlag";

		/// <summary>
		/// 模块通用错误编号 (各模块的连接报警)
		/// </summary>
		public enum BASIC_MODULE_ERRORDEF : uint
		{
			INIT_CONNECT = 1,		// 首次连接中
			TIMEOUT_2S = 2,			// 连接成功提示, 2秒后超时消失
			DISCONNECT = 3,			// 连接断开
		}

		/// <summary>
		/// 获取实例对象（单件模式）
		/// </summary>
		/// <returns>实例对象</returns>
		public static ErrorHandler GetInstance()
		{
			if (_objInstance == null)
			{
				_objInstance = new ErrorHandler();
			}
			return _objInstance;
		}

		/// <summary>
		/// 获取错误消息
		/// </summary>
		/// <param name="status"></param>
		/// <param name="localizer"></param>
		/// <returns></returns>
		public static string GetErrorString(ErrorStatus status, PelteTorLocalizer localizer, LanguageDef lan)
		{
			try
			{
				if (status == null)
				{
					return "";
				}
				// For Chinese, Desc is used as a composite format string filled from Params. Other
				// languages look up the translation by Guid with the same arguments. A format or
				// lookup exception is logged and gives "".
				if (lan == LanguageDef.Chinese)
				{
					return string.Format(status.Cfg.Desc, status.Cfg.Params.ToArray());
				}
				else
				{
					var guid = status.Cfg.Guid;
					return localizer[guid, status.Cfg.Params.ToArray()];
				}
			}
			catch (Exception e)
			{
				Log.Error(e);
			}
			return "";
		}

		#region 成员变量 
		private ErrorSysCfg _sysCfg;								// 系统错误监测错误配置
		private List<ErrorStatus> _status = new List<ErrorStatus>();    // 当前错误列表
		/// <summary>
		/// -1 after Subscribe means the next refresh shows entry 0; -2 means the empty, Normal
		/// state has already been sent.
		/// </summary>
		private int _showIndex;								// 当前最新的错误值索引
		private Thread _runThread;              // 运行线程
		/// <summary>
		/// Example: module 2, error 5 gives 2 &lt;&lt; 15 = 65536, plus 5, which is 65541.
		/// </summary>
		private Dictionary<uint, int> _indexes = new Dictionary<uint, int>();
		private ErrorType _errorType = ErrorType.Warning;    // 错误提示
		/// <summary>
		/// Holds each name passed to InsertErrorData with the time it was first stored.
		/// </summary>
		private Dictionary<string, DateTime> _errorDatas = new Dictionary<string, DateTime>();          // 日志 
		#endregion
		#region 初始化
		private ErrorHandler()
		{
		}

		/// <summary>
		/// 初始化
		/// </summary>
		public void Init()
		{
			// If reading gives null, no index is built and no thread starts, so InsertError and
			// RemoveError return false.
			_sysCfg = mConfig.XmlRead(mConfig.GetRootPath() + "/SysCfg/ErrorSysCfg.xml", typeof(ErrorSysCfg), false) as ErrorSysCfg;
			if (_sysCfg == null)
			{
				return;
			}
			for (int i = 0; i < _sysCfg.List.Count; i++)
			{
				uint index = (_sysCfg.List[i].ModuleId << 15) + _sysCfg.List[i].ErrorId;
				_indexes[index] = i;
			}
			_runThread = new Thread(Run) { Name = "ErrorHandler" };
			_runThread.IsBackground = true;
			_runThread.Start();
		}

		/// <summary>
		/// 将错误列表添加到列表中，用于业务模块错误的添加
		/// </summary>
		/// <param name="errors"></param>
		public void AddErrorCfgList(List<ErrorCfg> errors)
		{
			try
			{
				if (errors == null)
				{
					return;
				}
				lock (this)
				{
					// Only entries appended past oldCount need index keys, because earlier entries
					// keep their positions. An item whose ModuleId/ErrorId pair already exists is
					// skipped, so the first definition wins.
					int oldCount = _sysCfg.List.Count;
					foreach (var item in errors)
					{
						if (item == null)
						{
							Log.Error("---->系统尝试添加空的错误配置");
							continue;
						}
						var err = _sysCfg.List.Find(a => a.ModuleId == item.ModuleId && a.ErrorId == item.ErrorId);
						if (err == null)
						{
							_sysCfg.List.Add(item);
						}
					}
					for (int i = oldCount; i < _sysCfg.List.Count; i++)
					{
						uint index = (_sysCfg.List[i].ModuleId << 15) + _sysCfg.List[i].ErrorId;
						_indexes[index] = i;
					}
				}
			}
			catch (Exception e)
			{
				Log.Error(e.Message + e.InnerException + e.StackTrace);
			}
		}

		/// <summary>
		/// 更新错误配置
		/// </summary>
		/// <param name="moduleId"></param>
		/// <param name="errorId"></param>
		/// <param name="objs"></param>
		public void UpdateErrorCfg(uint moduleId, uint errorId, List<object> objs)
		{
			try
			{
				lock (this)
				{
					var err = _sysCfg.List.Find(a => a.ModuleId == moduleId && a.ErrorId == errorId);
					if (err == null)
					{
						return;
					}
					// Active statuses hold this same ErrorCfg object, so shown errors pick up the
					// new Params the next time their message is formatted.
					err.Params = objs;
				}
			}
			catch (Exception e)
			{
				Log.Error(e);
			}
		}
		#endregion
		#region 对外开放的调用函数
		/// <summary>
		/// 错误信息订阅
		/// </summary>
		/// <param name="callback"></param>
		public void Subscribe(ErrorStatusChanged callback)
		{
			StatusChanged += callback;
			// Resetting to -1 makes the following refresh move to index 0, or send Normal when the
			// list is empty, so a new subscriber gets the current state at once.
			_showIndex = -1;
			RefreshError(false);
		}

		/// <summary>
		/// 插入错误
		/// </summary>
		/// <param name="moduleId"></param>
		/// <param name="errorId"></param>
		/// <returns></returns>
		public bool InsertError(uint moduleId, uint errorId)
		{
			if (_sysCfg == null)
			{
				return false;
			}
			lock (this)
			{
				for (int i = 0; i < _status.Count; i++)
				{
					// A repeated error restarts its timeout. A timed error sets _showIndex to i -
					// 1 so the next refresh lands on it, and returns true so UpdateError
					// refreshes. An untimed repeat returns false and triggers no refresh.
					if (_status[i].Cfg.ModuleId == moduleId && _status[i].Cfg.ErrorId == errorId)
					{
						_status[i].Moment = DateTime.Now;
						_status[i].NowTime = 0;
						if (_status[i].Cfg.Time != 0)
						{
							_showIndex = i - 1;
							return true;
						}
						return false;
					}
				}
				ErrorStatus status = new ErrorStatus();
				try
				{
					if (!_indexes.ContainsKey((moduleId << 15) + errorId))
					{
						Log.Error($"<错误处理中心>信息编码不存在:moduleId={moduleId},errorId={errorId}");
						return false;
					}
					var index = _indexes[(moduleId << 15) + errorId];
					if (_sysCfg.List.Count <= index || _sysCfg.List[index] == null)
					{
						return false;
					}
					status.Cfg = _sysCfg.List[index];
					status.Moment = DateTime.Now;
					status.NowTime = 0;
					_status.Add(status);
					// RefreshError adds one before showing, so Count - 2 makes it show the new
					// last entry. Example: after the add Count is 3, the index is set to 1, and
					// the refresh shows 2.
					_showIndex = _status.Count - 2; //插入位置提前一位，让显示索引始终是最新
				}
				catch
				{
					Log.Error($"<错误处理中心>信息编码不存在:moduleId={moduleId},errorId={errorId}");
				}
			}
			return true;
		}

		/// <summary>
		/// 移除错误
		/// </summary>
		/// <param name="moduleId"></param>
		/// <param name="errorId"></param>
		/// <returns></returns>
		public bool RemoveError(uint moduleId, uint errorId)
		{
			if (_sysCfg == null)
			{
				return false;
			}
			lock (this)
			{
				for (int i = 0; i < _status.Count; i++)
				{
					if (_status[i].Cfg.ModuleId == moduleId && _status[i].Cfg.ErrorId == errorId)
					{
						// Removing the first match is enough, because InsertError keeps at most
						// one entry per pair. _showIndex is not adjusted; the next refresh wraps
						// it to 0 if it is now past the end.
						_status.RemoveAt(i);
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// 更新错误状态
		/// </summary>
		/// <param name="moduleId"></param>
		/// <param name="errorId"></param>
		/// <param name="isInsert"></param>
		public void UpdateError(uint moduleId, uint errorId, bool isInsert = true)
		{
			bool res = false;
			if (isInsert)
			{
				res = InsertError(moduleId, errorId);
			}
			else
			{
				res = RemoveError(moduleId, errorId);
			}
			if (res)
			{
				// The refresh is forced so subscribers are told even when the shown index does not
				// move.
				RefreshError(true);
				RefreshErrorType();
			}
		}

		/// <summary>
		/// 刷新
		/// </summary>
		/// <param name="forceRefresh"></param>
		public void RefreshError(bool forceRefresh = false)
		{
			if (StatusChanged == null)
			{
				return;
			}
			int errorCount = 0;
			lock (this)
			{
				errorCount = _status.Count;
			}
			if (errorCount == 0)
			{
				// The -2 marker means Normal is sent once when the list becomes empty, not on
				// every loop.
				if (_showIndex != -2)
				{
					_showIndex = -2;
					var status1 = new ErrorShowStatus();
					status1.Type = ErrorType.Normal;
					status1.Desc = "";
					StatusChanged.Invoke(status1);
				}
				return;
			}
			// The shown entry moves round-robin. Example: with 3 errors and index 2, the next
			// refresh shows 0. With one error the index stays 0, so only a forced refresh
			// notifies.
			int tmp = _showIndex;
			tmp++;
			if (tmp >= errorCount)
			{
				tmp = 0;
			}
			if (_showIndex != tmp || forceRefresh)					// 列表下标发生了改变或强制刷新
			{
				var status = new ErrorShowStatus();
				_showIndex = tmp;
				status.Type = ErrorType.Normal;
				lock (this)
				{
					// Read under the lock; tmp is out of range if another thread removed entries
					// since errorCount was taken, and the next refresh wraps round.
					status.Desc = tmp < _status.Count ? _status[tmp].Cfg.Desc : "";
					for (int i = 0; i < _status.Count; i++)
					{
						// The reported type is the highest enum value among all active entries,
						// whichever entry's text is shown.
						if (_status[i].Cfg.Type > status.Type)
						{
							status.Type = _status[i].Cfg.Type;
						}
					}
				}
				StatusChanged.Invoke(status);
			}
		}
		#endregion

		#region 对外开放的日志输出
		/// <summary>
		/// 插入错误数据
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public bool InsertErrorData(DataStruct data)
		{
			try
			{
				lock (this)
				{
					DateTime moment = DateTime.Now;
					// TryGetValue returns false only for a new name, so each name is stored once
					// and later calls return false until ClearErrorData empties the dictionary.
					if (_errorDatas.TryGetValue(data.Name, out moment))
					{
						return false;
					}
					_errorDatas[data.Name] = DateTime.Now;
					return true;
				}
			}
			catch (Exception e)
			{
				Log.Error(e.Message + e.InnerException + e.StackTrace);
				return false;
			}
		}

		/// <summary>
		/// 清空错误数据
		/// </summary>
		/// <returns></returns>
		public bool ClearErrorData()
		{
			try
			{
				lock (this)
				{
					_errorDatas.Clear();
					return true;
				}
			}
			catch (Exception e)
			{
				Log.Error(e.Message + e.InnerException + e.StackTrace);
				return false;
			}
		}

		/// <summary>
		/// 获取当前系统错误类型
		/// </summary>
		/// <returns></returns>
		public ErrorType GetErrorType()
		{
			return _errorType;
		}
		#endregion
		#region 私有成员函数

		/// <summary>
		/// 当一个错误消除或生成后，进行错误类型统计
		/// </summary>
		private void RefreshErrorType()
		{
			try
			{
				if (TypeChanged == null)
				{
					return;
				}
				ErrorType type = ErrorType.Normal;
				lock (this)
				{
					// Fault takes precedence over Error. Any other type, including Warning, counts
					// as Normal here. Because the field starts as Warning, the first check with no
					// Fault or Error still fires TypeChanged with Normal.
					if (_status.Find(a => a.Cfg.Type == ErrorType.Fault) != null)
					{
						type = ErrorType.Fault;
					}
					else if (_status.Find(a => a.Cfg.Type == ErrorType.Error) != null)
					{
						type = ErrorType.Error;
					}
				}
				if (type != _errorType)
				{
					_errorType = type;
					TypeChanged.Invoke(_errorType);
				}
			}
			catch (Exception e)
			{
				Log.Error(e.Message + e.InnerException + e.StackTrace);
			}
		}

		/// <summary>
		/// 错误处理中心线程
		/// </summary>
		private void Run()
		{
			// Counts 100 ms ticks. Refresh runs every LoopTime / 100 ticks; for example, LoopTime
			// 3000 gives 30 ticks, about 3 seconds.
			int runTime = 0;
			while (true)
			{
				try
				{
					runTime++;
					lock (this)
					{
						for (int i = 0; i < _status.Count; i++)
						{
							// NowTime grows by 100 on each tick and is compared with Cfg.Time. A
							// Time of 0 never expires.
							_status[i].NowTime += 100;
							if (_status[i].Cfg.Time != 0 && _status[i].Cfg.Time <= _status[i].NowTime)
							{
								_status.RemoveAt(i);
								// Expiry sets the counter to the threshold, so the refresh below
								// runs on this same tick.
								runTime = _sysCfg.LoopTime / 100;
								// RemoveAt shifts later entries down, so the same index is checked
								// again.
								i--;
								continue;
							}
						}
					}
					if (runTime >= _sysCfg.LoopTime / 100)
					{
						RefreshError();
						RefreshErrorType();
						runTime = 0;
					}
				}
				catch (Exception e)
				{
					Log.Error(e.Message + e.InnerException + e.StackTrace);

				}
				// The sleep happens outside the lock, so callers can change the list between
				// ticks.
				Thread.Sleep(100);
			}
		}
		#endregion
	}
}
