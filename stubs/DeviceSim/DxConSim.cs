// Stand-in for the connector program (DXConInterface) on
// 127.0.0.1: sends "+" on connect, answers ID with its version, takes Reset and the rest silently.
namespace DeviceSim
{
    public class DxConSim : LineSim
    {
        public string Version = "2.1.0";

        public DxConSim(int port) : base(port)
        {
        }

        protected override string Answer(string code, string[] args)
        {
            return code == "00ID" ? Version : null;
        }
    }
}
