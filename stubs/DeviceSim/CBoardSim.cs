// Stand-in for the control board (CBoard) on 127.0.0.1: keeps the GPIO levels (relays
// 2-7, LED 8, beeper 9, inputs 10-17, which rest high and go low while a button is held), the
// pump duties, its SN and firmware id; SetGPIO changes the levels, GetGPIO reads them.
using System.Collections.Concurrent;

namespace DeviceSim
{
    public class CBoardSim : LineSim
    {
        public string SN = "CB000001";
        public string Version = "P5100C_V1.0.3";
        public ConcurrentDictionary<int, int> Levels = new ConcurrentDictionary<int, int>();
        public ConcurrentDictionary<int, int> Pumps = new ConcurrentDictionary<int, int>();

        public CBoardSim(int port) : base(port)
        {
            for (int id = 2; id <= 17; id++)
            {
                Levels[id] = id >= 10 ? 1 : 0;
            }
        }

        /// <summary>Presses (true) or releases a button on an input.</summary>
        public void Press(int id, bool pressed)
        {
            Levels[id] = pressed ? 0 : 1;
        }

        protected override string Answer(string code, string[] args)
        {
            switch (code)
            {
                case "00Get_SN":
                    return "P5100C,1," + SN;
                case "00ID":
                    return Version;
                case "00GetGPIO":
                    return string.Join(" ", args.Select(id => id + " " + Levels.GetValueOrDefault(int.Parse(id))));
                case "00SetGPIO":
                    Levels[int.Parse(args[0])] = int.Parse(args[1]);
                    return args[0] + " " + args[1] + " 0";
                case "00SetPump":
                    Pumps[int.Parse(args[0])] = int.Parse(args[1]);
                    return null;
            }
            // SetBeep, Sync0 and the configured commands are taken without a reply
            return null;
        }
    }
}
