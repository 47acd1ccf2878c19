/*
 * Opens a SerialPort with the name and baud rate stored by Init, and gives ClientInterface the
 * port's BaseStream, with the port itself as the disposable link. Outgoing and incoming text has
 * TerminalStr stripped before it is matched.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace PelteTor.Common
{
    /// <summary>
    /// 串口行协议客户端: 与 ClientInterface 相同的线程与分发, 链路为串口;
    /// 串口应答不回显命令, 所以应答与最后发送的命令配对
    /// </summary>
    public class UARTInterface : ClientInterface
    {
        private string _portName;
        private int _baudrate;

        /// <summary>
        /// OpenLink reads these two fields, so they are assigned before the thread is started.
        /// </summary>
        public void Init(string port, int baudrate)
        {
            _portName = port;
            _baudrate = baudrate;
            StartThread(ThreadPriority.Normal);
        }

        protected override Stream OpenLink(out IDisposable link)
        {
            SerialPort port = new SerialPort(_portName, _baudrate);
            port.Open();
            link = port;
            return port.BaseStream;
        }

        public override string ExtractCmd(string strSend)
        {
            return strSend.Replace(TerminalStr, "");
        }

        public override string[] SplitRecv(string strRecv)
        {
            // Element 0 is the command last stored in sSendCmd and element 1 is the reply. Replace
            // removes every occurrence of TerminalStr, not only a trailing one.
            return new string[] { sSendCmd, strRecv.Replace(TerminalStr, "") };
        }
    }
}
