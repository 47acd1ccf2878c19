/*
 * Reads root filesystem usage by running `df -h` through bash and picking the row for the root
 * device. That device is /dev/mmcblk0p2 when /etc/os-release mentions bookworm, and /dev/root
 * otherwise. Size fields are kept as df's human-readable strings. GetDiskInfo(out) formats them
 * into a localized message and sets its flag false when the used percentage exceeds 85, no row is
 * found, or parsing throws. The parameterless overload returns true for the same over-85 case.
 */
using System;
using PelteTor.Common;
using System.Diagnostics;
using System.IO;

namespace PelteTor.Modules
{
    public class CM4DeviceDisk
    {
        PelteTorLocalizer Localizer;
        private string os_release = "/etc/os-release";
        public CM4DeviceDisk(PelteTorLocalizer loc)
        {
            Localizer = loc;
        }

        public class Disk
        {
            public string FileSystem { get; set; }
            public string DiskSize { get; set; }
            public string Used { get; set; }
            public string Avail { get; set; }
            public string Ratio { get; set; }
        }

        /// <summary>
        /// This is a plain substring test on the whole os-release text; if the file is missing, it
        /// returns false.
        /// </summary>
        public virtual bool IsBookworm()
        {
            if (File.Exists(os_release) && File.ReadAllText(os_release).Contains("bookworm"))
                return true;
            return false;
        }

        /// <summary>
        /// Runs the command as `bash -c "&lt;command&gt;"` and returns stdout followed by stderr in
        /// one string. A blank command returns "" without starting a process. Any exception is
        /// logged and also gives "".
        /// </summary>
        private string GetResult(string command)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(command))
                    return "";

                Process p = new Process();
                p.StartInfo.FileName = "/bin/bash";    // 命令
                // Embedded double quotes are backslash-escaped so they survive inside the quoted
                // -c argument instead of ending it early.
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

        private Disk GetDisk()
        {
            Disk dsk = new Disk();
            string command = "df -h";
            string str = GetResult(command);
            string[] dt = str.Split(new string[] { "\n" }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string s in dt)
            {
                string prefix = "/dev/root";
                if (IsBookworm())
                    prefix = "/dev/mmcblk0p2";
                if (s.Trim().StartsWith(prefix))
                {
                    // A df row splits into Filesystem, Size, Used, Avail and Use%. For example,
                    // "/dev/root 29G 5.1G 23G 19% /" gives DiskSize "29G" and Ratio "19%"; the
                    // mount point is ignored.
                    string[] temp = s.Split(new string[] { " " }, System.StringSplitOptions.RemoveEmptyEntries);
                    dsk.FileSystem = temp[0];
                    dsk.DiskSize = temp[1];
                    dsk.Used = temp[2];
                    dsk.Avail = temp[3];
                    dsk.Ratio = temp[4];
                    break;
                }
            }
            return dsk;
        }

        /// <summary>
        /// 获取存储状态
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        public string GetDiskInfo(out bool result)
        {
            result = true;
            string strInfo = string.Empty;
            try
            {
                Disk disk = GetDisk();
                // An empty DiskSize means no matching row was found, or df produced nothing. That
                // case skips to the "检测异常" result with the flag false.
                if (disk != null && !string.IsNullOrWhiteSpace(disk.DiskSize))
                {
                    strInfo = string.Format(Localizer["存储容量:{0},已用:{1},可用:{2},已用(%):{3}."], disk.DiskSize, disk.Used, disk.Avail, disk.Ratio);
                    // The trailing '%' is removed before parsing, so "19%" becomes 19 and is
                    // compared against 85.
                    if (System.Convert.ToDouble(disk.Ratio.Trim().Remove(disk.Ratio.Trim().Length - 1, 1)) > 85)
                    {
                        result = false;
                        strInfo += Localizer["可用存储容量不足,请及时清理!"];
                    }
                    return strInfo;
                }
            }
            catch (Exception e)
            {
                PelteTor.Logger.Log.Error(e);
            }
            result = false;
            return strInfo + Localizer["检测异常"];
        }

        /// <summary>
        /// 获取存储状态，是否存在风险（根据已用比例进行判断）
        /// </summary>
        /// <returns></returns>
        public bool GetDiskInfo()
        {
            try
            {
                Disk disk = GetDisk();
                // The null and empty checks run first, so the percentage is parsed only when a row
                // was found.
                if (disk != null && !string.IsNullOrWhiteSpace(disk.DiskSize) && System.Convert.ToDouble(disk.Ratio.Trim().Remove(disk.Ratio.Trim().Length - 1, 1)) > 85)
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
