// Stand-in for the display program of the live plots (the host of PlotData): dials the plot
// server on 127.0.0.1 and keeps redialling, answers "CMssVR ?" with its version and every other
// line "<key> ..." with "<key> 0" (OK).
using System.Net.Sockets;
using System.Text;

namespace DeviceSim
{
    public class PlotDisplaySim
    {
        private int _port;

        public PlotDisplaySim(int port)
        {
            _port = port;
        }

        public void Start()
        {
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        using (var client = new TcpClient("127.0.0.1", _port))
                        using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
                        using (var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { NewLine = "\n", AutoFlush = true })
                        {
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                string key = line.Split(' ')[0];
                                writer.WriteLine(key == "CMssVR" ? "CMssVR V1.0.0.0" : key + " 0");
                            }
                        }
                    }
                    catch (Exception) { }
                    Thread.Sleep(1000);
                }
            }) { IsBackground = true }.Start();
        }
    }
}
