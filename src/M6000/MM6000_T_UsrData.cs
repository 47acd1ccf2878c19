using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using PelteTor.DataDef;
using PelteTor.Common;

namespace PelteTor.Modules.M6000
{
    /* Multi-point filter structure */
    public class FILT_16U
    {
        /// <summary>
        /// ptable starts empty, so it has no entries until points are added.
        /// </summary>
        public List<double> ptable = new ();
        public double	residual;
        public int	index;
    };

    public class RAMPINFO
    {
        public bool		ramp_enabled;         /* whether the ramps are active */
        public RAMP_TYPE	ramp_type;          /* Only 1 type active at a time */
        /// <summary>
        /// Ramp 1 is taken to be active whenever num_ramps is above zero.
        /// </summary>
        public int		num_ramps;           /* Number of ramps (assumes ramp #1 always active if there are ramps at all) */
        public bool		done;                /* The ramp is done (initial default TRUE) [no ramp] */
        /// <summary>
        /// ramp_num is 1-based, from 1 to num_ramps, so subtract 1 before using it to index ramps.
        /// </summary>
        public int		ramp_num;            /* The current ramp number, 1 thru num_ramps */
        public RAMP_FLAG	ramp_state;          /* Initial default value */
        public List<RAMPS>  ramps = new();/* Blasted DPR fits up to 16 */
        public int              check_time;
        public List<RAMPTBL> ramp_table = new();	/* Temporary DPR area for calculated ramp table in real time */
        public double		remainder;			/* Real-time ramping remainder due to time rounding, GV-2897 */
        public double		rate_increment;	/* Rate increment per second */
        public List<double> setpoint = new();		/* Fixed: Ramp Setpoint */
    };

    public class ZONE_CONFIG
    {
        public TEMP_SENSOR					sensor_type;
        public double		    zone_limit;                        /* This limit has the upper and lower limit values adjusted for nominal power loss */
        public double		    zone_min_actual;
        public double		    zone_min_setpt;                    /*                                                  **GV-1079  */
        public double			max_rate;                     /*  Maximum ramping rate (heat-up and cool-down)    **GV-1016 and TCG */
        public RAMP_COMP					ramp_comp;                   /*  Ramp Compensation option                        **GV-1016 and TCG */
        public int		    zone_type;
        public double		    zone_max;
        public double		    zone_rdy_delay;
        // PID control parameters; these are read from a zone control menu
        /*SPECIAL=generic_18.8*/        
        public double		    zone_prop_mult;
        /*SPECIAL=generic_18.8*/
        public double		    zone_integ_mult;
        /*SPECIAL=generic_18.8*/
        public double		    zone_deriv_mult;
        public double		    zone_prop_divisor;     
        public double		    zone_integ_divisor; 
        public double		    zone_deriv_divisor;

        //New calculated PID control parameters from autotune
        public double			old_prop_mult;
        public double			old_integ_mult;
        public double			old_deriv_mult;
        public double			old_prop_divisor;
        public double			old_integ_divisor;
        public double			old_deriv_divisor;
        public int		    zone_user_config;			/*  VALVE_BIT, GV-2615 */
        public DateTime         tune_datetime;
        public bool		    zone_tune_on_off;
        public double		    zone_tune_prop_gain;
        public double		    zone_tune_time_period;
        public double				zone_control_freq; // Control Frequency from TIME_NUM (TN) - NREV
        public double		    min_integ_accum;	/* GV-1187 FP part */
        public double		    max_integ_accum;
        public INTEG_CLAMP			min_I_accum_percent_FP;    /* Clamp percentage used to calculate min & max I accumulation */
        public INTEG_CLAMP			max_I_accum_percent_FP;
        public double		    min_control_error;
        public double		    max_control_error;
        public double		    min_PID_error;
        public double		    max_PID_error;
        public double		    dead_time;
        public double		    dead_time2;
        public double		    brake_time;
        public double		    ramp_mult;
        public double		    ramp_div;
        public int		    setpt_filt_mask;
        public int		    setpt_filt_shift;
        public ZONE_CONTROL					zone_control_type;
        public CRYO_CONTROL					cryo_control_type;		/* GV-1178, not used "oven" setting for cryo */
        /*  Stuff that sparks needed **GV-1069  */
        public ZONE_TYPE					zone_location;
        public bool		    sensor_present;
        public bool		    pwr_on_sensor_present;
        public double		    wattage;		/*	Heater power (watts), calculated in tstrdg_init.c	*/
        public bool		    cryo_installed;
        /*	Added for Bang-bang valve control duty cyle limitation  013101	*/
        public List<bool> pvalve_image;   /* memory to maintain de-energized valve image */
        public int			valve_bit ;
        public CRYO_TYPE		cryo_type;	/* GV-1178, replaces cryo_bang water only choice that controller uses */
        public double		cryo_gain ;
        public double		cryo_target ;
        public double		bang_period ;
        public double		cryo_period ;
        public double		cryo_limit ;
        public double		cryo_max_on_limit ;/*  Maximum TCG ON command  */
        public double		max_cryo_on_count;	/* GV-2155, Cryo on command limiter over limit */
        public double		cryo_blast_on_error ;/*  Cryo Blast On Error */
        public double		cryo_blast_off_error ;/*	Cryo Blast Off Error */
        public double		cryo_blast_time ;
    };

