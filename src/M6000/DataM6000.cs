/*
 * Declares enums and value structs for the M6000 temperature zones and cryogenic cooling; it holds
 * no logic.
 */
using System.Xml.Serialization;

using PelteTor.DataDef;
using PelteTor.Common;
using PelteTor.Logger;

namespace PelteTor.Modules.M6000
{
	public enum CRYO_TYPE
	{
		NO_CRYO,
		N2_CRYO,
		CO2_CRYO,
		FORCED_AIR,
	}

	public enum ZONE_CONTROL
	{
		SLOW_CONTROL,
		OVEN_CONTROL,
		PCOC_CONTROL,
		CIS4_CONTROL,
		CRYO_TRAP_CONTROL,
		FPD_BLOCK_CONTROL,
		FPD_XFR_CONTROL,
	}

	public enum ZONE_READY
	{
		NORMAL_READY,
		NEW_FINAL_READY,
		NEW_RAMP_READY,
		NEW_STEP_READY,
		NEW_TEMP_READY,
		IGNORE_NOT_READY
	}

	/// <summary>
	/// Integral windup clamps
	/// </summary>
	public enum INTEG_CLAMP
	{
		FP_200_PERCENT,
		FP_100_PERCENT,
		FP_50_PERCENT,
		FP_25_PERCENT,
		/// <summary>
		/// Declared last, so its value, 4, equals the number of clamp levels before it.
		/// </summary>
		END_OF_FP_PERCENT,
	}

	/// <summary>
	/// Ramp compensation
	/// </summary>
	public enum RAMP_COMP
	{
		NO_RAMP_COMP = 0,
		COC_RAMP_COMP,
		ACI_RAMP_COMP,
	}

	public enum RAMP_FLAG
	{
		/// <summary>
		/// Members take the values 0 to 3 in the order shown.
		/// </summary>
		INITIAL = 0,
		RAMP,
		FINAL,
		POST
	}

	public enum ZONE_TYPE
	{
		/// <summary>
		/// The explicit numbers let a zone be cast to and from int; for example, (ZONE_TYPE)7 is
		/// OVEN_CRYO.
		/// </summary>
		OVEN_ZONE = 0,
		DETA_ZONE = 1,
		DETB_ZONE = 2,
		INJA_ZONE = 3,
		INJB_ZONE = 4,
		AUXA_ZONE = 5,
		AUXB_ZONE = 6,
		OVEN_CRYO = 7,
		INJA_CRYO = 8,
		INJB_CRYO = 9,
		AUXA_CRYO = 10,
		AUXB_CRYO = 11,
		NULL_ZONE = 12,
		UND_ZONE = 13
	}

	public enum TEMP_SENSOR
	{
		RTD = 0,
		TC,
		/// <summary>
		/// Its value, 2, equals the number of sensor types declared before it.
		/// </summary>
		MAX_SENSOR_TYPE
	}

	/// <summary>
	/// As a struct it is copied on assignment, so changing a copy leaves the original set points
	/// unchanged.
	/// </summary>
	public struct CRYO_SETPTS
	{
		public bool cryo_on_off;
		public bool cryo_blast_on_off;
		public bool cryo_timeout_on_off;
		public double cryo_timeout_time;
		public bool cryo_shutdown_on_off;
		public double cryo_ambient_temp;
	}

	/// <summary>
	/// Uses the same copy semantics. In a default value, all counters and times are zero and the
	/// flag is false.
	/// </summary>
	public struct CRYO_STATUS
	{
		public int cryo_ready_count;
		public double cryo_timeout_time;
		public int cryo_not_ready_count;
		public double cryo_accum;
		public double cryo_residue;
		public double cryo_demand;
		public double cryo_delay;
		public int cryo_on_count;
		public int period_on_count;
		public int const_on_count;
		public double const_duty_cycle;
		public bool const_duty_cycle_on_off;
		public COOLING_MODE cooling_mode;
	}
}
