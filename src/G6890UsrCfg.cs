/*
 * Holds a user's configuration as a list of items, empty when created.
 */
namespace PelteTor.Modules
{
    using System.Collections.Generic;

    public class G6890UsrCfg
    {
        public List<SEPC.UsrCfgItem> UsrList = new List<SEPC.UsrCfgItem>();
    }
}
