// Stand-ins for ADAM-4000 RS-485 I/O modules on the Rs485Bus stand-in (ASCII commands, CR):
// ADAM-4017 (8 analog inputs, voltages it varies a little around the set ones), ADAM-4024
// (4 analog outputs it holds and reads back, 4 digital inputs) and ADAM-4050 (DO/DI bits).
// Present = false makes a module fall silent, as if unplugged.
using System.Globalization;

namespace DeviceSim
{
    public abstract class AdamSim : IBusSlave
    {
        public string Id;
        public bool Present = true;
        public string Version = "A1.06";

        protected AdamSim(string id)
        {
            Id = id;
        }

        public string Answer(string line)
        {
            if (!Present)
            {
                return null;
            }
            if (line == $"${Id}F")
            {
                return $"!{Id}{Version}";
            }
            lock (this)
            {
                return Reply(line);
            }
        }

        protected abstract string Reply(string line);

        protected static string Num(double v)
        {
            return v.ToString("+00.000;-00.000", CultureInfo.InvariantCulture);
        }
    }

    public class Adam4017Sim : AdamSim
    {
        public double[] Volts = { 1, 2, 3, 4, 5, 6, 7, 8 };
        int _reads;

        public Adam4017Sim(string id) : base(id) { }

        protected override string Reply(string line)
        {
            if (line != $"#{Id}")
            {
                return null;
            }
            _reads++;
            string reply = ">";
            for (int i = 0; i < 8; i++)
            {
                reply += Num(Volts[i] + 0.002 * ((_reads + i) % 3 - 1));
            }
            return reply;
        }
    }

    public class Adam4024Sim : AdamSim
    {
        public double[] OutmA = new double[4];
        public bool[] Inputs = new bool[4];

        public Adam4024Sim(string id) : base(id) { }

        protected override string Reply(string line)
        {
            if (line == "#**")
            {
                return null;
            }
            // #AACn+12.000: set output n in mA
            if (line.StartsWith($"#{Id}C") && line.Length == 12)
            {
                OutmA[line[4] - '0'] = double.Parse(line.Substring(5), CultureInfo.InvariantCulture);
                return $"!{Id}";
            }
            // $AA6Cn: read back output n
            if (line.StartsWith($"${Id}6C") && line.Length == 6)
            {
                return $"!{Id}{Num(OutmA[line[5] - '0'])}";
            }
            if (line == $"${Id}I")
            {
                int bits = 0;
                for (int i = 0; i < 4; i++)
                {
                    bits |= Inputs[i] ? 1 << i : 0;
                }
                return $"!{Id}{bits:X1}";
            }
            return null;
        }
    }

    public class Adam4050Sim : AdamSim
    {
        public int DO;
        public int DI;

        public Adam4050Sim(string id) : base(id) { }

        protected override string Reply(string line)
        {
            if (line == $"${Id}6")
            {
                return $"!{DO:X2}{DI:X2}00";
            }
            // #AA1n0d: output n to d
            if (line.StartsWith($"#{Id}1") && line.Length == 7 && line[5] == '0')
            {
                int n = line[4] - '0';
                DO = line[6] == '1' ? DO | 1 << n : DO & ~(1 << n);
                return ">";
            }
            return null;
        }
    }
}
