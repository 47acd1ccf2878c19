/*
 * One scheduled valve event: time t in ms and state mask v.
 */
namespace PelteTor.Modules.uGC
{
    public class valveEvt_t
    {
        public double t;
        public int v;
    }
}
