using System.Xml.Serialization;
using PelteTor.DataDef;
using PelteTor.Common;

namespace PelteTor.Modules.M6000
{
    /// <summary>
    /// Values 0 to 10 are fixed explicitly, so each mode keeps its number whatever the order of the
    /// entries.
    /// </summary>
    public enum COOLING_MODE
    {
        CONST_CRYO_DC_MODE	 = 0,	/* Constant duty cycle mode                     */
        BANG_BANG			 = 1,	/* Bang-bang water zone (normally oven)         */
        FORCED_AIR_ON		 = 2,	/* Fan throttled "ON" for rapid cool-down       */
        FORCED_AIR_OFF		 = 3,	/* Fan throttled "OFF" and air flap closed      */
        CRYO_CONTROL_MODE	 = 4,	/* Cryo control bang-bang ON/OFF points	        */
        CRYO_BLAST_MODE		 = 5,	/* Liquid CO2 high flow ON/OFF                  */
        CRYO_BLAST_DWELL_MODE= 6,	/* Liquid CO2 blast between blast and control modes*/
        NO_CRYO_CONTROL_MODE = 7,	/* Cryo Blast On/OFF, "attempt" cryo off GV-1178 */
        FLAP_COOLING_MODE	 = 8,	/* Cool box below tagret with flap open */
        SHUTDOWN_BY_OVEN_DOOR= 9,	/* Zone shutdown by oven door switch open */
        NO_CRYO_INSTALLED_MODE = 10
        /* No cryo confiured, no warning, and allow setpoint below ambient */
    };

    /// <summary>
    /// MAX_CRYO marks the end of the table and is not a usable cryo type.
    /// </summary>
    public enum    CRYO_CONTROL
    {
        VOID_CRYO		 = 0,		/* No cryo available, zone tries to stay in tolarence */
        OVN_CRYO		 = 1,		/* Oven cryo equipped GV-1178 */
        PCOC_CRYO		 = 2,		/* PCOC cryo equipped */
        CIS4_CRYO        = 3,       /* CIS4 Inlet cryo */
        C_T_CRYO         = 4,       /* Column and Tranfer line (Heater Module)*/
        AIR_COOL         = 5,       /* Air Cooling by default */
        MAX_CRYO         = 6        /* End of CRYO define table */
    };
}
