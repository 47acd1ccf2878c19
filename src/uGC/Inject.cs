/*
 * Declares enums for the uGC injector: carrier gas kinds, valve operation codes and injector
 * types.
 */
using System.ComponentModel;

using PelteTor.DataDef;
using PelteTor.Modules.M6000;

namespace PelteTor.Modules.uGC
{
	public enum GAS_ID
	{
		/// <summary>
		/// Has the value 0, which is the default for an unset field.
		/// </summary>
		GAS_None,
		GAS_He,
		GAS_H2,
		GAS_Ar,
		GAS_N2,
	}
	/// <summary>
	/// Has no access modifier, so it is internal to its assembly.
	/// </summary>
	enum VALVE_OP_ID
	{
		/// <summary>
		/// Codes follow one layout: the digit at 0x100 picks the group (1 to 6), 0x10 marks the
		/// second pair of actions and bit 0 the second member of each pair, so 0x411 is
		/// DELTAP_PASS.
		/// </summary>
		VALVE_OP_SWITCH_OFF = 0x100,
		VALVE_OP_SWITCH_ON = 0x101,
		VALVE_OP_SWITCH_VENT = 0x110,
		VALVE_OP_SWITCH_CHP = 0x111,
		VALVE_OP_INJECT_OFF = 0x200,
		VALVE_OP_INJECT_ON = 0x201,
		VALVE_OP_INJECT_BLOCK = 0x210,
		VALVE_OP_INJECT_PASS = 0x211,
		VALVE_OP_SAMPLE_OFF = 0x300,
		VALVE_OP_SAMPLE_ON = 0x301,
		VALVE_OP_SAMPLE_BLOCK = 0x310,
		VALVE_OP_SAMPLE_PASS = 0x311,
		VALVE_OP_DELTAP_OFF = 0x400,
		VALVE_OP_DELTAP_ON = 0x401,
		VALVE_OP_DELTAP_BLOCK = 0x410,
		VALVE_OP_DELTAP_PASS = 0x411,
		VALVE_OP_FFLUSH_OFF = 0x500,
		VALVE_OP_FFLUSH_ON = 0x501,
		VALVE_OP_FFLUSH_BLOCK = 0x510,
		VALVE_OP_FFLUSH_PASS = 0x511,
		VALVE_OP_BFLUSH_OFF = 0x600,
		VALVE_OP_BFLUSH_ON = 0x601,
		VALVE_OP_BFLUSH_BLOCK = 0x610,
		VALVE_OP_BFLUSH_PASS = 0x611,
	}

	public enum uGCInjectType
	{

		/// <summary>
		/// Each Description holds the member name with a hyphen in place of the underscore, and the
		/// text can be read through DescriptionAttribute.
		/// </summary>
		[Description("G2801-60740")] G2801_60740,
		[Description("G2801-60741")] G2801_60741,
		[Description("G2801-60742")] G2801_60742,
		[Description("G2801-60750")] G2801_60750,
		[Description("G2801-60751")] G2801_60751,
		[Description("G2801-60755")] G2801_60755,
		[Description("G2801-60756")] G2801_60756,
		[Description("G2801-60760")] G2801_60760,
		[Description("G2801-60761")] G2801_60761,
		[Description("G2801-60762")] G2801_60762,
		[Description("G2801-60770")] G2801_60770,
		[Description("G2801-60771")] G2801_60771,
		[Description("G2801-99997")] G2801_99997,
		[Description("G2801-99998")] G2801_99998,
		[Description("G2801-99999")] G2801_99999,

	}
}
