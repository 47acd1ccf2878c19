// Stand-in for the SEPC pneumatics board (electronic pressure and flow control of the inlets,
// detector gases and AUX channels): ASCII lines on TCP port 9100 and a reset port 9300.
// It keeps its own state: the DES login with its own serial and key, the modules it reports (MU),
// actual pressures and flows that move toward their set points, duties, ready states, temperatures,
// inlet volumes and EEPROM words per module.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using PelteTor.Common;

namespace DeviceSim
{
    public class SepcSim
    {
        // wire order of the 13 channels: IF_P, IF_F, IB_P, IB_F, DF_H2, DF_Air, DF_N2, DB_H2, DB_Air, DB_N2, AUX1-3
        private static readonly bool[] IsPres = { true, false, true, false, false, false, false, false, false, false, true, true, true };
        private const double MaxFlowRaw = 1000000;      // 1000 sccm
        private const double MaxPresRaw = 7000000;      // 700 kPa in 0.1 Pa
        private const double Tau = 0.3;                 // s, time constant of the control loops

        public string Serial = "0A1B2C3D4E5F";
        public string CnKey = "CN6f3Qz1";               // must start with "CN" for the host to accept it
        public string Version = "1.2.190301";
        public string BoardNo = "SEPC0001";
        public int[] Modules = { 3, 3, 1, 1, 1 };       // MU: front/back inlet, front/back detector (2 = TCD), AUX
        public int Resets, Disconnects;
        public readonly List<string> Received = new List<string>();
        public Func<string, string> Reply;              // a test's own answer to a line (short or malformed), null = the board's

        private readonly IPAddress _ip;
        private readonly int _port, _resetPort;
        private TcpListener _main, _reset;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly object _lock = new object();
        private readonly Dictionary<(int, int), int> _eeprom = new Dictionary<(int, int), int>();
        private bool[] _on;
        private double[] _set, _act, _volSet, _volAct;
        private int[] _duty, _gas;
        private DateTime _last;

        private class Session { public bool Debug, LoggedIn; public string Challenge = ""; }

        public SepcSim(string ip, int port = 9100, int resetPort = 9300)
        {
            _ip = IPAddress.Parse(ip);
            _port = port;
            _resetPort = resetPort;
        }

        /// <summary>
        /// hung: the board does not answer on its port until it is reset through the reset port.
        /// </summary>
        public void Start(bool hung = false)
        {
            _reset = new TcpListener(_ip, _resetPort);
            _reset.Start();
            Accept(_reset, c => { c.Close(); Resets++; Reboot(); });
            if (!hung)
                Reboot();
        }

        public void Stop()
        {
            _reset?.Stop();
            lock (_lock)
            {
                _main?.Stop();
                _clients.ForEach(c => c.Close());
            }
        }

        public bool IsListening()
        {
            return _main != null;
        }

        /// <summary>
        /// Drops the links and restarts with every channel off; EEPROM words are kept.
        /// </summary>
        private void Reboot()
        {
            lock (_lock)
            {
                _clients.ForEach(c => c.Close());
                _clients.Clear();
                _on = new bool[13];
                _set = new double[13];
                _act = new double[13];
                _duty = Enumerable.Repeat(50, 13).ToArray();
                _gas = new int[13];
                _volSet = new double[2];
                _volAct = new double[2];
                _last = DateTime.Now;
                if (_main == null)
                {
                    _main = new TcpListener(_ip, _port);
                    _main.Start();
                    Accept(_main, Serve);
                }
            }
        }

