/*
 * Holds the instrument API root, read from UsrCfg/WebApiUsrCfg.xml under the mConfig root path. A
 * background thread requests SysCtrl/RunStatus once a second and keeps Status.IsConnected current,
 * logging each change. GetInstance creates the single object on first use; its constructor loads
 * the config and starts the polling thread.
 */
using System;
using System.Threading;
using PelteTor.Logger;

namespace PelteTor.Common
{
    /// <summary>
    /// 仪器 Web API 的用户配置 (UsrCfg/WebApiUsrCfg.xml)
    /// </summary>
    public class WebApiUsrCfg
    {
        public string ApiRoot = "http://127.0.0.1:9080/api/";   // 以 "/" 结尾
    }

    public class WebApiStatus
    {
        public bool IsConnected;
    }

    /// <summary>
    /// 仪器 Web API 的地址和连接状态; 每秒检查一次 API 是否可达
    /// </summary>
    public class WebApi
    {
        private static WebApi _mself;
        private WebApiUsrCfg _usrCfg;
        private WebApiStatus _status = new WebApiStatus();

        public WebApiUsrCfg UsrCfg
        {
            get { return _usrCfg; }
        }

        public WebApiStatus Status
        {
            get { return _status; }
        }

        public static WebApi GetInstance()
        {
            // The first call reads the config and starts the polling thread, and later calls
            // return the same object.
            if (_mself == null) _mself = new WebApi();
            return _mself;
        }

        private WebApi()
        {
            // createIfMissing is true, so a missing or unreadable file leaves the default ApiRoot
            // in place. The defaults are not written back to disk.
            _usrCfg = mConfig.XmlRead<WebApiUsrCfg>(mConfig.GetRootPath() + "/UsrCfg/WebApiUsrCfg.xml", true);
            new Thread(ThreadCheck) { Name = "WebApi", IsBackground = true }.Start();
        }

        /// <summary>
        /// 仪器的地址 (ApiRoot 的主机名)
        /// </summary>
        public string GetIP()
        {
            return new Uri(_usrCfg.ApiRoot).Host;
        }

        private void ThreadCheck()
        {
            while (true)
            {
                bool connected;
                try
                {
                    // The response is discarded. Only whether the call throws decides the state,
                    // and any exception counts as disconnected.
                    HttpFuncs.HttpApi(_usrCfg.ApiRoot + "SysCtrl/RunStatus");
                    connected = true;
                }
                catch (Exception)
                {
                    connected = false;
                }
                // A message is logged only on a change. IsConnected starts false, so the first
                // successful poll logs "connected" and an initial failure logs nothing.
                if (connected != _status.IsConnected)
                    Log.Info("[WebApi] " + _usrCfg.ApiRoot + (connected ? " connected" : " disconnected"));
                _status.IsConnected = connected;
                Thread.Sleep(1000);
            }
        }
    }
}
