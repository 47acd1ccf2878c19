/*
 * Works out which timed inlet states are active for a split/splitless inlet at the current run
 * time. When the resulting split-or-splitless control mode changes, it sends the matching
 * pressure-zone strings to the inlet's EPC. SplitSplitless runs the Check methods in a fixed
 * order, stores their flags on the shared MInletStatus and picks the mode from the purge flag
 * alone. The static tables hold two command strings per mode, and each is sent with the EPC's
 * ComId in front.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelteTor.Common;
using PelteTor.DataDef;

namespace PelteTor.Modules.M6000
{
    public class InletFuncs
    {
        /// <summary>
        /// SplitSplitless looks this table up only with SPLIT or SPLITLESS, the two modes it
        /// assigns; the PURGE and SPLIT lists are identical.
        /// </summary>
        public static Dictionary<INJECT_PCB_TYPE,List<string>> SSLModeCmds = new()
        {
            { INJECT_PCB_TYPE.PURGE, new(){"..TCZoneCfg Press0 0 1 0 6 0 15 0 0 1","..TCZoneCfg Press1 0 1 0 2 1 1 0 0 1"}},
            { INJECT_PCB_TYPE.SPLIT, new(){"..TCZoneCfg Press0 0 1 0 6 0 15 0 0 1","..TCZoneCfg Press1 0 1 0 2 1 1 0 0 1"}},
            { INJECT_PCB_TYPE.SPLITLESS, new(){"..TCZoneCfg Press0 0 1 0 6 1 15 0 0 1","..TCZoneCfg Press1 0 1 0 2 0 15 0 0 1"}}
        };

        /// <summary>
        /// CONST_FLOW and PRESS_SCHEDULE hold the same two strings; only CONST_PRESS differs.
        /// </summary>
        public static Dictionary<CONTROL_MODE, List<string>> PPIPModeCmds = new()
        {
            { CONTROL_MODE.CONST_FLOW, new(){"..TCZoneCfg Press0 0 1 1 6 0 15 0 0 1", "..TCZoneCfg Press1 0 1 1 2 15 15 0 0 1" }},
            { CONTROL_MODE.CONST_PRESS, new(){ "..TCZoneCfg Press0 0 1 1 6 15 15 0 0 1", "..TCZoneCfg Press1 0 1 1 2 0 15 0 0 1" } },
            { CONTROL_MODE.PRESS_SCHEDULE, new(){ "..TCZoneCfg Press0 0 1 1 6 0 15 0 0 1", "..TCZoneCfg Press1 0 1 1 2 15 15 0 0 1" } }
        };

        /// <summary>
        /// A COC EPC gets this splitless pair on every mode change, whichever mode was chosen.
        /// </summary>
        public static Dictionary<INJECT_PCB_TYPE, List<string>> COCModeCmds = new()
        {
            { INJECT_PCB_TYPE.SPLITLESS, new(){"..TCZoneCfg Press0 0 1 0 6 15 15 0 0 1","..TCZoneCfg Press1 0 1 0 2 0 15 0 0 1"}},
        };

        public static List<string> GetInjectModes(string inlet)
        {
            var list = Enum.GetNames(typeof(INJECT_MODE)).ToList();
            // Names come back in declaration order; the solvent-vent mode is kept only when the
            // inlet name contains "MMI", matched case-sensitively.
            if (!inlet.Contains("MMI")) list.Remove(INJECT_MODE.SPLITLESS_SOLVENT_VENT.ToString());
            return list;
        }
        public static void DetermineInletPressure(MInletStatus status)
        {
        }

        public static void DetermineInletFlows(MInletStatus status)
        {
            var iType = status.EPC.Status.InletType;
            switch (iType)
            {
                case INLET_TYPE.SPLIT_SPLITLESS:        // Split/splitless
                case INLET_TYPE.SPLIT_SPLITLESS_COC:    // Split/splitless COC
                    break;
            }
        }

        public static void SplitSplitless(ISysCtrl sysctrl, MInletStatus status)
        {

            // Purge must be settled before the mode choice below, since the split/splitless
            // decision reads only PurgeON.
            status.PurgeON = CheckForInletPurge(sysctrl, status);

            status.PulseON = CheckForPressurePulse(sysctrl, status);

            status.GasSaver.IsOn = CheckForGasSave(sysctrl, status);

            status.GasSaver2.IsOn = CheckForGasSave2(sysctrl, status);

            status.Solvent_Vent = CheckForSolventVent(sysctrl, status);

            DetermineInletPressure(status);

            // Commands go out only on a mode change, so repeated calls in the same state send
            // nothing.
            var wasMode = status.PCB_Inlet_Control_Mode;
            if (!status.PurgeON)
                status.PCB_Inlet_Control_Mode = INJECT_PCB_TYPE.SPLITLESS;
            else
            {
                DetermineInletFlows(status);
                status.PCB_Inlet_Control_Mode = INJECT_PCB_TYPE.SPLIT;
            }
            if(wasMode != status.PCB_Inlet_Control_Mode)
            {
                var cmds = new List<string>();
                if (status.EPC.Status.EPCType == EPC_TYPE.EPC_S2_COC)
                {
                    cmds = COCModeCmds[INJECT_PCB_TYPE.SPLITLESS];
                }
                else
                {
                    // With an UNKNOWN EPC type the list stays empty: the new mode is still
                    // recorded but nothing is sent.
                    if(status.EPC.Status.EPCType != EPC_TYPE.UNKNOWN)
                        cmds = SSLModeCmds[status.PCB_Inlet_Control_Mode];
                }
                foreach (var cmd in cmds)
                {
                    // ComId is joined straight onto each command with no separator, ahead of the
                    // command's leading dots.
                    status.EPC.SendData($"{status.EPC.SysCfg.ComId}{cmd}");
                }
            }
        }

        public static bool CheckForSolventVent(ISysCtrl sysctrl, MInletStatus status)
        {
            // True only in solvent-vent mode while a run is active and NowTime has not passed
            // SolventVent.Time; when no run is active it is false.
            if (status.InjectMode != INJECT_MODE.SPLITLESS_SOLVENT_VENT) return false;

            if (sysctrl.IsRunning() && sysctrl.Status.NowTime <= status.SolventVent.Time)
                return true;

            return false;
        }

        public static bool CheckForInletPurge(ISysCtrl sysctrl, MInletStatus status)
        {
            // Purged and pulsed split always purge. In solvent-vent mode purge is off only during
            // a run between SolventVent.Time and PurgeTime, both ends included, and on before and
            // after. Otherwise purge is off when forced off, when PurgeTime is 0, up to PurgeTime
            // during a run, or in VI flow mode. Example: PurgeTime 0.75 gives off at 0.5 and on at
            // 1.0.
            switch (status.InjectMode)
            {
                case INJECT_MODE.PURGED_SPLIT:
                case INJECT_MODE.PULSED_SPLIT:
                    return true;
                case INJECT_MODE.SPLITLESS_SOLVENT_VENT:
                    if (sysctrl.IsRunning() && sysctrl.Status.NowTime >= status.SolventVent.Time && sysctrl.Status.NowTime <= status.PurgeTime)
                        return false;
                    return true;
                default:
                    if (status.Forced_No_Purge || status.PurgeTime == 0 || (sysctrl.IsRunning() && sysctrl.Status.NowTime <= status.PurgeTime))
                        return false;
                    if (status.VI_Flow_Mode)
                        return false;
                    return true;
            }
        }

        public static bool CheckForPressurePulse(ISysCtrl sysctrl, MInletStatus status)
        {
            // Pulse applies only to the two pulsed modes, from run start until NowTime passes
            // PulseTime.
            if (status.InjectMode != INJECT_MODE.PULSED_SPLIT && status.InjectMode != INJECT_MODE.PULSED_SPLITLESS) return false;

            if (sysctrl.IsRunning() && sysctrl.Status.NowTime <= status.PulseTime)
                return true;
            sysctrl.GetState();
            return false;
        }

        public static bool CheckForGasSave(ISysCtrl sysctrl, MInletStatus status)
        {
            // Once set on, the gas saver is held off during a run until NowTime reaches WaitTime
            // (strict less-than), and is on whenever no run is active.
            if (!status.GasSaver.SetOn) return false;

            if (sysctrl.IsRunning() && sysctrl.Status.NowTime < status.GasSaver.WaitTime)
                return false;
            sysctrl.GetState();
            return true;
        }

        public static bool CheckForGasSave2(ISysCtrl sysctrl, MInletStatus status)
        {
            // Same rule as CheckForGasSave, applied to the second gas-saver settings.
            if (!status.GasSaver2.SetOn) return false;

            if (sysctrl.IsRunning() && sysctrl.Status.NowTime < status.GasSaver2.WaitTime)
                return false;
            sysctrl.GetState();
            return true;
        }
    }
}
