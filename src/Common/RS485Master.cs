using System.Collections.Generic;
using System.Threading;

namespace PelteTor.Common
{
    /// <summary>
    /// RS-485 bus master on a serial port: polls the slaves registered in Clients. A reply is
    /// paired with the command as sent (the UARTInterface keys).
    /// </summary>
    public class RS485Master : UARTInterface
    {
        public List<RS485Slave> Clients = new List<RS485Slave>();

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
