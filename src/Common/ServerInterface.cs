/*
 * Two line-based TCP endpoints that carry UTF-8 text. ServerInterface is a client: a background
 * thread reconnects once a second, splits incoming text into lines and routes each line by its
 * first word to a registered handler, and channel keys fall back to a CX pattern. ServerInterface2
 * listens, keeps every accepted socket in Clients keyed by remote address, and runs one reader
 * thread per client. Its SendData and that reader share the ServerClient wait fields under a lock
 * on the client, so a caller can block until the matching answer line arrives or the link drops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using PelteTor.Logger;

namespace PelteTor.Common
{
    /// <summary>
    /// 应答码: "&lt;关键字&gt; &lt;码&gt;"
    /// </summary>
    public enum ACK_ID
    {
        OK = 0,
        EX_OVERFLOW = 2,                                    // 通道号超出
        EX_DATA = 3,                                        // 数据格式错误
    }

    /// <summary>
    /// 绘图服务的一条连接 (PlotData 端): 连上 ip:port 并断线重连, 收到的每行 "&lt;关键字&gt; &lt;参数&gt;"
    /// 按关键字分发给 AddParseFunc 注册的函数; 关键字中的 CX 匹配任意十六进制通道号, 如 CXssSY 匹配 C1ssSY、CBssSY
    /// </summary>
    public class ServerInterface
    {
        /// <summary>
        /// Raised only through CallBack; nothing else in ServerInterface fires it.
        /// </summary>
        public event Func<string, object, bool> ReceivedEvent;
        /// <summary>
        /// Fired from the connection thread with true after each connect and with false once a live
        /// link is lost.
        /// </summary>
        public event Func<string, object, bool> ConnectedEvent;

        private string _ip;
        private int _port;
        /// <summary>
        /// Set by the connection thread while a link is up and null otherwise; SendData and
        /// HasClient read it from other threads.
        /// </summary>
        private NetworkStream _stream;
        private readonly object _sendLock = new object();
        /// <summary>
        /// Handlers are keyed by an exact first word or by a CX key. The dictionary is locked
        /// because AddParseFunc can run while the connection thread dispatches.
        /// </summary>
        private readonly Dictionary<string, Func<string, string, bool>> _parseFuncs = new Dictionary<string, Func<string, string, bool>>();
        /// <summary>
        /// Matches a leading C, hexadecimal channel digits and then ss, such as the C1ss in C1ssSY.
        /// Only uppercase A-F match.
        /// </summary>
        private static readonly Regex _chanKey = new Regex("^C[0-9A-F]+ss");

        public void Init(int port, string ip)
        {
            _ip = ip;
            _port = port;
            // The connection loop starts at once, so ip and port are stored first. Handlers added
            // later apply only to lines read after they are added.
            new Thread(RunLoop) { IsBackground = true, Name = GetType().Name }.Start();
        }

        /// <summary>
        /// 已连上绘图服务
        /// </summary>
        public bool HasClient()
        {
            return _stream != null;
        }

        public void AddParseFunc(string key, Func<string, string, bool> func)
        {
            // A second registration for the same key replaces the first.
            lock (_parseFuncs)
                _parseFuncs[key] = func;
        }

        /// <summary>
        /// 通道索引: C 后的十六进制通道号 - 1, 如 CBssSY -> 10
        /// </summary>
        public int GetIndex(string key)
        {
            // Worked example: for CBssSY, IndexOf(ss, 1) is 2 and Substring(1, 1) is B, which is
            // 11 in hex, minus 1 gives 10. If there is no ss after the first character, the length
            // is negative and Substring throws. A part that is not hex makes Convert throw.
            return Convert.ToInt32(key.Substring(1, key.IndexOf("ss", 1, StringComparison.Ordinal) - 1), 16) - 1;
        }

        public bool SendACK(string key, ACK_ID id)
        {
            // Example: SendACK(CBssSY, EX_DATA) writes CBssSY 3 followed by a newline.
            return SendData(key + " " + (int)id + "\n");
        }

        /// <summary>
        /// 原样发送 (调用者加 "\n")
        /// </summary>
        public bool SendData(string data)
        {
            // The lock keeps the bytes of two callers from interleaving on the stream. The local
            // copy means the connection thread clearing _stream between the check and the write
            // cannot cause a null dereference.
            lock (_sendLock)
            {
                NetworkStream stream = _stream;
                if (stream == null)
                    return false;
                try
                {
                    byte[] buf = Encoding.UTF8.GetBytes(data);
                    // A write on a link that dropped in the meantime throws and is reported as
                    // false; it is not retried.
                    stream.Write(buf, 0, buf.Length);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(GetType().Name + " send: " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// 通知界面 (ReceivedEvent)
        /// </summary>
        public void CallBack(string evt, object arg)
        {
            ReceivedEvent?.Invoke(evt, arg);
        }

        private void RunLoop()
        {
            // Keeps a failing address from being logged every second: only the first failure after
            // start or after a successful connect is logged.
            bool logged = false;
            while (true)
            {
                try
                {
                    using (TcpClient tcp = new TcpClient())
                    {
                        // Connect blocks this thread. On failure, control goes to the catch and
                        // then to the one-second pause.
                        tcp.Connect(_ip, _port);
                        _stream = tcp.GetStream();
                        logged = false;
                        Log.Info(GetType().Name + " connected " + _ip + ":" + _port);
                        ConnectedEvent?.Invoke("Connected", true);
                        // Returns when the remote side closes (Read gives 0), while an I/O error
                        // throws instead. On both paths, using disposes the TcpClient.
                        ReadLines(_stream);
                    }
                }
                catch (Exception ex)
                {
                    if (!logged)
                        Log.Error(GetType().Name + " " + _ip + ":" + _port + ": " + ex.Message);
                    logged = true;
                }
                // Only a link that was really up reports false, so repeated failed connects raise
                // no event.
                if (_stream != null)
                {
                    _stream = null;
                    ConnectedEvent?.Invoke("Connected", false);
                }
                Thread.Sleep(1000);
            }
        }

        private void ReadLines(NetworkStream stream)
        {
            byte[] buf = new byte[4096];
            // The builder lives across reads, so text cut mid-line between two reads stays for the
            // next pass.
            StringBuilder recv = new StringBuilder();
            int n;
            while ((n = stream.Read(buf, 0, buf.Length)) > 0)
            {
                recv.Append(Encoding.UTF8.GetString(buf, 0, n));
                foreach (string line in ClientInterface.TakeLines(recv, "\n"))
                    Dispatch(line);
            }
        }

        private void Dispatch(string line)
        {
            // Splits once, at the first space: CBssSY 12 34 gives key CBssSY and parameter 12 34.
            // A line without a space gets an empty parameter.
            string[] parts = line.Split(new char[] { ' ' }, 2);
            string key = parts[0];
            Func<string, string, bool> func;
            lock (_parseFuncs)
            {
                // An exact key wins. Otherwise a channel key such as C1ssSY is looked up as
                // CXssSY, so one handler serves all channels.
                if (!_parseFuncs.TryGetValue(key, out func) && _chanKey.IsMatch(key))
                    _parseFuncs.TryGetValue(_chanKey.Replace(key, "CXss"), out func);
            }
            // Lines with no handler are dropped silently.
            if (func == null)
                return;
            try
            {
                // The handler gets the original key, so it can recover the channel with GetIndex.
                // Its result is ignored, and exceptions are logged so that one bad line does not
                // end the read loop.
                func(key, parts.Length > 1 ? parts[1] : "");
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }
    }

    /// <summary>
    /// 服务端的一个客户端
    /// </summary>
    public class ServerClient
    {
        public Socket Socket;
        public bool Initing;                                // 正在发送初始化命令
        /// <summary>
        /// First word of the line that SendData is waiting to have answered; null while nothing
        /// waits. It is read and written only under a lock on this ServerClient.
        /// </summary>
        internal string WaitKey;
        internal string Reply = "";
        /// <summary>
        /// Set by ReadLoop on a matching answer or when the link ends, which releases the waiting
        /// SendData.
        /// </summary>
        internal readonly ManualResetEventSlim ReplyEvent = new ManualResetEventSlim(false);
    }

    /// <summary>
    /// 多客户端 TCP 行服务 (RTPlotServer 端): 每行以 "\n" 结束; SendData 等待该客户端以同一关键字开头的应答行
    /// </summary>
    public class ServerInterface2
    {
        /// <summary>
        /// 已连接的客户端, 键为远端地址
        /// </summary>
        public Dictionary<string, ServerClient> Clients = new Dictionary<string, ServerClient>();
        private TcpListener _listener;

        public void Init(int port, string ip)
        {
            // IPAddress.Parse throws on a malformed ip, and Start throws if the port is in use;
            // both exceptions leave Init.
            _listener = new TcpListener(IPAddress.Parse(ip), port);
            _listener.Start();
            Log.Info(GetType().Name + " listening " + ip + ":" + port);
            new Thread(AcceptLoop) { IsBackground = true, Name = GetType().Name + " accept" }.Start();
        }

        public bool HasClient()
        {
            return Clients.Count > 0;
        }

        public Socket GetClient(string client)
        {
            lock (Clients)
            {
                ServerClient c;
                return Clients.TryGetValue(client, out c) ? c.Socket : null;
            }
        }

        public void DisConnect(string client)
        {
            Socket s;
            lock (Clients)
            {
                // The lock on Clients is re-entrant, so GetClient can take it again here.
                s = GetClient(client);
                Clients.Remove(client);
            }
            try
            {
                // Shutdown throws on a socket that is not connected; that is ignored so Close
                // still runs. ReadLoop then fails on the closed socket and ends.
                s?.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }
            s?.Close();
        }

        /// <summary>
        /// 连接 (isconnect) 或断开时调用
        /// </summary>
        protected virtual void ClientConnectEvent(string client, bool isconnect)
        {
            Log.Info(GetType().Name + " client " + client + (isconnect ? " connected" : " disconnected"));
        }

        /// <summary>
        /// 发送一行; waitMs > 0 时返回该客户端关键字相同的应答行 (不含 "\n"), 超时或已断开返回 ""
        /// </summary>
        public string SendData(string client, string line, int waitMs)
        {
            ServerClient c;
            lock (Clients)
            {
                if (!Clients.TryGetValue(client, out c))
                    return "";
            }
            lock (c)
            {
                // The wait is armed before sending, so an answer that arrives at once is not
                // missed. Only one wait per client works at a time, because a concurrent call
                // overwrites WaitKey. When waitMs is 0 or less, nothing is armed.
                c.WaitKey = waitMs > 0 ? line.Split(' ')[0] : null;
                c.Reply = "";
                c.ReplyEvent.Reset();
            }
            if (!Send(c, line) || waitMs <= 0)
                return "";
            // Wakes on the matching line, on disconnect, or after waitMs; in the last two cases
            // Reply is still empty. Worked example: SendData(id, CMssVR, 1000) waits up to one
            // second for a line whose first word is CMssVR, such as CMssVR V1.2, and returns that
            // line.
            c.ReplyEvent.Wait(waitMs);
            lock (c)
            {
                // Disarms the wait, so an answer that arrives after a timeout is ignored.
                c.WaitKey = null;
                return c.Reply;
            }
        }

        /// <summary>
        /// 发给所有客户端, 不等应答
        /// </summary>
        public void BroadcastData(string line)
        {
            List<ServerClient> clients;
            lock (Clients)
            {
                // The client list is copied under the lock, so sending, which can block, happens
                // without holding Clients.
                clients = Clients.Values.ToList();
            }
            foreach (ServerClient c in clients)
                Send(c, line);
        }

        /// <summary>
        /// 拆分应答: "CMssVR V1.2\n" -> {"CMssVR", "V1.2"}
        /// </summary>
        public string[] ParseStrFormat(string line)
        {
            // Removes every newline, then splits once at the first space. A line without a space
            // gives a one-element array.
            return line.Replace("\n", "").Split(new char[] { ' ' }, 2);
        }

        private bool Send(ServerClient c, string line)
        {
            try
            {
                // The newline is added here, unlike ServerInterface.SendData, where the caller
                // adds it.
                byte[] buf = Encoding.UTF8.GetBytes(line + "\n");
                // Locking the socket keeps SendData and BroadcastData on different threads from
                // interleaving two lines.
                lock (c.Socket)
                {
                    c.Socket.Send(buf);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(GetType().Name + " send: " + ex.Message);
                return false;
            }
        }

        private void AcceptLoop()
        {
            while (true)
            {
                try
                {
                    Socket s = _listener.AcceptSocket();
                    // The key is the remote address and port as text. A new connection with the
                    // same key replaces the old entry.
                    string id = s.RemoteEndPoint.ToString();
                    ServerClient c = new ServerClient() { Socket = s };
                    lock (Clients)
                    {
                        Clients[id] = c;
                    }
                    new Thread(() => ReadLoop(id, c)) { IsBackground = true, Name = GetType().Name + " " + id }.Start();
                    ClientConnectEvent(id, true);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    // Pauses after an accept error, for example once the listener has stopped, so
                    // the loop does not spin.
                    Thread.Sleep(1000);
                }
            }
        }

        private void ReadLoop(string id, ServerClient c)
        {
            byte[] buf = new byte[4096];
            StringBuilder recv = new StringBuilder();
            try
            {
                int n;
                while ((n = c.Socket.Receive(buf)) > 0)
                {
                    recv.Append(Encoding.UTF8.GetString(buf, 0, n));
                    foreach (string line in ClientInterface.TakeLines(recv, "\n"))
                    {
                        lock (c)
                        {
                            // Only the first word is compared. Lines that answer no pending
                            // SendData are read and dropped.
                            if (c.WaitKey != null && line.Split(' ')[0] == c.WaitKey)
                            {
                                c.WaitKey = null;
                                c.Reply = line;
                                c.ReplyEvent.Set();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // Releases any SendData blocked on this client; it then returns the empty Reply.
            c.ReplyEvent.Set();
            c.Socket.Close();
            lock (Clients)
            {
                ServerClient now;
                // Removes only its own entry, so a newer client that took the same key stays.
                if (Clients.TryGetValue(id, out now) && now == c)
                    Clients.Remove(id);
            }
            ClientConnectEvent(id, false);
        }
    }
}
