// Shared base of the stand-ins for the boards on TCP lines (control board, connector): a line
// server on 127.0.0.1 that sends "+" to each client on connect and answers each command
// "<DST2><SRC2><CODE>[ <args>]" with "<SRC2><DST2><CODE> <data>" computed by the device.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DeviceSim
{
    public abstract class LineSim
    {
        private TcpListener _listener;
        private ConcurrentDictionary<TcpClient, StreamWriter> _clients = new ConcurrentDictionary<TcpClient, StreamWriter>();

        /// <summary>Every line received, in order.</summary>
        public ConcurrentQueue<string> Received = new ConcurrentQueue<string>();

        /// <summary>While set, commands are taken but never answered.</summary>
        public bool Silent;

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        /// <summary>Port 0 takes a free one.</summary>
        protected LineSim(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = _listener.AcceptTcpClient();
                        _clients[client] = null;
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Stops listening and drops the clients.</summary>
        public void Stop()
        {
            _listener.Stop();
            foreach (TcpClient client in _clients.Keys)
            {
                client.Close();
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
                using (var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { NewLine = "\n", AutoFlush = true })
                {
                    _clients[client] = writer;
                    Write(writer, "+");
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        Received.Enqueue(line);
                        string[] items = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (items.Length == 0 || items[0].Length < 4 || Silent)
                        {
                            continue;
                        }
                        string data = Answer(items[0].Substring(4), items.Skip(1).ToArray());
                        if (data != null)
                        {
                            Write(writer, items[0].Substring(2, 2) + items[0].Substring(0, 2) + items[0].Substring(4) + " " + data);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // link dropped, or a line the device can't read: this client is let go
            }
            _clients.TryRemove(client, out _);
        }

        /// <summary>Sends a line, unasked, to every client.</summary>
        protected void Broadcast(string line)
        {
            foreach (StreamWriter writer in _clients.Values.Where(w => w != null))
            {
                try
                {
                    Write(writer, line);
                }
                catch (Exception)
                {
                    // that client is gone; Serve lets it go
                }
            }
        }

        private static void Write(StreamWriter writer, string line)
        {
            lock (writer)
            {
                writer.WriteLine(line);
            }
        }

        /// <summary>
        /// The reply data to one command ("00ID" and no args for "C0..00ID"), or null for none.
        /// </summary>
        protected abstract string Answer(string code, string[] args);
    }
}
