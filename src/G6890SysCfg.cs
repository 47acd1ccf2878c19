/*
 * Configuration record for a module with two inlet and column pairs, one oven, an inject method,
 * an id, a name and a temperature-control name.
 */
namespace PelteTor.Modules
{
    using EngrFileOpClass;
    using PelteTor.DataDef;
    using PelteTor.Modules.M6000;

    public class G6890SysCfg
    {
        /// <summary>
        /// Every sub-configuration is created with the instance, so a new one starts with no null
        /// parts.
        /// </summary>
        public InletSysCfg Inlet1Cfg = new InletSysCfg();
        public COLSysCfg Col1Cfg = new COLSysCfg();
        public InletSysCfg Inlet2Cfg = new InletSysCfg();
        public COLSysCfg Col2Cfg = new COLSysCfg();
        public OvenSysCfg OvenCfg = new OvenSysCfg();
        public MtdValue InjectMtd = new MtdValue();
        public uint ModuleId;
        public string Name;
        public string TempCtrlName;
    }
}
