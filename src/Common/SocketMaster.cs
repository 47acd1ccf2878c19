/*
 * Adapts ClientInterface to a bus whose replies carry no key. The whole sent text is the key, and
 * each received line is paired with the last sent key, so a waiting SendData takes the next line.
 * Each period polls the attached slaves.
 */
using System.Collections.Generic;

namespace PelteTor.Common
{
    /// <summary>
    /// 经 TCP 串口服务器 (透传) 的 RS-485 总线主站: 设备应答不回显命令,
    /// 所以与串口一样, 应答与最后发送的命令配对
    /// </summary>
    public class SocketMaster : ClientInterface
    {
        public List<RS485Slave> Clients = new List<RS485Slave>();

        public override string ExtractCmd(string sent)
        {
            return sent.Replace(TerminalStr, "");
        }

        public override string[] SplitRecv(string line)
        {
            return new string[] { sSendCmd, line.Replace(TerminalStr, "") };
        }

        protected override bool PeriodSend()
        {
            RS485Slave.Poll(Clients);
            return Clients.Count > 0;
        }
    }
}
