// Stand-in program: starts on 127.0.0.1 the stand-ins of the devices and of the instrument's
// web API that config/ points at, and the host of PlotData; runs until it is stopped (Ctrl+C).
namespace DeviceSim
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // each stand-in starts here on the port config/ gives it
            var adamBus = Rs485Bus.StartAdam(4196, "/tmp/ttyADAM.sim");
            adamBus.Slaves.Add(new ViciValve("/3"));
            new Rs485Bus { Slaves = { new ViciValve("/1"), new ViciValve("/2") } }.StartTcp(4197);
            if (File.Exists("/tmp/ttyVICI.sim"))
                new Rs485Bus { Slaves = { new ViciValve("") } }.StartSerial("/tmp/ttyVICI.sim");
            new WebApiSim(9080).Start();
            PlotDisplaySim.Start("config");
            new SepcSim("127.0.0.1").Start();
            new CBoardSim(9001).Start();
            new DxConSim(9002).Start();
            new FidSim(9003).Start();
            Console.WriteLine("DeviceSim running, Ctrl+C to stop");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
