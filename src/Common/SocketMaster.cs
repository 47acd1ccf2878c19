using System.Collections.Generic;
using System.Threading;

namespace PelteTor.Common
{
    /// <summary>
    /// RS-485 bus master through a TCP serial bridge that passes bytes through. The devices do
    /// not echo the command, so a reply is paired with the command as sent, as on the serial
    /// port.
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

        protected override bool HandShake()
        {
            return true;
        }

        protected override bool PeriodSend()
        {
            if (Clients.Count == 0)
            {
                Thread.Sleep(500);
            }
            RS485Slave.Poll(Clients);
            return true;
        }
    }
}
