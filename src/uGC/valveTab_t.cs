/*
 * Output of valve_tab: idle state, prep and pump spans, injection time, end time and up to 16
 * events, with the list ending at the first NaN time.
 */
namespace PelteTor.Modules.uGC
{
    public class valveTab_t
    {
        public int vidle;
        public double tprep;
        public double tpump;
        public double tinj;
        public double tlast;
        public valveEvt_t[] evt = new valveEvt_t[]
        {
            new valveEvt_t(), new valveEvt_t(), new valveEvt_t(), new valveEvt_t(), new valveEvt_t(),
            new valveEvt_t(), new valveEvt_t(), new valveEvt_t(), new valveEvt_t(), new valveEvt_t(),
            new valveEvt_t(), new valveEvt_t(), new valveEvt_t(), new valveEvt_t(), new valveEvt_t(), new valveEvt_t()
        };
    }
}
