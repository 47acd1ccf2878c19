/*
 * Opens one TCP connection to a given address and port and closes it again; a failed connect is
 * logged and reported as false instead of throwing.
 */
using System;
using System.Net.Sockets;

namespace PelteTor.Common
{
    /// <summary>
    /// 简单 TCP 连接/断开 (如触发 SEPC 复位端口)
    /// </summary>
    public class Client
    {
        private TcpClient _client;

        public bool connect(string ip, int port)
        {
            try
            {
                _client = new TcpClient();
                _client.Connect(ip, port);
                return true;
            }
            catch (Exception ex)
            {
                PelteTor.Logger.Log.Error(ex.Message);
                return false;
            }
        }
        public void disconnect()
        {
            _client?.Close();
        }
    }
}
