using System;
using System.Net.Sockets;

namespace PelteTor.Common
{
    /// <summary>
    /// Bare TCP connect and close, e.g. to touch the SEPC board's reset port.
    /// </summary>
    public class Client
    {
        private TcpClient _client;

        public bool connnect(string ip, int port)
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
