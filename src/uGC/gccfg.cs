/*
 * Plain configuration holders. gascfg_t and gccfg_t size their arrays by GCIO.MD_NMAX, one slot
 * per module, and mdlist_t describes one listed module, starting with zero numbers and empty
 * strings.
 */
namespace PelteTor.Modules.uGC
{
    public class gascfg_t
    {
        public int[] gas = new int[GCIO.MD_NMAX];
    }
    public class mdlist_t
    {
        public string pn = "";

        public string sn = "";

        public int unitID = 0;

        public int vacpump = 0;

        public int inltemp = 0;

        public int samppres = 0;

        public int sampport = 0;

        public int carrier = 0;

        public int actuator = 0;

        public mdlist_t()
        {
        }
    }
    public class gccfg_t
    {
        public string inst_sn = "";

        public string obc_sn = "";

        public char[] obc_mac = new char[18];

        public string batt_pn = "";

        /// <summary>
        /// The slots start null, so each mdlist_t must be assigned before its fields are used.
        /// </summary>
        public mdlist_t[] mdlist = new mdlist_t[GCIO.MD_NMAX];

        public gccfg_t()
        {
        }
    }
}
