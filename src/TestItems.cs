/*
 * Runs two pass/fail hardware checks over the configured module list and reports each result as a
 * bool plus a text message written back through a ref string. TestSEPCDC finds the SEPC module and
 * fails as soon as any checked channel's actual duty cycle exceeds a limit. TestZones finds the
 * P60040 module and first queries the peak temperature of selected zones against a range. It then
 * samples every zone once a second for about 100 seconds and fails if any zone's spread between
 * its highest and lowest reading exceeds an allowed offset. Both tests need the module to be
 * present and connected, and they turn any exception into a logged error and a false result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelteTor.Logger;
using PelteTor.Common;
using PelteTor.DataDef;
using System.Threading;

namespace PelteTor
{
    namespace Modules
    {
        public class TestItems
        {
            /// <summary>
            /// Both tests search this list for their module; it must be assigned before either test
            /// runs.
            /// </summary>
            public List<IModule> Modules;

            /// <summary>
            /// Returns true only when SEPC is configured, connected, and no checked channel whose
            /// module exists has DutyAct above maxDC. On failure, comment holds the reason; on
            /// success it is left empty.
            /// </summary>
            public bool TestSEPCDC(ref string comment, double maxDC)
            {
                try
                {
                    if (Modules == null)
                    {
                        return false;
                    }
                    SEPC sepc = null;
                    foreach (IModule module in Modules)
                    {
                        // Exact type comparison, so a subclass of SEPC in the list is not picked
                        // up here, unlike the `is` test used in TestZones.
                        if (module.GetType() == typeof(SEPC))
                        {
                            sepc = module as SEPC;
                            break;
                        }
                    }
                    if (sepc == null)
                    {
                        comment = "SEPC未配置;";
                        return false;
                    }
                    if (!sepc.IsConnected())
                    {
                        comment = "SEPC未连接;";
                        return false;
                    }
                    comment = "";
                    // Walks every channel index up to CHAN_ID.COUNT; the two cases below are
                    // excluded from the duty-cycle check.
                    for (int id = 0; id < (int)SEPC.CHAN_ID.COUNT; id++)
                    {
                        switch (id)
                        {
                            case (int)SEPC.CHAN_ID.OF1F1:
                            case (int)SEPC.CHAN_ID.DROP1F1:
                                continue;
                        }
                        var chan = sepc.GetChanData(id);
                        // Channels are grouped three per module by integer division, e.g. channel
                        // 4 maps to module 1 and channel 2 to module 0. Channels of modules that
                        // are not present are skipped.
                        if (sepc.IsExist((SEPC.MODULE_ID)(id / 3)) && chan.DutyAct > maxDC)
                        {
                            // The loop stops at the first offending channel, so the message names
                            // only one channel.
                            comment += string.Format("{0}占空比超过{1};", (SEPC.CHAN_ID)id, maxDC);
                            return false;
                        }
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                }
                return false;
            }
            /// <summary>
            /// Two-phase check. It fails at the first queried zone whose peak is outside [minValue,
            /// maxValue], or when the largest sampled spread exceeds maxOffset. comment accumulates
            /// one line per queried zone plus the spread summary. If Modules is null, the loop
            /// throws and the catch returns false.
            /// </summary>
            bool TestZones(ref string comment, double minValue, double maxValue, double maxOffset)
            {
                try
                {
                    P60040 p60040 = null;
                    foreach (IModule module in Modules)
                    {
                        if (module is P60040)
                        {
                            p60040 = module as P60040;
                            break;
                        }
                    }
                    if (p60040 == null)
                    {
                        comment = "P60040未配置;";
                        return false;
                    }
                    if (!p60040.IsConnected())
                    {
                        comment = "P60040未连接;";
                        return false;
                    }
                    comment = "";
                    for (int i = 0; i < p60040.SysCfg.ThermList.Count; i++)
                    {
                        // Zones whose name merely contains the first label are all queried, while
                        // the second label must match exactly; ignored zones are never queried.
                        if (p60040.SysCfg.ThermList[i].name.Contains("富集级温度") && !p60040.SysCfg.ThermList[i].ignored)
                        {
                            // The zone id is sent in hexadecimal, e.g. id 10 becomes "A", with a
                            // 3000 ms wait for the reply.
                            string result = p60040.SendData(p60040.SysCfg.ComId + "..TCStatus Therm" + p60040.SysCfg.ThermList[i].id.ToString("X"), 3000);
                            if (string.IsNullOrEmpty(result))
                            {
                                continue;
                            }
                            string[] strValue = p60040.GetParam(result);
                            // Replies with fewer than 8 fields, or with no content at all, are
                            // skipped without failing the test. Field 6 is read as the zone's peak
                            // temperature.
                            if (strValue.Length < 8)
                            {
                                continue;
                            }
                            double value = AConvert.ToDouble(strValue[6]);
                            comment += p60040.SysCfg.ThermList[i].name + "最高温度为" + strValue[6] + "℃;";
                            if (value < minValue || value > maxValue)
                            {
                                return false;
                            }
                        }
                        else if (p60040.SysCfg.ThermList[i].name == "聚焦级温度" && !p60040.SysCfg.ThermList[i].ignored)
                        {
                            string result = p60040.SendData(p60040.SysCfg.ComId + "..TCStatus Therm" + p60040.SysCfg.ThermList[i].id.ToString("X"), 3000);
                            if (string.IsNullOrEmpty(result))
                            {
                                continue;
                            }
                            string[] strValue = p60040.GetParam(result);
                            if (strValue.Length < 8)
                            {
                                continue;
                            }
                            double value = AConvert.ToDouble(strValue[6]);
                            comment += "聚焦级最高温度为" + strValue[6] + "℃;";
                            if (value < minValue || value > maxValue)
                            {
                                return false;
                            }
                        }
                    }
                    int wrIndex = 0;
                    string errTherm = "";
                    double maxOff = 0;
                    // Both arrays start from the same current reading for every zone, including
                    // ignored ones, so every spread starts at zero.
                    double[] maxValues = new double[p60040.SysCfg.ThermList.Count];
                    double[] minValues = new double[p60040.SysCfg.ThermList.Count];
                    for (int i = 0; i < maxValues.Length; i++)
                    {
                        maxValues[i] = p60040.GetTherm(p60040.SysCfg.ThermList[i].name).actual;

                    }
                    for (int i = 0; i < minValues.Length; i++)
                    {
                        minValues[i] = p60040.GetTherm(p60040.SysCfg.ThermList[i].name).actual;
                    }
                    // 100 rounds with a 1 s sleep each give roughly 100 s of sampling, during
                    // which this call blocks its thread.
                    for (int n = 0; n < 100; n++)
                    {
                        Thread.Sleep(1000);
                        for (int i = 0; i < p60040.SysCfg.ThermList.Count; i++)
                        {
                            if (p60040.SysCfg.ThermList[i].ignored == true)
                            {
                                continue;
                            }
                            var data = p60040.GetTherm(p60040.SysCfg.ThermList[i].name).actual;
                            if (data > maxValues[i])
                            {
                                maxValues[i] = data;
                            }
                            if (data < minValues[i])
                            {
                                minValues[i] = data;
                            }
                            // Spread is the running max minus the running min, e.g. readings
                            // 180.0, 180.4 and 179.9 give 0.5. Only a strictly larger spread
                            // replaces the recorded worst zone, so on a tie the first zone wins.
                            double off = maxValues[i] - minValues[i];
                            if (off > maxOff)
                            {
                                maxOff = off;
                                wrIndex = i;
                                errTherm = p60040.SysCfg.ThermList[i].name;
                            }
                        }
                    }
                    // If no zone ever shows a spread above zero, the message reports index 0 with
                    // an empty name.
                    comment += string.Format("温区编号为{0}的{1}变化最大，变化值为{2:0.000}", wrIndex, errTherm, maxOff);
                    if (maxOff > maxOffset)
                    {
                        return false;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                }
                return false;
            }
        }
    }
}
