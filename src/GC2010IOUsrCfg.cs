/*
 * User configuration type for the I/O module; it holds no settings.
 */
using EngrFileOpClass;

namespace PelteTor.Modules
{
    public class GC2010IOUsrCfg
    {
    }
}
