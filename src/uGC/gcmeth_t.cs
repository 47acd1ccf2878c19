/*
 * Method settings read by valve_tab and make_ttab_md. The timing fields tsamp through tbflush
 * start as NaN, which valve_tab treats as unset: it replaces them with defaults or, for tdwell and
 * tcompress, with the scaled module configuration. trun, tpost, chprun and chppost drive the
 * post-run pressure commands.
 */
namespace PelteTor.Modules.uGC
{
    public class gcmeth_t
    {
        public int sheat;
        public double stemp;
        public int iheat;
        public double itemp;
        public int cheat;
        public double ctemp;
        public double pumpspeed;
        public double tsamp = double.NaN;
        public double tspindown = double.NaN;
        public double tdwell = double.NaN;
        public double tcompress = double.NaN;
        public double tinject = double.NaN;
        public double tfflush = double.NaN;
        public double tbflush = double.NaN;
        public double trun;
        public double tpost;
        public double tpequib;
        public double ttequib;
        public int chpepc;
        public double chprun;
        public double chppost;
        public int tcdfilam;
        public double tcddrive;
        public int tcdrange;
        public double tcdbase;
        public int sig1source;
        public double sig1start;
        public double sig1stop;
        public double sig1rate;
        public int sig2source;
        public double sig2start;
        public double sig2stop;
        public double sig2rate;
    }
}
