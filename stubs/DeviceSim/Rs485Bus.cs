// Stand-in for an RS-485 bus and its serial bridge: the devices on it (ADAM-4000 I/O modules
// here, other stand-ins add theirs to Slaves) are reached over TCP, as through the bridge that
// passes bytes through, or over a serial line (one end of a socat pseudo-terminal pair).
// Lines end with CR; each line goes to the slaves in turn and the first that owns it answers.
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DeviceSim
{
    /// <summary>A device on the bus: the reply to a line addressed to it, else null.</summary>
    public interface IBusSlave
    {
        string Answer(string line);
    }

    public class Rs485Bus
    {
        public List<IBusSlave> Slaves = new List<IBusSlave>();
        TcpListener _listener;
        readonly List<Stream> _streams = new List<Stream>();

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// The ADAM bus of config/: ADAM-4017 at 01, ADAM-4024 at 02, ADAM-4050 at 03, on TCP
        /// port and, when that pty end exists, on the serial line.
        /// </summary>
        public static Rs485Bus StartAdam(int port, string serial)
        {
            var bus = new Rs485Bus();
            bus.Slaves.Add(new Adam4017Sim("01"));
            bus.Slaves.Add(new Adam4024Sim("02"));
            bus.Slaves.Add(new Adam4050Sim("03"));
            bus.StartTcp(port);
            if (File.Exists(serial))
            {
                bus.StartSerial(serial);
            }
            return bus;
        }

        public string Answer(string line)
        {
            lock (Slaves)
            {
                foreach (var s in Slaves)
                {
                    string reply = s.Answer(line);
                    if (reply != null)
                    {
                        return reply;
                    }
                }
            }
            return null;
        }

        /// <summary>Listens on 127.0.0.1:port (0 = a free port) as the serial bridge.</summary>
        public Rs485Bus StartTcp(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = _listener.AcceptTcpClient();
                        Serve(client.GetStream());
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            return this;
        }

        /// <summary>Answers on a serial line, e.g. the stand-in's end of a socat pty pair.</summary>
        public Rs485Bus StartSerial(string port, int baud = 9600)
        {
            var sp = new SerialPort(port, baud);
            sp.Open();
            Serve(sp.BaseStream);
            return this;
        }

        public void Stop()
        {
            _listener?.Stop();
            lock (_streams)
            {
                _streams.ForEach(s => s.Dispose());
            }
        }

        void Serve(Stream stream)
        {
            lock (_streams)
            {
                _streams.Add(stream);
            }
            new Thread(() =>
            {
                var line = new StringBuilder();
                var buf = new byte[256];
                try
                {
                    int n;
                    while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                    {
                        for (int i = 0; i < n; i++)
                        {
                            char c = (char)buf[i];
                            if (c == '\n')
                            {
                                continue;
                            }
                            if (c != '\r')
                            {
                                line.Append(c);
                                continue;
                            }
                            string reply = Answer(line.ToString());
                            line.Clear();
                            if (reply != null)
                            {
                                var bytes = Encoding.ASCII.GetBytes(reply + "\r");
                                stream.Write(bytes, 0, bytes.Length);
                            }
                        }
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }
    }
}