    public class ZONE_TABLE
    {
        public double		zone_rdg;				/* A to D count readings ZONE_READING double */
        public double		zone_temp;			/*	Current temperature calculated DMtoC from Zone_RTD is a double	*/
        public double		temp_setpt;			/*	Current setpoint target of ramp if ramping	*/
        public double		filt_temp_setpt;
        public int		low_freq_filt_size;	
        /// <summary>
        /// low_freq_filt has no initializer and is null until it is assigned.
        /// </summary>
        public FILT_16U		low_freq_filt;	/*  16-bit multi-pt (5 max) filter  */
        public int		zone_full_on_timer;	/* AUTOTUNE (zone_full_on_time routine) */
        public int		zone_rdy_timer;		/* "At Temp" option */
        public int		ignore_not_rdy_timer;	/* This timer is used to ignore not ready errors during power up */
        public int	cryo_blast_timer;   /*  Regulates the cryo off during Blast for flap dwell time limits  */
        public ZONE_READY				ready_eval_state;		/* Ready state computation (starts at TOL_OUT; this is the front end of ready_status.state */
        public RAMP_FLAG	prev_ramp_state;		/* Initial setting */
        public double		zone_integ_accum;	/* integrator memory location */
        public double		zone_integ_delay;   /* Seconds to keep zone_integ_accum alive after ready GV-994 */
        /* filtered temperature variables */
        public double[] filter_table = new double[M6000Def.BOXCAR_4_PT_SIZE];			/*  four temperature data temporary hold  - Qualify GV-171 start ~ GV-800 */
        public double[] zone_temp_filter_table = new double[4];	/*  four temperature data for zone_temp calc moved from filters.c to here  - Qualify GV-171 start ~ GV-800 */

        public int		zone_temp_err;
        public double		zone_dev;
        public double		zone_old_dev_avg;
        public double		zone_new_dev_avg;
        /// <summary>
        /// ramp_info, config, cryo and cryo_status have no initializer and are null until they are
        /// assigned.
        /// </summary>
        public List<RAMPINFO> ramp_info;        

        public List<ZONE_CONFIG> config;
        public double		filt_setpt_residual;	/*  Filtered setpoint decay variable */
        public double		zone_demand;			/*  Percent remaining operating  */
        public double		zone_residue;		/*  percentage of operating point not yet accomplished  */
        public double		raw_demand ;			/*  Instantaneous output duty cycle  */
        public int		        zone_not_installed_count;/*  counter to omit misleading fan speed readings at power-up  */
        public bool		on_mask;
        public ZONE_TYPE				slave;
        public ZONE_TYPE				master;
        public double		wattage;		/*	Heater power (watts), calculated in tstrdg_init.c	*/
        public List<CRYO_SETPTS> cryo;	/* Table of target temperatures for controlling doors and fans */
        public uint			shutdowns;		/* GV-1079, Count of expandable oven zone safety "shut down events" during GC power ON state */

        /*	Added for control cycle averaging	*/
        public double		const_duty_cycle;	/* GV-1012, duty_cycle; GV-2155 Limiter, const_duty_cycle is updated by NREV=500ms */
        public bool		const_duty_cycle_on_off;/* constant duty cycle on/off switch from zmenu - GV-1012 */
        public List<CRYO_STATUS> cryo_status;	
    };
}
