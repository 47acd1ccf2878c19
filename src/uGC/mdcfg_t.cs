/*
 * Holds one module's descriptive text and limit values as public fields; strings start empty and
 * numbers start at 0, except the two timing fields.
 */
namespace PelteTor.Modules.uGC
{
    public class mdcfg_t
    {
        public string mpn = "";

        public string msn = "";

        public string mtext = "";

        public string ipn = "";

        public string isn = "";

        public string itext = "";

        public string itype = "";

        /// <summary>
        /// itdwell and itcompress start NaN, so valve_tab skips them and uses its own default. Once
        /// set, valve_tab multiplies them by 1000 and rounds them, so 0.14 becomes 140 ms, and they
        /// win over the default but lose to a method value that is not NaN.
        /// </summary>
        public double itdwell = double.NaN;

        public double itcompress = double.NaN;

        public double stmax = 0;

        public double stmin = 0;

        public double itmax = 0;

        public double itmin = 0;

        public string kpn = "";

        public string ksn = "";

        public string ktext = "";

        public string ktype = "";

        public double kfilm = 0;

        public double kid = 0;

        public double klen = 0;

        public double ktmax = 0;

        public double ktmin = 0;

        public string cpn = "";

        public string csn = "";

        public string ctext = "";

        public string ctype = "";

        public double cfilm = 0;

        public double cid = 0;

        public double clen = 0;

        public double ctmax = 0;

        public double ctmin = 0;

        public string dpn = "";

        public string dsn = "";

        public string dtext = "";

        public string dtype = "";

        public string bpn = "";

        public string bsn = "";

        public string btext = "";

        public mdcfg_t()
        {
        }
    }
}
