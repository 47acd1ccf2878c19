/*
 * Checks memory headroom by running `free -m` through bash and reading the Mem row into megabyte
 * values. The ratio of available to total memory drives both overloads. GetMemInfo(out) maps the
 * ratio into four bands, each with its own localized message, and sets the flag false only below
 * 3%. It also sets false when the ratio falls outside [0, 1) or an exception is caught. The
 * parameterless overload returns true only below 3%.
 */
using System;
using PelteTor.Common;
using System.Diagnostics;

namespace PelteTor.Modules
{
    public class CM4DeviceMem
    {
        PelteTorLocalizer Localizer;
        public CM4DeviceMem(PelteTorLocalizer loc)
        {
            Localizer = loc;
        }

        public class Mem
        {
            public double total { get; set; }
            public double used { get; set; }
            public double free { get; set; }
            public double shared { get; set; }
            public double buffcache { get; set; }
            public double available { get; set; }
        }


        /// <summary>
        /// Same bash wrapper as the disk check: quotes are escaped, stdout and stderr are returned
        /// together, and a blank command or any exception yields "".
        /// </summary>
        private string GetResult(string command)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(command))
                    return "";

                Process p = new Process();
                p.StartInfo.FileName = "/bin/bash";    // 命令
                command = command.Replace("\"", "\\\"");
                string str = " -c \"" + command + "\"";
                System.Console.WriteLine(str);
                p.StartInfo.Arguments = str;       //参数
                p.StartInfo.UseShellExecute = false;    // 不使用操作系统外壳程序启动线程(一定为FALSE,详细的请看MSDN)
                p.StartInfo.RedirectStandardOutput = true;      // 重定向标准输出
                p.StartInfo.RedirectStandardError = true;   // 重定向标准错误输出
                p.Start();    //启动程序
                string result = "";
                result += p.StandardOutput.ReadToEnd();//从输出流取得命令执行结果
                result += p.StandardError.ReadToEnd();//从错误流中读取错误信息
                p.Close();  //关闭进程
                p.Dispose();    //释放资源
                System.Console.WriteLine(result);
                return result;
            }
            catch (Exception e)
            {
                PelteTor.Logger.Log.Error(e);
            }

            return "";
        }

        private Mem GetMem()
        {
            Mem mem = new Mem();
            string command = "free -m";
            string str = GetResult(command);
            string[] mtf = str.Split(new string[] { "\n" }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string s in mtf)
            {
                // The Chinese label covers a free binary whose output is localized; without it,
                // that output would match no row.
                if (s.Trim().StartsWith("Mem:") || s.Trim().StartsWith("内存"))
                {
                    // Columns after the label are total, used, free, shared, buff/cache and
                    // available, in MB, at positions 1 to 6.
                    string[] temp = s.Split(new string[] { " " }, System.StringSplitOptions.RemoveEmptyEntries);
                    mem.total = System.Convert.ToDouble(temp[1]);
                    mem.used = System.Convert.ToDouble(temp[2]);
                    mem.free = System.Convert.ToDouble(temp[3]);
                    mem.shared = System.Convert.ToDouble(temp[4]);
                    mem.buffcache = System.Convert.ToDouble(temp[5]);
                    mem.available = System.Convert.ToDouble(temp[6]);
                    break;
                }
            }
            return mem;
        }

        /// <summary>
        /// 获取内存状态
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        public string GetMemInfo(out bool result)
        {
            result = true;
            string strInfo = string.Empty;
            try
            {
                Mem mem = GetMem();
                // For example, total 3792 and available 3100 give about 0.8175, shown as "81.75
                // %", which lands in the 0.7–1.0 band. If no row matched, both values are 0, and
                // 0/0 gives NaN.
                double availmem = mem.available / mem.total;
                strInfo = string.Format(Localizer["总内存大小:{0}M,剩余可用内存:{1}M({2})."], mem.total, mem.available, availmem.ToString("P"));
                if (availmem >= 0 && availmem < 0.03)
                {
                    result = false;
                    return strInfo + Localizer["系统内存资源不足."];
                }

                // Between 3% and 20% the message warns of tight memory, but the flag stays true.
                if (availmem >= 0.03 && availmem < 0.2)
                {
                    return strInfo + Localizer["系统内存资源紧缺."];
                }

                if (availmem >= 0.2 && availmem < 0.7)
                {
                    return strInfo + Localizer["系统内存资源基本能满足应用需求,暂时不影响系统性能."];
                }

                if (availmem >= 0.7 && availmem < 1.0)
                {
                    return strInfo + Localizer["系统内存资源非常充足，不影响系统性能."];
                }
                // This is reached when the ratio fits no band: NaN from an unparsed row, 1.0 or
                // above, or below 0.
                result = false;
                return strInfo + Localizer["检测异常"];
            }
            catch (Exception e)
            {
                PelteTor.Logger.Log.Error(e);
            }
            result = false;
            return strInfo + Localizer["检测异常"];
        }

        /// <summary>
        /// 获取内存状态，是否存在风险（根据内存余量进行判断）
        /// </summary>
        /// <returns></returns>
        public bool GetMemInfo()
        {
            try
            {
                Mem mem = GetMem();
                double availmem = mem.available / mem.total;
                if (availmem >= 0 && availmem < 0.03)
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
