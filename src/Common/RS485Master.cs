using System.Collections.Generic;

namespace PelteTor.Common
{
    /// <summary>
    /// 串口 RS-485 总线主站: 轮询 Clients 中的从站; 应答与发出的命令配对 (同 UARTInterface)
    /// </summary>
    public class RS485Master : UARTInterface
    {
        public List<RS485Slave> Clients = new List<RS485Slave>();

        protected override bool PeriodSend()
        {
            RS485Slave.Poll(Clients);
            return Clients.Count > 0;
        }
    }
}
