// Stand-in for the FID detector board (F6200) on 127.0.0.1, in the lines of the control board
// ("+" on connect, "F0..00<CODE> [<args>]" answered "..F000<CODE> <data>"):
//   F0..00ID                     -> ..F000ID <version>
//   F0..00GetData <kind> [...]   -> ..F000GetData <kind> <value> ...; kinds 0 ignition step,
//                                   1 flame (0 OFF, 1 ON, 2 TRY, 3 FAIL)
//   F0..00Ignite 1               -> ..F000Ignite 1, and an ignition runs: flame TRY, step 1 to 10
//                                   (the H2 ramp), 27, 29 (H2, N2, then air given back), StepMs
//                                   each; then step 0 and flame ON
//   F0..00Ignite 0               -> ..F000Ignite 0, and the flame goes out (OFF, step 0)
//   F0..00Stream 1|0             -> ..F000Stream 1|0, and the signal stream starts or stops
// While the stream is on, a block goes out unasked every 500 ms:
//   ..F000Signal <begin>,<interval>,v0,...,v9   (ms since the board started, 50 ms apart, pA)
// a baseline of 5 pA with some noise, and a peak of 50 pA every 30 s.
using System.Globalization;

namespace DeviceSim
{
    public class FidSim : LineSim
    {
        private const string Version = "F6200_V1.0.2";
        private const int StepMs = 500;
        private volatile int _step;
        private volatile int _flame;
        private volatile bool _streaming;
        private int _ignition;

        public FidSim(int port) : base(port)
        {
            new Thread(Stream) { IsBackground = true }.Start();
        }

        /// <summary>Sends one signal block: begin and interval in ms, values in pA.</summary>
        public void SendBlock(double begin, double interval, IEnumerable<double> values)
        {
            Broadcast(string.Join(",", new[] { begin, interval }.Concat(values).Select(v => v.ToString(CultureInfo.InvariantCulture)))
                .Insert(0, "..F000Signal "));
        }

        protected override string Answer(string code, string[] args)
        {
            switch (code)
            {
                case "00ID":
                    return Version;
                case "00GetData":
                    return string.Join(" ", args.Select(kind => kind + " " + (kind == "0" ? _step : kind == "1" ? _flame : 0)));
                case "00Ignite":
                    int ignition = Interlocked.Increment(ref _ignition);
                    if (args[0] == "1")
                    {
                        new Thread(() => Ignite(ignition)) { IsBackground = true }.Start();
                    }
                    else
                    {
                        _step = 0;
                        _flame = 0;
                    }
                    return args[0];
                case "00Stream":
                    _streaming = args[0] == "1";
                    return args[0];
            }
            return null;
        }

        private void Ignite(int ignition)
        {
            _flame = 2;
            foreach (int step in Enumerable.Range(1, 10).Concat(new[] { 27, 29 }))
            {
                if (ignition != _ignition)
                {
                    return;
                }
                _step = step;
                Thread.Sleep(StepMs);
            }
            if (ignition == _ignition)
            {
                _flame = 1;
                _step = 0;
            }
        }

        private void Stream()
        {
            for (long block = 0; ; block++)
            {
                Thread.Sleep(500);
                if (_streaming)
                {
                    double begin = block * 500;
                    SendBlock(begin, 50, Enumerable.Range(0, 10).Select(i => Signal(begin + i * 50)));
                }
            }
        }

        private static double Signal(double ms)
        {
            double s = (ms % 30000 - 15000) / 1000;
            return 5 + 50 * Math.Exp(-s * s / 2) + (Random.Shared.NextDouble() - 0.5) * 0.1;
        }
    }
}
