// Stand-in for the instrument's web API under http://127.0.0.1:<port>/api/: keeps the
// instrument's data (SetData stores, GetData/GetDatas return, GetDatas/true only what changed since
// the last GetDatas), its run state (Start runs TIMES runs of RunSeconds each, NowTime counting
// while running; StopCurrentMtd ends the current run, Stop and ToIdleState return to IDLE; Start
// while running is refused), its user settings, the commands it was sent, its method items, alarm
// configs, active alarms, serial number and version.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using PelteTor.DataDef;

namespace DeviceSim
{
    public class WebApiSim
    {
        private HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();
        private DateTime _runStart;
        private int _times;
        private HashSet<string> _changed = new HashSet<string>();

        public int Port;
        public double RunSeconds = 60;
        public SysCtrlStatus Status = new SysCtrlStatus() { RunState = RUNState.IDLE };
        public SysCtrlStatus Status2 = new SysCtrlStatus() { RunState = RUNState.IDLE };
        public SysCtrlUsrCfg UsrCfg = new SysCtrlUsrCfg();
        public List<SysCtrlCmd> Cmds = new List<SysCtrlCmd>();
        public Dictionary<string, DataStruct> Datas = new Dictionary<string, DataStruct>();
        public List<MtdItem> MtdItems = new List<MtdItem>() { new MtdItem(), new MtdItem() };
        public List<ErrorCfg> ErrorCfgs = new List<ErrorCfg>();
        public List<ErrorStatus> Errors = new List<ErrorStatus>();
        public string SN = "GC000001";
        public VersionInfo Version = new VersionInfo()
        {
            Name = "UniLite",
            MainVersion = "5.2",
            Date = "20231209",
            Dependencies = { new VerDependency() { Name = "DorbeNo", MinVersion = "2.3.20171101" } },
        };

        public string Root
        {
            get { return "http://127.0.0.1:" + Port + "/api/"; }
        }

        /// <summary>Port 0 takes a free one.</summary>
        public WebApiSim(int port)
        {
            if (port == 0)
            {
                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                port = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
            }
            Port = port;
            foreach (var name in new[] { "FrontInletPres", "BackInletPres" })
                Datas[name] = new DataStruct() { Name = name, Unit = "psi", Value = 10, Set = 10, Max = 100 };
            Datas["OvenTemp"] = new DataStruct() { Name = "OvenTemp", Unit = "℃", Value = 35, Set = 35, Max = 400 };
            ErrorCfgs.Add(new ErrorCfg() { ModuleId = 200, ErrorId = 5, Desc = "柱温箱温度超限 {0}", Type = ErrorType.Error });
        }

        public void Start()
        {
            _listener.Prefixes.Add(Root);
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var ctx = _listener.GetContext();
                        try
                        {
                            Serve(ctx);
                        }
                        catch (Exception) { }   // the client went away
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve(HttpListenerContext ctx)
        {
            string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            string[] path = ctx.Request.Url.AbsolutePath.Substring("/api/".Length).Split('/');
            string reply = "";
            try
            {
                lock (_lock)
                {
                    reply = JsonConvert.SerializeObject(Answer(path, body));
                }
            }
            catch (KeyNotFoundException)
            {
                ctx.Response.StatusCode = 404;
            }
            catch (Exception)
            {
                ctx.Response.StatusCode = 500;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        /// <summary>The reply of a route; an unknown one throws KeyNotFoundException.</summary>
        private object Answer(string[] path, string body)
        {
            Advance();
            string arg = path.Length > 2 ? path[2] : "";
            switch (path[0] + "/" + (path.Length > 1 ? path[1] : ""))
            {
                case "SysCtrl/RunStatus": return Status;
                case "SysCtrl/RunStatus2": return Status2;
                case "SysCtrl/GetUsrCfg": return UsrCfg;
                case "SysCtrl/SetUsrCfg":
                    UsrCfg = JsonConvert.DeserializeObject<SysCtrlUsrCfg>(body);
                    return "OK";
                case "SysCtrl/GetData":
                    return Datas.GetValueOrDefault(arg);
                case "SysCtrl/GetDatas":
                    var datas = Datas.Values.Where(a => arg != "true" || _changed.Contains(a.Name)).ToList();
                    _changed.Clear();
                    return datas;
                case "SysCtrl/SetData": return SetData(JsonConvert.DeserializeObject<MtdValue>(body));
                case "SysCtrl/GetDeviceSN": return SN;
                case "SysCtrl/RunCmd":
                    Cmds.Add(JsonConvert.DeserializeObject<SysCtrlCmd>(body));
                    return true;
                case "SysCtrl/Start":
                    if (Status.RunState == RUNState.RUNNING)
                        return new RunRespMsg() { Result = false, Info = "running" };
                    _times = int.Parse(arg);
                    Status.RunState = RUNState.RUNNING;
                    Status.NowTime = 0;
                    _runStart = DateTime.Now;
                    return new RunRespMsg() { Result = true, Info = "started " + _times };
                case "SysCtrl/StopCurrentMtd":
                    if (Status.RunState == RUNState.RUNNING)
                        EndRun();
                    return new RunRespMsg() { Result = true };
                case "SysCtrl/Stop":
                case "SysCtrl/ToIdleState":
                    Status.RunState = RUNState.IDLE;
                    Status.NowTime = 0;
                    return path[1] == "Stop" ? new RunRespMsg() { Result = true } : true;
                case "Method/GetMtdItems": return MtdItems;
                case "DeviceInfo/GetErrorConfigs": return ErrorCfgs;
                case "DeviceInfo/GetErrorStatus": return Errors;
                case "DeviceInfo/Version": return Version;
            }
            throw new KeyNotFoundException();
        }

        /// <summary>Each parameter sets the data of its name; the instrument reaches it at once.</summary>
        private RespMsg SetData(MtdValue mtd)
        {
            foreach (var p in mtd.Params)
            {
                double v;
                try
                {
                    v = Convert.ToDouble(p.Value, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    return new RespMsg() { Result = false, Info = p.Name + ": not a number" };
                }
                if (!Datas.TryGetValue(p.Name, out var data))
                    Datas[p.Name] = data = new DataStruct() { Name = p.Name, Max = double.MaxValue };
                data.Set = data.Value = v;
                _changed.Add(p.Name);
            }
            return new RespMsg() { Result = true };
        }

        private void Advance()
        {
            if (Status.RunState != RUNState.RUNNING)
                return;
            Status.NowTime = (DateTime.Now - _runStart).TotalSeconds;
            if (Status.NowTime >= RunSeconds)
                EndRun();
        }

        /// <summary>Ends the current run; the next starts, or the last gives FINISH.</summary>
        private void EndRun()
        {
            _runStart = DateTime.Now;
            Status.NowTime = 0;
            if (--_times <= 0)
                Status.RunState = RUNState.FINISH;
        }
    }
}
