/*
 * Fixed-size character buffers for a GCIO message head and text.
 */
namespace PelteTor.Modules.uGC
{
    public class gcioMsg_t
    {
        public char[] head = new char[4];
        public char[] text = new char[256];
    }
}
