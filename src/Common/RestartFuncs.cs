/*
 * Restarts a module within MaxWaitTime seconds in one of two ways: by running an OS command, or by
 * sending a command through a ClientInterface and watching its connection drop and return. Restart
 * sets IsRestarting for its whole run and stores the outcome in the RestartInfo that GetInfo
 * returns.
 */
using System;
using System.Diagnostics;
using System.Threading;
using PelteTor.Logger;

namespace PelteTor.Common
{
    public enum RestartType
    {
        Client = 0,         // 通过客户端发送重启命令, 等待重新连接
        OS = 1,             // 执行系统命令
    }

    public class RestartParams
    {
        public RestartType Type;
        public string Cmd;
        public string Params;
        public int MaxWaitTime;     // s
    }

    public class RestartInfo
    {
        public bool IsRestarting;
        public bool Result;
    }

    public interface IRestartable
    {
        bool ReStart();
        RestartInfo GetReStartStatus();
    }

    /// <summary>
    /// 模块重启
    /// </summary>
    public class RestartFuncs
    {
        private readonly RestartParams _params;
        private readonly RestartInfo _info = new RestartInfo();
        private ClientInterface _client;

        public RestartFuncs(RestartParams param)
        {
            _params = param;
        }

        public void SetClient(ClientInterface client)
        {
            _client = client;
        }

        public RestartInfo GetInfo()
        {
            return _info;
        }

        public bool Restart()
        {
            _info.IsRestarting = true;
            _info.Result = false;
            try
            {
                // With Client type and no client set through SetClient, nothing is sent and Result
                // stays false.
                if (_params.Type == RestartType.OS)
                {
                    // Success needs the process to exit with code 0 within MaxWaitTime seconds; on
                    // timeout the process is left running.
                    using (Process p = Process.Start(_params.Cmd, _params.Params ?? ""))
                        _info.Result = p.WaitForExit(_params.MaxWaitTime * 1000) && p.ExitCode == 0;
                }
                else if (_client != null)
                {
                    // Sent without waiting for a reply. The first loop waits for the link to drop,
                    // the second for it to return, and both share one deadline: with MaxWaitTime
                    // 30 and a drop after 5 s, 25 s remain to reconnect.
                    _client.SendData(_params.Cmd, 0);
                    DateTime end = DateTime.Now.AddSeconds(_params.MaxWaitTime);
                    while (_client.IsConnected() && DateTime.Now < end)
                        Thread.Sleep(100);
                    while (!_client.IsConnected() && DateTime.Now < end)
                        Thread.Sleep(100);
                    // If the link never dropped before the deadline, it is still connected and
                    // this counts as success.
                    _info.Result = _client.IsConnected();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            // Cleared even when an exception was logged, so IsRestarting is always false after
            // Restart returns.
            _info.IsRestarting = false;
            return _info.Result;
        }
    }
}
