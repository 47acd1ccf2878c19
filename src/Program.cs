/*
 * Starts a console host for the modules and drives them from standard input until it stops. Start
 * sets the config root and initializes the shared error handler, user interface and web system
 * control. It then reads the module list and creates each listed class from PelteTor.Modules by
 * reflection, skipping unknown classes and modules whose Init fails. Every kept module gets the
 * same system control and the full module list, and only then is each one run. Main passes each
 * input line to Command until Command returns false, then ends the process.
 */
using System.Globalization;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;

namespace PelteTor
{
    /// <summary>
    /// 模块列表项 (SysCfg/ModuleList.xml): 类名 (PelteTor.Modules 中), 配置文件 (相对根目录)
    /// </summary>
    public class ModuleEntry
    {
        public string Class;
        public string SysCfg;
        public string UsrCfg;
    }

    /// <summary>
    /// 启动程序: 加载模块并运行, 从标准输入读取命令
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // With no argument the root is the relative folder "config/", so it depends on the
            // working directory.
            List<IModule> modules = Start(args.Length > 0 ? args[0] : "config/", Console.Out);
            while (Command(modules, Console.ReadLine(), Console.Out))
            {
            }
            // Environment.Exit ends the process even while other foreground threads are still
            // running; a plain return from Main would wait for them.
            Environment.Exit(0);
        }

        /// <summary>
        /// 设置根目录, 启动错误处理中心, 创建并初始化模块列表中的模块, 然后运行
        /// </summary>
        public static List<IModule> Start(string root, TextWriter output)
        {
            // The root must be set first, because the module list path and every config path below
            // are built from GetRootPath.
            mConfig.SetRootPath(root);
            ErrorHandler errors = ErrorHandler.GetInstance();
            errors.Init();
            errors.TypeChanged += type => { output.WriteLine($"alarm level: {type}"); return true; };
            errors.Subscribe(status => { output.WriteLine($"alarm: {status.Type} {status.Desc}"); return true; });
            UserInterface.GetInstance().Init();
            ISysCtrl sysCtrl = SysCtrlWeb.GetInstance();
            sysCtrl.Init();

            // The trailing slash lets each relative path from the list be appended directly, e.g.
            // "config/" + "/" + "SysCfg/ModuleList.xml".
            string rootPath = mConfig.GetRootPath() + "/";
            var entries = mConfig.XmlRead<List<ModuleEntry>>(rootPath + "SysCfg/ModuleList.xml", true);
            var modules = new List<IModule>();
            foreach (ModuleEntry entry in entries)
            {
                // A namespace-qualified name without an assembly is only found in the calling
                // assembly or the core library; e.g. Class "SEPC" looks up PelteTor.Modules.SEPC.
                Type type = Type.GetType("PelteTor.Modules." + entry.Class);
                // A missing class or one that does not implement IModule is reported and skipped,
                // and the remaining entries still load.
                if (type == null || !typeof(IModule).IsAssignableFrom(type))
                {
                    output.WriteLine($"unknown module class {entry.Class}");
                    continue;
                }
                // Activator.CreateInstance needs a public parameterless constructor and throws
                // otherwise, which stops the whole start.
                IModule module = (IModule)Activator.CreateInstance(type);
                // Handlers are attached before Init, so anything raised during Init is printed
                // too; a null data list prints nothing.
                module.DataChanged += datas => datas?.ForEach(d => output.WriteLine($"{d.Name} = {d.Value}"));
                module.StateChanged += m => output.WriteLine($"{m.GetName()}: {m.GetState()}");
                // A module whose Init fails is dropped before its error configs are registered, so
                // it never reaches the list.
                if (!module.Init(rootPath + entry.SysCfg, rootPath + entry.UsrCfg))
                {
                    output.WriteLine($"init failed: {entry.Class} ({entry.SysCfg})");
                    continue;
                }
                errors.AddErrorCfgList(module.GetErrorCfgs());
                modules.Add(module);
            }
            // This runs as a second pass, so each module receives the complete list, including
            // modules created after it.
            foreach (IModule module in modules)
            {
                module.SysCtrl = sysCtrl;
                module.SetModules(modules);
            }
            // Run is called only after every module is linked, so no module runs while its peers
            // are still unset.
            foreach (IModule module in modules)
            {
                module.Run();
            }
            return modules;
        }

        /// <summary>
        /// 执行一行命令, 结果写到 output; quit 或输入结束时返回 false
        /// </summary>
        public static bool Command(List<IModule> modules, string line, TextWriter output)
        {
            // A null line means the end of input, which ends the loop in Main.
            if (line == null)
            {
                return false;
            }
            // Only spaces separate words, and runs of spaces collapse; tabs stay inside a word.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return true;
            }
            switch (words[0])
            {
                case "quit":
                    return false;
                case "modules":
                    modules.ForEach(m => output.WriteLine($"{m.GetName()} {m.GetState()} {m.GetVersion()}"));
                    return true;
                // The when guards make a wrong word count fall through to "unknown command"; e.g.
                // "get" alone prints "unknown command: get".
                case "get" when words.Length == 2:
                    // The first module that returns data wins, in module list order.
                    DataStruct data = modules.Select(m => m.GetData(words[1])).FirstOrDefault(d => d != null);
                    output.WriteLine(data == null ? $"unknown name {words[1]}"
                        : $"{data.Name} = {data.Value} (set {data.Set}) {data.State}");
                    return true;
                case "set" when words.Length > 2:
                    // Each word after the name becomes one parameter. For "set Temp 12.5 true on",
                    // the parameters are 12.5 (double), true (bool) and "on" (string).
                    var value = new MtdValue { Name = words[1] };
                    foreach (string word in words.Skip(2))
                    {
                        object param = word;
                        if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                            param = d;
                        else if (bool.TryParse(word, out bool b))
                            param = b;
                        value.Params.Add(new MtdValue.ParamValue { Value = param });
                    }
                    // Any stops at the first module that accepts the value, so later modules never
                    // see it.
                    bool accepted = modules.Any(m => m.SetMtdValue(value));
                    output.WriteLine($"set {words[1]}: " + (accepted ? "accepted" : "not accepted"));
                    return true;
                // "start" needs exactly one argument, while "stop" matches with any number of
                // words.
                case "start" when words.Length == 2:
                case "stop":
                    try
                    {
                        // A non-numeric start argument makes int.Parse throw; the catch then
                        // prints e.g. "start failed: …".
                        RunRespMsg resp = words[0] == "stop" ? SysCtrlWeb.GetInstance().Stop() : SysCtrlWeb.GetInstance().Start(int.Parse(words[1]));
                        output.WriteLine($"{words[0]}: {resp.Result} {resp.Info}");
                    }
                    catch (Exception e)
                    {
                        output.WriteLine($"{words[0]} failed: {e.Message}");
                    }
                    return true;
                case "status":
                    ISysCtrl sysCtrl = SysCtrlWeb.GetInstance();
                    output.WriteLine($"{sysCtrl.GetState()} idle={sysCtrl.IsIdle()} running={sysCtrl.IsRunning()}");
                    return true;
                case "runstate" when words.Length == 2:
                    // Enum.TryParse is case-sensitive and also accepts any numeric string, even
                    // one that names no member.
                    if (!Enum.TryParse(words[1], out RUNState state))
                    {
                        output.WriteLine($"unknown state {words[1]}");
                        return true;
                    }
                    modules.ForEach(m => m.SetRunState(state));
                    return true;
            }
            // Reached for unknown words and for known commands whose word count fails the guard.
            output.WriteLine($"unknown command: {line}");
            return true;
        }
    }
}
