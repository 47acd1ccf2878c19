/*
 * Runs a line-based TCP client on its own background thread. RunLoop opens the link, starts a
 * reader thread and calls HandShake, then InitClient, then PeriodSend over and over until the link
 * drops; after that it closes the link and retries each second. The reader cuts incoming bytes
 * into lines with TakeLines and passes each line to Dispatch. Dispatch calls the parser registered
 * for the key from SplitRecv and wakes any SendData waiting for that key. SendData, Dispatch and
 * LinkDown share _stream, _waitKey, _waitReply and _replyEvent; Init must be called to set the
 * address and start the thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Common
{
    /// <summary>
    /// TCP 行协议客户端: 自带线程, 连接 -> HandShake -> InitClient -> 循环 PeriodSend, 断线重连;
    /// 收到的每一行经 SplitRecv 按关键字分发给 AddParseFunc 注册的函数
    /// </summary>
    public class ClientInterface
    {
        /// <summary>
        /// Appended to each command on write and used to cut received text into lines; ExtractCmd
        /// and SplitRecv strip it too.
        /// </summary>
        public string TerminalStr = "\n";
        public int PeriodCount;                         // PeriodSend 的循环次数
        protected bool bIsConnect;
        /// <summary>
        /// Key of the last command sent, set by SendData; SocketMaster uses it as the key of every
        /// received line.
        /// </summary>
        protected string sSendCmd = "";

        private string _ip;
        private int _port;
        private Thread _runThread;
        private Stream _stream;
        private IDisposable _link;
        private readonly object _sendLock = new object();
        private readonly object _writeLock = new object();
        /// <summary>
        /// Each thread sees its own copy, so only reader threads, which set it at their start, read
        /// true here.
        /// </summary>
        [ThreadStatic] private static bool _inReader;   // 当前线程是接收线程
        private readonly Dictionary<string, Func<string, string, bool>> _parseFuncs = new Dictionary<string, Func<string, string, bool>>();
        /// <summary>
        /// Signalled by Dispatch when the awaited reply arrives and by LinkDown, so a waiting
        /// SendData returns at once on disconnect.
        /// </summary>
        private readonly ManualResetEventSlim _replyEvent = new ManualResetEventSlim(false);
        /// <summary>
        /// Non-null only while a SendData with waitMs &gt; 0 is waiting; _waitReply then receives
        /// the whole matched line.
        /// </summary>
        private string _waitKey;
        private string _waitReply;

        public void Init(string ip, int port, ThreadPriority priority = ThreadPriority.Normal)
        {
            _ip = ip;
            _port = port;
            StartThread(priority);
        }

        protected void StartThread(ThreadPriority priority)
        {
            // Background, so this thread doesn't keep the process alive.
            _runThread = new Thread(RunLoop) { IsBackground = true, Priority = priority };
            _runThread.Start();
        }

        /// <summary>
        /// 打开链路, 返回收发的数据流
        /// </summary>
        protected virtual Stream OpenLink(out IDisposable link)
        {
            TcpClient tcp = new TcpClient();
            // Waits at most 3000 ms; on timeout or failure the exception reaches RunLoop, which
            // logs it and retries.
            if (!tcp.ConnectAsync(_ip, _port).Wait(3000))
            {
                tcp.Dispose();
                throw new IOException("connect " + _ip + ":" + _port + " timeout");
            }
            link = tcp;
            return tcp.GetStream();
        }

        public bool IsConnected()
        {
            return bIsConnect;
        }

        public void AddParseFunc(string key, Func<string, string, bool> func)
        {
            // A later registration for the same key replaces the earlier one.
            lock (_parseFuncs)
                _parseFuncs[key] = func;
        }

        /// <summary>
        /// 发送命令; waitMs > 0 时等待关键字为 ExtractCmd(cmd) 的应答行并返回 (不含结束符), 超时返回 ""
        /// </summary>
        public string SendData(string cmd, int waitMs = 0)
        {
            if (_inReader)
            {
                // 解析函数中发送: 不排队, 否则与等待本行应答的发送互锁; 不等应答
                Write(_stream, cmd);
                return "";
            }
            // Serializes callers, so only one command waits for a reply at a time.
            lock (_sendLock)
            {
                Stream stream = _stream;
                // Null while disconnected: the command is dropped and "" returned.
                if (stream == null)
                    return "";
                string key = ExtractCmd(cmd);
                sSendCmd = key;
                // Reset before writing, since the reply can arrive on the reader thread before
                // Wait is reached and the event then stays set.
                _replyEvent.Reset();
                _waitReply = null;
                _waitKey = waitMs > 0 ? key : null;
                if (!Write(stream, cmd))
                    return "";
                if (waitMs <= 0)
                    return "";
                // Returns on the reply, on LinkDown, or after waitMs; in the last two cases
                // _waitReply is null and "" is returned.
                _replyEvent.Wait(waitMs);
                _waitKey = null;
                return _waitReply ?? "";
            }
        }

        private bool Write(Stream stream, string cmd)
        {
            try
            {
                byte[] buf = Encoding.UTF8.GetBytes(cmd + TerminalStr);
                // Keeps a parser's direct write, which skips _sendLock, from mixing its bytes with
                // another write.
                lock (_writeLock)
                {
                    stream.Write(buf, 0, buf.Length);
                    stream.Flush();
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("SendData " + cmd.Trim() + ": " + ex.Message);
                // A failed write takes the link down, so RunLoop reconnects.
                LinkDown(stream);
                return false;
            }
        }

        public void RunCmds(List<ClientCmd> cmds)
        {
            if (cmds == null)
                return;
            // Sends in order, each waiting up to its waitTime for a reply before the next one goes
            // out.
            foreach (ClientCmd c in cmds)
                SendData(string.Format(c.cmd, c.paramList.ToArray()), c.waitTime);
        }

        public string FillCmd(ClientCmd cmd, MtdValue value)
        {
            return string.Format(cmd.cmd, value.Params.Select(p => p.Value).ToArray());
        }

        /// <summary>
        /// 应答的关键字: 第一个词的前两个 2 字符段互换, 如 DTssPR -> ssDTPR
        /// </summary>
        public virtual string ExtractCmd(string strSend)
        {
            // Example: "AB12X 5" gives token "AB12X", so the result is "12" + "AB" + "X" =
            // "12ABX"; tokens shorter than 4 come back unchanged.
            string token = strSend.Replace(TerminalStr, "").Split(' ')[0];
            if (token.Length < 4)
                return token;
            return token.Substring(2, 2) + token.Substring(0, 2) + token.Substring(4);
        }

        /// <summary>
        /// 拆分收到的一行: {关键字, 其余}
        /// </summary>
        public virtual string[] SplitRecv(string strRecv)
        {
            // The limit of 2 keeps the rest whole: "ssDTPR 1 2" gives {"ssDTPR", "1 2"}, and a
            // line without a space gives one element.
            return strRecv.Replace(TerminalStr, "").Split(new char[] { ' ' }, 2);
        }

        protected virtual bool HandShake()
        {
            return true;
        }

        protected virtual void InitClient()
        {
        }

        protected virtual void ConnectBeginTrying()
        {
        }

        protected virtual void ConnectTried()
        {
        }

        protected virtual bool PeriodSend()
        {
            return false;
        }

        private void RunLoop()
        {
            while (true)
            {
                ConnectBeginTrying();
                bool ok = false;
                try
                {
                    IDisposable link;
                    Stream stream = OpenLink(out link);
                    _link = link;
                    _stream = stream;
                    // The reader starts before HandShake so handshake replies can be received
                    // while HandShake waits for them.
                    new Thread(() => ReadLoop(stream)) { IsBackground = true }.Start();
                    ok = HandShake();
                }
                catch (Exception ex)
                {
                    Log.Error(GetType().Name + " connect: " + ex.Message);
                }
                // Also false if the reader already called LinkDown during the handshake.
                bIsConnect = ok && _stream != null;
                if (bIsConnect)
                {
                    try
                    {
                        InitClient();
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);
                    }
                }
                else
                {
                    // Disposing the link ends the reader's Read; with _stream already null, that
                    // reader's LinkDown does nothing.
                    CloseLink();
                }
                ConnectTried();
                if (!bIsConnect)
                {
                    // While the peer is unreachable, a connection is tried once per second.
                    Thread.Sleep(1000);
                    continue;
                }
                while (bIsConnect && _stream != null)
                {
                    try
                    {
                        // Counts every pass, idle ones included.
                        PeriodCount++;
                        // False means nothing was sent, so the loop sleeps briefly instead of
                        // spinning.
                        if (!PeriodSend())
                            Thread.Sleep(10);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);
                        Thread.Sleep(10);
                    }
                }
                // Reached after LinkDown cleared the flag or the stream.
                bIsConnect = false;
                CloseLink();
            }
        }

        private void ReadLoop(Stream stream)
        {
            _inReader = true;
            byte[] buf = new byte[4096];
            StringBuilder recv = new StringBuilder();
            try
            {
                while (true)
                {
                    // Read returns 0 when the peer closes, which ends the loop.
                    int n = stream.Read(buf, 0, buf.Length);
                    if (n <= 0)
                        break;
                    recv.Append(Encoding.UTF8.GetString(buf, 0, n));
                    foreach (string line in TakeLines(recv, TerminalStr))
                        Dispatch(line);
                }
            }
            catch (Exception ex)
            {
                // Errors on a stream that is no longer current come from CloseLink and aren't
                // logged.
                if (_stream == stream)
                    Log.Error(GetType().Name + " receive: " + ex.Message);
            }
            LinkDown(stream);
        }

        /// <summary>
        /// 取出 recv 中以 terminal 结束的各行 (不含结束符, 空行跳过), 不完整的余下部分留在 recv
        /// </summary>
        internal static List<string> TakeLines(StringBuilder recv, string terminal)
        {
            List<string> lines = new List<string>();
            string text = recv.ToString();
            int pos;
            // Example with "\n": recv "A 1\n\nB 2\nC" yields "A 1" and "B 2", skips the empty
            // line, and leaves "C" in recv for the next read.
            while ((pos = text.IndexOf(terminal, StringComparison.Ordinal)) >= 0)
            {
                if (pos > 0)
                    lines.Add(text.Substring(0, pos));
                text = text.Substring(pos + terminal.Length);
            }
            recv.Clear().Append(text);
            return lines;
        }

        private void Dispatch(string line)
        {
            string[] parts = SplitRecv(line);
            string key = parts[0];
            Func<string, string, bool> func;
            lock (_parseFuncs)
            {
                // The exact key is tried first; a line starting with "+" falls back to the parser
                // registered under "+".
                if (!_parseFuncs.TryGetValue(key, out func) && line.StartsWith("+"))
                    _parseFuncs.TryGetValue("+", out func);
            }
            if (func != null)
            {
                try
                {
                    // The parser gets the key and the rest of the line, or "" if there is none;
                    // its exceptions are logged so one bad line doesn't stop the reader.
                    func(key, parts.Length > 1 ? parts[1] : "");
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }
            // Matched after the parser runs, so the line is already parsed when SendData returns
            // it.
            if (_waitKey != null && key == _waitKey)
            {
                _waitKey = null;
                _waitReply = line;
                _replyEvent.Set();
            }
        }

        private void LinkDown(Stream stream)
        {
            // A reader or writer still holding an old stream must not tear down a newer link.
            if (_stream != stream)
                return;
            bIsConnect = false;
            _stream = null;
            // Wakes a waiting SendData so it returns "" instead of waiting out its timeout.
            _replyEvent.Set();
        }

        private void CloseLink()
        {
            // Cleared first, so the reader's exception on disposal is treated as coming from a
            // stale stream.
            _stream = null;
            // Errors on dispose are ignored; the link is dropped either way.
            try
            {
                _link?.Dispose();
            }
            catch
            {
            }
            _link = null;
        }
    }
}