        private void Accept(TcpListener listener, Action<TcpClient> serve)
        {
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient c = listener.AcceptTcpClient();
                        new Thread(() => serve(c)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            lock (_lock)
                _clients.Add(client);
            Session s = new Session();
            try
            {
                StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string reply = Handle(line.Trim(), s);
                    if (reply != null)
                    {
                        byte[] buf = Encoding.ASCII.GetBytes(reply + "\n");
                        client.GetStream().Write(buf, 0, buf.Length);
                    }
                    if (line.StartsWith("SV") && line.Substring(4).StartsWith("RB") && s.LoggedIn)
                        Reboot();
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            lock (_lock)
            {
                _clients.Remove(client);
                Disconnects++;
            }
            client.Close();
        }

        /// <summary>
        /// "DTssPR" from the host is answered as "ssDTPR &lt;data&gt;"; null = no reply.
        /// </summary>
        private string Handle(string line, Session s)
        {
            if (line.Length < 6)
                return null;
            int sp = line.IndexOf(' ');
            string dst = line.Substring(0, 2), src = line.Substring(2, 2);
            string code = sp < 0 ? line.Substring(4) : line.Substring(4, sp - 4);
            string arg = sp < 0 ? "" : line.Substring(sp + 1);
            lock (_lock)
            {
                lock (Received)
                    Received.Add(line);
                if (Reply?.Invoke(line) != null)
                    return Reply(line);
                Advance();
                string data = dst == "SV" ? Login(code, arg, s) : s.LoggedIn ? Answer(dst + code, arg) : null;
                if (data == null)
                    return null;
                string reply = src + dst + code + " " + data;
                if (dst + code == "DTPR")
                    reply += "\n" + src + "DTPV " + string.Join(",", _act.Select(a => (uint)(a / 100)));
                return reply;
            }
        }

        private string Login(string code, string arg, Session s)
        {
            DES64 des = new DES64();
            byte[] hex = new byte[16];
            switch (code)
            {
                case "DB":
                    s.Debug = arg == "todebugmode";
                    return s.Debug ? "OK" : "ERR";
                case "SN":
                    return Serial;
                case "CN":
                    // the key "CN..." encrypted with "SN" + the serial's first 6 bytes
                    des.SetKey(new byte[] { (byte)'S', (byte)'N' }.Concat(Convert.FromHexString(Serial.Substring(0, 12))).ToArray());
                    des.Encrypt(ref hex, Encoding.ASCII.GetBytes(CnKey));
                    return Encoding.ASCII.GetString(hex);
                case "HS":
                    if (arg == "?")
                    {
                        s.Challenge = Random.Shared.Next(0x10000).ToString("X4");
                        return s.Challenge;
                    }
                    if (!s.Debug || s.Challenge == "")
                        return "ERR";
                    byte[] block = new byte[8];
                    block[0] = Convert.ToByte(s.Challenge.Substring(0, 2), 16);
                    block[1] = Convert.ToByte(s.Challenge.Substring(2, 2), 16);
                    des.SetKey(Encoding.ASCII.GetBytes(CnKey));
                    des.Encrypt(ref hex, block);
                    s.LoggedIn = arg == Encoding.ASCII.GetString(hex);
                    return s.LoggedIn ? "OK" : "ERR";
                case "VR":
                    return Version;
                case "BN":
                    return BoardNo;
            }
            return null;
        }

        private string Answer(string cmd, string arg)
        {
            double[] v = arg.Split(',').Select(a => double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0).ToArray();
            int n = cmd[1] - '1';                                   // J1/F1/G1 -> 0
            int det = cmd[1] == 'F' || cmd[1] == '1' ? 4 : 7;       // first wire channel of DF/F1, DB/F2
            switch (cmd)
            {
                case "CMMU": return string.Join(",", Modules);
                case "CMSA": return Enumerable.Range(0, 13).Count(i => Code(i) == 2).ToString();
                case "CMDC": return string.Join(",", Enumerable.Range(0, 13).Select(i => _on[i] ? _duty[i] : 0));
                case "CMST": return string.Join(",", Enumerable.Range(0, 13).Select(Code));
                case "DTMT": return string.Join(",", Modules.Select(m => 30815)) + "," + string.Join(",", Modules.Select(m => "308.15"));
                case "DTPR":
                    return string.Join(",", _act.Select(a => (uint)(a / 100))) + ","
                        + string.Join(",", new[] { 0, 1, 2, 3 }.Select(i => (uint)_act[i])) + ","
                        + string.Join(",", Enumerable.Range(4, 9).Select(i => (uint)(IsPres[i] ? _act[i] : _act[i] * 4)));
                case "DTRE":
                    return _eeprom.GetValueOrDefault(((int)v[0], (int)v[1])).ToString();
                case "DTWE":
                    _eeprom[((int)v[0], (int)v[1])] = (int)v[2];
                    return (int)v[0] + "," + (int)v[1] + ",0";
                case "DTPD":
                    for (int i = 0; i < v.Length && i < 13; i++)
                        _duty[i] = (int)v[i];
                    return null;
                case "J1VA":
                case "J2VA":
                    return (uint)_act[n * 2 + 1] + "," + (uint)_volAct[n];
                case "DFST":
                case "DBST":
                    int bits = (_on[det] ? 0x1 : 0) | (_on[det + 1] ? 0x4 : 0) | (_on[det + 2] ? 0x10 : 0);
                    return string.Join(",", new object[] { Modules[det / 3 + 1], _gas[det], 0, bits,
                        (uint)_set[det], (uint)_act[det], (uint)_set[det + 1], (uint)_act[det + 1], (uint)_set[det + 2], (uint)_act[det + 2],
                        Enumerable.Range(det, 3).Count(i => Code(i) == 2), "308.15" });
                case "F1FS":
                case "F2FS":
                    for (int i = 0; i < 3; i++)
                        _set[det + i] = v[i];
                    return null;
                case "DFNT":
                case "DBNT":
                    _set[det] = v[0];
                    _set[det + 2] = v[1];
                    _set[det + 1] = v[2];
                    return null;
                case "F1ON":
                case "F2ON":
                    for (int i = 0; i < 3; i++)
                        _on[det + i] = v[i] != 0;
                    return null;
                case "F1TY":
                case "F2TY":
                    _gas[det] = (int)v[0];
                    return null;
                case "J1AS":
                case "J2AS":
                    _set[n * 2 + 1] = v[3];
                    return null;
                case "J1ON":
                case "J2ON":
                    _on[n * 2] = _on[n * 2 + 1] = v[0] != 0;
                    return null;
                case "J1GS":
                case "J2GS":
                    _gas[n * 2] = _gas[n * 2 + 1] = (int)v[0];
                    return null;
                case "J1VS":
                case "J2VS":
                    _set[n * 2 + 1] = v[0];
                    _volSet[n] = v[1];
                    return null;
                case "G1ON":
                case "G2ON":
                case "G3ON":
                    _on[10 + n] = v[0] != 0;
                    return null;
                case "G1PS":
                case "G2PS":
                case "G3PS":
                    _set[10 + n] = v[0];
                    return null;
            }
            return null;
        }

        /// <summary>
        /// The set point a channel aims at; an inlet's pressure follows its flow.
        /// </summary>
        private double Target(int i)
        {
            double set = i < 4 && IsPres[i] ? _set[i + 1] * 4 : _set[i];
            return _on[i] ? Math.Min(set, IsPres[i] ? MaxPresRaw : MaxFlowRaw) : 0;
        }

        /// <summary>
        /// 0 ready, 1 not ready, 2 shutdown (a set point beyond the channel's range).
        /// </summary>
        private int Code(int i)
        {
            double set = i < 4 && IsPres[i] ? _set[i + 1] * 4 : _set[i];
            if (_on[i] && set > (IsPres[i] ? MaxPresRaw : MaxFlowRaw))
                return 2;
            return Math.Abs(_act[i] - Target(i)) > Math.Max(Target(i) * 0.002, 100) ? 1 : 0;
        }

        /// <summary>
        /// Moves every actual value toward its target with the time constant Tau.
        /// </summary>
        private void Advance()
        {
            double f = Math.Exp(-(DateTime.Now - _last).TotalSeconds / Tau);
            _last = DateTime.Now;
            for (int i = 0; i < 13; i++)
                _act[i] = Target(i) + (_act[i] - Target(i)) * f;
            for (int k = 0; k < 2; k++)
            {
                double target = _on[k * 2 + 1] ? _volSet[k] : 0;
                _volAct[k] = target + (_volAct[k] - target) * f;
            }
        }
    }
}
