namespace PelteTor.Modules.uGC
{
    /// <summary>
    /// Sizes and timeouts for the control and detector modules on the CAN bus.
    /// </summary>
    public static class GCIO
    {
        // GCIO module i/o configuration {cnt!gcio_t}
        public static int MD_NMAX = 10;                               // max #cards in system (1)master + (9)dets=10
        public static int MAX_ADDRESS = 9;                            // module CAN addresses range between 0 and MAX_ADDRESS
        /// <summary>
        /// Eight detectors out of addresses 0..9.
        /// </summary>
        public static int MAX_DMODULES = (MAX_ADDRESS - 1);           // max #detector modules
        public static int CM_NSIGNALS = 2;                            // H/W signals for control module
        public static int CM_NTZONES = 4;                             // temperature control zones for control module
        public static int CM_NPZONES = 2;                             // pressure control zones for control module
        public static int CM_NVALVES = 5;                             // solenoid valves for control module
        public static int CM_NPUMPS = 2;                              // pumps for control module
        public static int DM_NSIGNALS = 2;                            // H/W signals for detector modules
        public static int DM_NTZONES = 4;                             // temperature control zones for detector module
        public static int DM_NPZONES = 2;                             // pressure control zones for detector module
        public static int DM_NVALVES = 5;                             // solenoid valves for detector module
        public static int DM_NPUMPS = 0;                              // pumps for detector module
        /// <summary>
        /// These are fixed to the control-module counts, so a larger detector count would not be
        /// covered.
        /// </summary>
        public static int MAX_NSIGNALS = CM_NSIGNALS;                 // MAX( CM_NSIGNALS  , DM_NSIGNALS);
        public static int MAX_NTZONES = CM_NTZONES;                   // MAX( CM_NTZONES   , DM_NTZONES);
        public static int MAX_NPZONES = CM_NPZONES;                   // MAX( CM_NPZONES   , DM_NPZONES);
        public static int MAX_NPUMPS = CM_NPUMPS;                     // MAX( CM_NPUMPS    , DM_NPUMPS);
        //
        // GCIO timeouts
        public static int DEFAULT_TIMEOUT = 1500;                     // default timeout (msec) for CAN message response
        public static int SHORT_TIMEOUT = 500;                       // abreviated timeout (msec) for CAN message response
    }
}
