/*
 * Reports CPU load and temperature on a Linux host by reading /proc/stat and the first thermal
 * zone file. GetCPUInfo(out) reads the aggregate cpu counters twice, one second apart, turns the
 * idle share of that interval into a usage percentage, and builds a localized message with the
 * temperature. Its result flag is false above 75 °C or when an exception is caught. The
 * parameterless overload looks only at temperature and reports risk above 60 °C.
 */
using System;
using PelteTor.Common;
using System.IO;
namespace PelteTor.Modules
{
    public class CM4DeviceCPU
    {
        PelteTorLocalizer Localizer;
        public CM4DeviceCPU(PelteTorLocalizer loc)
        {
            Localizer = loc;
        }

        public class CPU
        {
            public string name { get; set; }
            public double user { get; set; }
            public double nice { get; set; }
            public double system { get; set; }
            public double idle { get; set; }
        }

        /// <summary>
        /// The thermal file holds millidegrees, so "48312" becomes 48.312. Any read or parse
        /// failure is logged and 0 is returned, so callers see 0 °C rather than an exception.
        /// </summary>
        private double GetCPUTemp()
        {
            try
            {
                return System.Convert.ToDouble(File.ReadAllText("/sys/class/thermal/thermal_zone0/temp")) / 1000.0;
            }
            catch (Exception e)
            {
                PelteTor.Logger.Log.Error(e);
            }

            return 0;
        }

        private CPU GetCPU()
        {
            CPU cpu = new CPU();
            string[] cpuinfo = File.ReadAllText("/proc/stat").Split(new string[] { "\n" }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string str in cpuinfo)
            {
                // The trailing space matches only the aggregate "cpu" line, not the per-core cpu0,
                // cpu1 lines. If no line matches, every counter stays 0.
                if (str.Trim().StartsWith("cpu "))
                {
                    // Fields after the name are cumulative ticks in the order user, nice, system,
                    // idle; any later columns are ignored.
                    string[] temp = str.Split(new string[] { " " }, System.StringSplitOptions.RemoveEmptyEntries);
                    cpu.name = temp[0];
                    cpu.user = System.Convert.ToDouble(temp[1]);
                    cpu.nice = System.Convert.ToDouble(temp[2]);
                    cpu.system = System.Convert.ToDouble(temp[3]);
                    cpu.idle = System.Convert.ToDouble(temp[4]);
                    break;
                }
            }
            return cpu;
        }

        /// <summary>
        /// 获取CPU信息
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        public string GetCPUInfo(out bool result)
        {
            result = true;
            string strInfo = string.Empty;
            try
            {
                CPU cpu = GetCPU();
                // Both samples are cumulative totals since boot, so the pause lets the counters
                // advance and the difference covers a one-second window.
                System.Threading.Thread.Sleep(1000);
                CPU tempcpu = GetCPU();
                // For example, if the first sum is 1000 and the second is 1400, total is 400; if
                // idle rose by 300, use = 1 - 300/400 = 0.25, shown as "25.00 %".
                double total = (tempcpu.user + tempcpu.nice + tempcpu.system + tempcpu.idle) - (cpu.user + cpu.nice + cpu.system + cpu.idle);
                double curidle = tempcpu.idle - cpu.idle;
                double use = 1 - (curidle / total);
                double temp = GetCPUTemp();
                strInfo = string.Format(Localizer["当前CPU温度:{0}°C,当前使用率:{1}."], temp, use.ToString("P"));
                if (temp > 75)
                {
                    result = false;
                    strInfo += Localizer["CPU温度过高!"];
                }
                return strInfo;
            }
            catch (Exception e)
            {
                PelteTor.Logger.Log.Error(e);
            }
            result = false;
            return strInfo + Localizer["检测异常"];
        }

        /// <summary>
        /// 获取CPU状态，是否存在风险（根据温度进行判断）
        /// </summary>
        /// <returns></returns>
        public bool GetCPUInfo()
        {
            try
            {
                double t = GetCPUTemp();
                // A temperature read failure yields 0 inside GetCPUTemp, so it ends up here as
                // false rather than in the catch.
                if (t > 60)
                    return true;
            }
            catch (Exception e)
            {
                PelteTor.Logger.Log.Error(e);
            }

            return false;
        }

    }
}
