// Stand-in for a VICI multiposition valve actuator (ASCII commands ending in CR, prefixed by the
// actuator's ComId): VR answers a version line, CP reports the position, GO<n> moves the valve to
// position n (no reply). It sits on an Rs485Bus: several behind the TCP serial bridge, one or more
// on the ADAM bus, or one alone on a serial line (the stand-in's end of a socat pty pair).
namespace DeviceSim
{
    public class ViciValve : IBusSlave
    {
        public string ComId;
        public int Positions = 16;
        public int Position = 1;

        public ViciValve(string comId)
        {
            ComId = comId;
        }

        /// <summary>
        /// The reply to one command line, or null when the line is not for this valve or needs none.
        /// </summary>
        public string Answer(string line)
        {
            if (!line.StartsWith(ComId))
                return null;
            string cmd = line.Substring(ComId.Length);
            if (cmd == "VR")
                return $"{ComId}VICI sim V1.0";
            if (cmd == "CP")
                return $"{ComId}CP{Position:00}";
            if (cmd.StartsWith("GO") && int.TryParse(cmd.Substring(2), out int pos) && pos >= 1 && pos <= Positions)
                Position = pos;
            return null;
        }
    }
}
