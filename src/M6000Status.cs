/*
 * Runtime status of a module: a connection flag and an injection-wait flag, status lists for EPCs,
 * detectors, inlets and columns, and one oven status.
 */
namespace PelteTor.Modules
{
    using EngrFileOpClass;
    using System.Collections.Generic;
    using PelteTor.DataDef;
    using PelteTor.Modules.M6000;

    public class M6000Status
    {
        public bool IsConnected;

        public bool WaitingInject;

        public List<G6800> EPCs = new List<G6800>();
        public List<MDetStatus> Detectors = new List<MDetStatus>();
        public List<MInletStatus> Inlets = new List<MInletStatus>();
        public List<MColumnStatus> Columns = new List<MColumnStatus>();
        public OvenStatus Oven = new OvenStatus();
    }
}
