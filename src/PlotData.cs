/*
 * Holds the state of a real-time chart that is driven by a text command protocol. A singleton
 * binds a ServerInterface base to a local endpoint and registers one handler per command key. Most
 * handlers parse their parameter string, change the shared lists, redraw and reply with an ACK.
 * PlotLines and PCfgs are index-aligned per channel. When unmerged, PlotModels[i] holds line i;
 * when merged, PlotModels[0] holds every line. The UI reads through GetModel, GetCfg and
 * GetDateValues, and RefreshPeakView draws calibration peak windows over the lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Series;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Modules
{
    /// <summary>
    /// Implements IRTPlotService by forwarding parse registration and both events to the
    /// ServerInterface base.
    /// </summary>
    public class PlotData : ServerInterface,IRTPlotService
    {
        private static PlotData _mself;
        /// <summary>
        /// Every plot index shares this one controller, so bindings added later by
        /// SetCtrlKeyTracker apply to all views.
        /// </summary>
        public PlotController Controller;

        private PlotRealTimeUsrCfg _usrCfg;

        /// <summary>
        /// Creates the instance on first call. The constructor binds the endpoint and loads the
        /// user config, so that work happens here the first time.
        /// </summary>
        public static PlotData GetInstance()
        {
            if (_mself == null)
            {
                _mself = new PlotData();
            }
            return _mself;
        }

        public PlotModel MergeModel { get; set; }
        /// <summary>
        /// Set to true by doRSFS; this class never sets it back to false.
        /// </summary>
        public bool DataRefresh { get; set; }
        /// <summary>
        /// Replaced by doRSBG at the same moment PlotResult is cleared.
        /// </summary>
        public string ResultDate { get; set; }
        /// <summary>
        /// When true, all lines share PlotModels[0]; SetMerge rebuilds the models whenever this
        /// flag changes.
        /// </summary>
        public bool IsMerge { get; set; }

        public bool IsOnline => HasClient();

        /// <summary>
        /// Unmerged, this holds one model per channel at the same index as PlotLines and PCfgs;
        /// merged, it holds a single model carrying every line.
        /// </summary>
        public List<PlotModel> PlotModels { get; set; } = new List<PlotModel>();

        /// <summary>
        /// Starts with the first channel selected; this class does not change it.
        /// </summary>
        public List<int> SelectedIndexes { get; set; } = new List<int>(){0};

        public List<PlotModel> MultiModels { get; set; } = new List<PlotModel>();

        /// <summary>
        /// Entries are the same objects as in _usrCfg.PlotCfg, so edits such as YUnit end up in the
        /// file written by SaveUsrCfg.
        /// </summary>
        public List<PlotCfg> PCfgs { get; set; } = new List<PlotCfg>();

        /// <summary>
        /// One series per channel. Each series' Points list is the lock object used by every reader
        /// and writer here.
        /// </summary>
        public List<DataPointSeries> PlotLines { get; set; } = new List<DataPointSeries>();

        /// <summary>
        /// The list itself is the lock shared by doRSBG and doRSAD.
        /// </summary>
        public List<PlotResult> PlotResult { get; set; } = new List<PlotResult>();

        private LineSeries[] mChannels = new LineSeries[4];

        public PlotData()
        {
            PlotModels.Clear();
            Controller = ControllerCreate();

            // If the XML read gives no PlotRealTimeUsrCfg, a default is created, so _usrCfg is
            // never null after construction.
            _usrCfg =
                mConfig.XmlRead(mConfig.GetRootPath() + "/UsrCfg/PlotRealTimeUsrCfg.xml",
                    typeof(PlotRealTimeUsrCfg), false) as PlotRealTimeUsrCfg;
            if (_usrCfg == null)
            {
                _usrCfg = new PlotRealTimeUsrCfg();
            }

            // Binds the base to the loopback address and maps each command key to a handler that
            // receives the command text and its parameter string.
            Init(9505, "127.0.0.1");
            AddParseFunc("CMssVR", doCMVR);
            AddParseFunc("CMssZE", doCMZE);
            AddParseFunc("CXssZS", doCXZS);
            AddParseFunc("CXssXU", doCXXU);
            AddParseFunc("CXssYU", doCXYU);
            AddParseFunc("CXssSY", doCXSY);
            AddParseFunc("CXssSD", doCXSD);
            AddParseFunc("RSssBG", doRSBG);
            AddParseFunc("RSssAD", doRSAD);
            AddParseFunc("RSssFS", doRSFS);            
        }

        /// <summary>
        /// Returns null past the end; for example, index 2 with two models gives null. In merge
        /// mode only index 0 exists.
        /// </summary>
        public PlotModel GetModel(int index)
        {
            if (PlotModels.Count <= index)
            {
                return null;
            }
            return PlotModels[index];
        }

        /// <summary>
        /// The index is not consulted; every caller gets the same controller.
        /// </summary>
        public PlotController GetController(int index)
        {
            return Controller;
        }

        /// <summary>
        /// Same bounds rule as GetModel; PCfgs grows one entry per channel in doCXSY.
        /// </summary>
        public PlotCfg GetCfg(int index)
        {
            if (PCfgs.Count <= index)
            {
                return null;
            }
            return PCfgs[index];
        }

        public bool GetMerge()
        {
            return IsMerge;
        }

        public PlotRealTimeUsrCfg GetUsrCfg()
        {
            return _usrCfg;
        }

        public void SaveUsrCfg()
        {
            // Writes to the same path the constructor reads, so the next start sees these
            // settings.
            mConfig.XmlWrite(mConfig.GetRootPath() + "/UsrCfg/PlotRealTimeUsrCfg.xml", _usrCfg);
        }

        public PlotDisplayMode GetDisplayMode()
        {
            return _usrCfg.DisplyMode;
        }

        public void SetDisplayMode(PlotDisplayMode mode, List<int> indexes)
        {
            // The mode is written to disk immediately rather than waiting for a later save.
            _usrCfg.DisplyMode = mode;
            SaveUsrCfg();
        }

        /// <summary>
        /// Rebuilds PlotModels to match the flag. Merging moves the first series of every model
        /// after model 0 into model 0 and drops those models. Unmerging moves series 1 and onward
        /// of model 0 into new models.
        /// </summary>
        public void SetMerge(bool merge)
        {
            this.IsMerge = merge;
            if (PlotModels.Count == 0)
            {
                return;
            }
            if (IsMerge)
            {
                int count = 1;
                // Always takes model 1 so the list shrinks each pass. With models A, B and C, B's
                // series joins model 0 first and then C's, which keeps channel order in model 0.
                while (PlotModels.Count > 1)
                {
                    Series series = PlotModels[1].Series[0];
                    CallBack("Remove", series.Title);
                    // Detaches the series from model 1 before it joins model 0.
                    PlotModels[1].Series.Clear();
                    PlotModels[0].Series.Add(series);
                    PlotModels.RemoveAt(1);
                    count++;
                }
                CallBack("Change", 0);
            }
            else
            {
                int count = 1;
                // Always takes series 1 of model 0, so the k-th moved series lands in model k.
                // That matches the PlotLines and PCfgs order; three series give models 1 and 2
                // holding the second and third lines.
                while (PlotModels[0].Series.Count > 1)
                {
                    PlotModels.Add(PlotDef.ModelCreate(double.MinValue));
                    // Copies every annotation at negative X into the new model as an unlabeled
                    // line of the same color. After a zero shift, earlier markers sit at negative
                    // X.
                    for (int i = 0; i < PlotModels[0].Annotations.Count; i++)
                    {
                        var anno = PlotModels[0].Annotations[i] as LineAnnotation;
                        if (anno.X < 0)
                        {
                            LineAnnotation annoLine = new LineAnnotation() { Type = LineAnnotationType.Vertical, X = anno.X };
                            annoLine.Text = "";
                            annoLine.Color = anno.Color;
                            PlotModels[count].Annotations.Add(annoLine);
                        }
                    }

                    Series series = PlotModels[0].Series[1];
                    PlotModels[0].Series.RemoveAt(1);
                    PlotModels[count].Series.Add(series);
                    // Restores the Y title from the per-channel config, which doCXYU keeps in step
                    // with the axis.
                    PlotModels[count].Axes[1].Title = PCfgs[count].YUnit;
                    CallBack("Change", count);
                    count++;
                }
                CallBack("Change", 0);
            }

            // Redraws every model. RefreshPeakView then clears labeled markers and rectangles and,
            // only when unmerged, draws peak windows again.
            for (int i = 0; i < PlotModels.Count; i++)
            {
                UpdateView(PlotModels[i]);
            }

            RefreshPeakView();
        }

        public void SetCtrlKeyTracker(IViewCommand<OxyMouseDownEventArgs> tracker)
        {
            if (tracker != null && Controller != null)
            {
                // Ctrl+Left is a separate binding from the plain left-button bindings made in
                // ControllerCreate, so both stay active.
                Controller.BindMouseDown(OxyMouseButton.Left, OxyModifierKeys.Control, tracker);
            }
        }

        public PlotController ControllerCreate()
        {
            PlotController control = new PlotController();
            // Drops OxyPlot's default bindings. Afterwards a left double click resets the axes, a
            // left drag zooms to a rectangle, a right drag pans and the wheel zooms.
            control.InputCommandBindings.Clear();
            control.BindMouseDown(OxyMouseButton.Left, OxyModifierKeys.None, 2, PlotCommands.ResetAt);
            control.BindMouseDown(OxyMouseButton.Left, PlotCommands.ZoomRectangle);
            control.BindMouseDown(OxyMouseButton.Right, PlotCommands.PanAt);
            control.BindMouseWheel(PlotCommands.ZoomWheel);

            return control;
        }

        /// <summary>
        /// Returns up to count of the newest points of line index, oldest first. X is multiplied by
        /// 60*1000 and rounded, so X 1.5 becomes 90000. Walking backwards and inserting at 0 keeps
        /// ascending order. An unknown index or a count of 0 or less gives an empty list.
        /// </summary>
        public List<DateValue> GetDateValues(int index, int count)
        {
            List<DateValue> values = new List<DateValue>();

            if (PlotLines.Count <= index)
            {
                return values;
            }
            // Locks the Points list, as the writers do.
            lock (PlotLines[index].Points)
            {
                for (int i = PlotLines[index].Points.Count - 1; i >= 0 && i > PlotLines[index].Points.Count - 1 - count; i--)
                {
                    DataPoint point = PlotLines[index].Points[i];
                    values.Insert(0, new DateValue(Math.Round(point.X * 60 * 1000, 0), point.Y));
                }
            }
            return values;
        }

        private bool doCMVR(string strCmd, string strParam)
        {
            // Replies with the command followed by " V", the assembly version and a newline,
            // instead of an ACK.
            SendData(strCmd + " V" + mConfig.GetVersion(Assembly.GetExecutingAssembly()) + "\n");
            return true;
        }

        /// <summary>
        /// Acknowledges with OK. A failure while sending is logged and reported as false.
        /// </summary>
        private bool doCommon(string strCmd, string strParam)
        {
            try
            {
                return SendACK(strCmd, ACK_ID.OK);
            }
            catch (Exception e)
            {
                Log.Error(e.Message + e.InnerException + e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Shifts all lines so the mean of their last X values becomes 0, moves unlabeled vertical
        /// markers by the same amount and colors them green, then adds a black marker at 0 to each
        /// model and rescales its axes.
        /// </summary>
        private bool doCMZE(string strCmd, string strParam)
        {
            try
            {
                double endPoint = 0;
                int lines = 0;
                for (int i = 0; i < PlotLines.Count; i++)
                {
                    int count = PlotLines[i].Points.Count;
                    if (count != 0)
                    {
                        // Only lines with points count in the mean: ends 10 and 20 plus one empty
                        // line give 15. With no points at all the shift is 0.
                        endPoint += PlotLines[i].Points[count - 1].X;
                        lines++;
                    }
                }

                endPoint = endPoint / Math.Max(lines, 1);

                for (int i = 0; i < PlotLines.Count; i++)
                {
                    // Each line is rewritten under its own lock, so a concurrent reader sees
                    // either all old or all new X values for that line.
                    lock (PlotLines[i].Points)
                        for (int j = 0; j < PlotLines[i].Points.Count; j++)
                        {
                            PlotLines[i].Points[j] = new DataPoint(PlotLines[i].Points[j].X - endPoint, PlotLines[i].Points[j].Y);
                        }
                }
                for (int i = 0; i < PlotModels.Count; i++)
                {
                    for (int j = 0; j < PlotModels[i].Annotations.Count; j++)
                    {
                        if (PlotModels[i].Annotations[j] is LineAnnotation)
                        {
                            var anno = PlotModels[i].Annotations[j] as LineAnnotation;
                            // Only unlabeled lines move; labeled lines are RefreshPeakView's peak
                            // markers and stay at their calibration times.
                            if (string.IsNullOrEmpty(anno.Text))
                            {
                                anno.X = anno.X - endPoint;
                                anno.Color = OxyColors.Green;
                            }
                        }

                    }

                    LineAnnotation annoLine = new LineAnnotation() { Type = LineAnnotationType.Vertical, X = 0 };
                    annoLine.Text = "";
                    annoLine.Color = OxyColors.Black;
                    PlotModels[i].Annotations.Add(annoLine);

                    // PCfgs is indexed by model here; in merge mode that is only the first
                    // channel's config.
                    PlotDef.AutoAxis(PlotModels[i], PCfgs[i]);
                }
                return SendACK(strCmd, ACK_ID.OK);
            }
            catch (Exception e)
            {
                Log.Error(e.Message + e.InnerException + e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Per-channel zero shift by the amount given in the parameter. EX_OVERFLOW is returned
        /// only when the index is beyond both lists, so in merge mode index 2 with three lines
        /// shifts that line's points while model 2 does not exist. A non-numeric parameter throws,
        /// is logged, and returns false without an ACK.
        /// </summary>
        private bool doCXZS(string strCmd, string strParam)
        {
            try
            {
                int index = GetIndex(strCmd);
                if (index >= PlotModels.Count && index >= PlotLines.Count)
                {
                    return SendACK(strCmd, ACK_ID.EX_OVERFLOW);
                }
                double endPoint = Convert.ToDouble(strParam);

                if (index < PlotLines.Count)
                {
                    lock (PlotLines[index].Points)
                    {
                        for (int j = 0; j < PlotLines[index].Points.Count; j++)
                        {
                            PlotLines[index].Points[j] = new DataPoint(PlotLines[index].Points[j].X - endPoint, PlotLines[index].Points[j].Y);
                        }
                    }
                }

                if (index < PlotModels.Count)
                {
                    for (int j = 0; j < PlotModels[index].Annotations.Count; j++)
                    {
                        if (PlotModels[index].Annotations[j] is LineAnnotation)
                        {
                            var anno = PlotModels[index].Annotations[j] as LineAnnotation;
                            if (string.IsNullOrEmpty(anno.Text))
                            {
                                anno.X = anno.X - endPoint;
                                anno.Color = OxyColors.Green;
                            }
                        }
                    }

                    LineAnnotation annoLine = new LineAnnotation() { Type = LineAnnotationType.Vertical, X = 0 };
                    annoLine.Text = "";
                    annoLine.Color = OxyColors.Black;
                    PlotModels[index].Annotations.Add(annoLine);

                    PlotDef.AutoAxis(PlotModels[index], PCfgs[index]);
                }
                return SendACK(strCmd, ACK_ID.OK);
            }
            catch (Exception e)
            {
                Log.Error(e.Message + e.InnerException + e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Sets the X axis title, since Axes[0] is the axis doCXSD compares against XRange. In
        /// merge mode only index 0 is accepted.
        /// </summary>
        private bool doCXXU(string strCmd, string strParam)
        {
            int index = GetIndex(strCmd);
            if (index >= PlotModels.Count)
            {
                return SendACK(strCmd, ACK_ID.EX_OVERFLOW);
            }

            PlotModels[index].Axes[0].Title = strParam;
            UpdateView(PlotModels[index]);

            return SendACK(strCmd, ACK_ID.OK);
        }

        /// <summary>
        /// Stores the unit in PCfgs as well so SetMerge can restore the title when it unmerges.
        /// </summary>
        private bool doCXYU(string strCmd, string strParam)
        {
            int index = GetIndex(strCmd);
            if (index >= PlotModels.Count)
            {
                return SendACK(strCmd, ACK_ID.EX_OVERFLOW);
            }

            PlotModels[index].Axes[1].Title = strParam;
            PCfgs[index].YUnit = strParam;
            UpdateView(PlotModels[index]);

            return SendACK(strCmd, ACK_ID.OK);
        }

        /// <summary>
        /// Creates, updates or removes a channel. The parameter is "title,thickness,r,g,b". The
        /// index may equal PlotLines.Count to append one channel; anything larger is rejected.
        /// </summary>
        private bool doCXSY(string strCmd, string strParam)
        {
            try
            {
                int index = GetIndex(strCmd);
                if (index > PlotLines.Count)
                {
                    return SendACK(strCmd, ACK_ID.EX_OVERFLOW);
                }
                // The literal "null" removes the channel. Its line and config are dropped, and when
                // unmerged its model too, so the lists stay aligned with the server's channels.
                if (strParam == "null")
                {
                    if (PlotLines.Count > index && PlotLines[index] != null)
                    {
                        lock (PlotLines[index].Points)
                            PlotLines[index].Points.Clear();
                        if (!IsMerge && PlotModels.Count > index)
                        {
                            CallBack("Remove", PlotModels[index].Series[0].Title);
                            PlotModels[index].Series.Remove(PlotLines[index]);
                            PlotModels.RemoveAt(index);
                            PlotLines.RemoveAt(index);
                            PCfgs.RemoveAt(index);
                        }
                        else if (IsMerge && PlotModels.Count > 0)
                        {
                            PlotModels[0].Series.Remove(PlotLines[index]);
                            UpdateView(PlotModels[0]);
                            PlotLines.RemoveAt(index);
                            PCfgs.RemoveAt(index);
                        }
                    }
                    return SendACK(strCmd, ACK_ID.OK);
                }
                string[] strs = strParam.Split(',');
                if (strs.Length != 0)
                {
                    // Appends only when index equals Count, because larger indexes were rejected
                    // above, so channels arrive in order.
                    if (PlotLines.Count <= index)
                    {
                        PlotLines.Add(PlotDef.LineCreate());
                    }
                    PlotLines[index].Title = strs[0];
                    if (PCfgs.Count <= index)
                    {
                        // Grows the saved config list with defaults up to index and then shares
                        // entry index. This makes PCfgs[index] the object that SaveUsrCfg writes.
                        while (_usrCfg.PlotCfg.Count <= index)
                        {
                            _usrCfg.PlotCfg.Add(PlotDef.CfgCreate());
                        }
                        PCfgs.Add(_usrCfg.PlotCfg[index]);
                    }

                    // A new model is made when unmerged and still missing, or when there is no
                    // model at all. The second case means the first channel gets a model even in
                    // merge mode. Otherwise, when merged, the line joins model 0 if that model
                    // holds no more series than index.
                    if ((!IsMerge && PlotModels.Count <= index) || PlotModels.Count == 0)
                    {
                        PlotModels.Add(PlotDef.ModelCreate(double.MinValue));
                        PlotModels[index].Series.Clear();
                        PlotModels[index].Series.Add(PlotLines[index]);
                    }
                    else if (IsMerge && PlotModels.Count > 0 && PlotModels[0].Series.Count <= index)
                    {
                        PlotModels[0].Series.Add(PlotLines[index]);
                    }
                }
                // The thickness needs a second field. The color needs all of fields 2 to 4 as
                // bytes from 0 to 255, or Convert throws and the catch returns false. For example,
                // "Ch1,2,255,0,0" gives a red line of thickness 2.
                if (PlotLines[index] is LineSeries line)
                {
                    if (strs.Length > 1)
                    {
                        line.StrokeThickness = Convert.ToInt32(strs[1]);
                    }
                    if (strs.Length > 4)
                    {
                        line.Color = OxyColor.FromRgb(Convert.ToByte(strs[2]), Convert.ToByte(strs[3]), Convert.ToByte(strs[4]));
                    }
                }

                CallBack("Change", index);

                // Redraws the model that owns the line, which is model 0 in merge mode and model
                // index otherwise.
                UpdateView(PlotLines[index].Parent as PlotModel);

                return SendACK(strCmd, ACK_ID.OK);
            }
            catch (Exception e)
            {
                Log.Error(e.Message + e.InnerException + e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Appends samples from "beginTime,period,v0,v1,...", placing point k at beginTime +
        /// k*period. For example, "5,0.1,3,4" adds (5,3) and (5.1,4). Parse errors are not caught
        /// in this method.
        /// </summary>
        private bool doCXSD(string strCmd, string strParam)
        {
            int index = GetIndex(strCmd);
            // The line must exist, and so must a model able to hold it in the current mode.
            if (index >= PlotLines.Count || PlotModels.Count == 0)
            {
                return SendACK(strCmd, ACK_ID.EX_OVERFLOW);
            }

            if (!IsMerge && index >= PlotModels.Count)
            {
                return SendACK(strCmd, ACK_ID.EX_OVERFLOW);
            }

            if (IsMerge && index >= PlotModels[0].Series.Count)
            {
                return SendACK(strCmd, ACK_ID.EX_OVERFLOW);
            }

            string[] strs = strParam.Split(',');

            if (strs.Length < 3)
            {
                return SendACK(strCmd, ACK_ID.EX_DATA);
            }
            double beginTime = Convert.ToDouble(strs[0]);
            double period = Convert.ToDouble(strs[1]);

            lock (PlotLines[index].Points)
            {
                for(int i = 0; i<strs.Length -2; i++)
                {
                    PlotLines[index].Points.Add(new DataPoint(i * period + beginTime, Convert.ToDouble(strs[i + 2])));
                }

                // Trims the oldest points down to the system MaxDataNum, then drops unlabeled
                // markers left of the first remaining point so they do not outlive the data. The
                // annotation lock is taken while the Points lock is still held.
                bool removed = false;
                while (PlotLines[index].Points.Count > PlotRealTimeCfg.GetInstance().SysCfg.MaxDataNum)
                {
                    PlotLines[index].Points.RemoveAt(0);
                    removed = true;
                }

                if (removed)
                {
                    double firstX = PlotLines[index].Points[0].X;
                    var parent = PlotLines[index].Parent as PlotModel;
                    lock (parent.Annotations)
                    {
                        for (int j = 0; j < parent.Annotations.Count; j++)
                        {
                            if (parent.Annotations[j] is LineAnnotation)
                            {
                                var anno = parent.Annotations[j] as LineAnnotation;
                                if (string.IsNullOrEmpty(anno.Text) && anno.X < firstX)
                                {
                                    parent.Annotations.RemoveAt(j);
                                    j--;
                                }
                            }
                        }
                    }
                }
            }
            var model = PlotLines[index].Parent as PlotModel;
            // Rescales once the new data starts in the last 5% of the X range. With Maximum 10 and
            // XRange 10 the threshold is 9.5.
            if (beginTime > model.Axes[0].Maximum - PCfgs[index].XRange * 0.05)
            {
                if (_usrCfg.OpenLog)
                {
                    Logger.Log.Info("AutoAxis: beginTime[" + beginTime + "] Maximum[" + model.Axes[0].Maximum + "]");
                } 
                PlotDef.AutoAxis(model, PCfgs[index]);
            }
            UpdateView(model);            

            return SendACK(strCmd, ACK_ID.OK);
        }

        /// <summary>
        /// Starts a new result batch, taking the same lock as doRSAD so no result is added halfway
        /// through the clear.
        /// </summary>
        private bool doRSBG(string strCmd, string strParam)
        {
            lock (PlotResult)
            {
                ResultDate = strParam;
                PlotResult.Clear();
            }
            return SendACK(strCmd, ACK_ID.OK);
        }

        private bool doRSFS(string strCmd, string strParam)
        {
            DataRefresh = true;
            return SendACK(strCmd, ACK_ID.OK);
        }

        /// <summary>
        /// The last four fields are RT, Area, RawCon and Unit; everything before them is the name,
        /// rejoined with commas. "a,b,1.2,30,0.5,ppm" gives name "a,b", RT 1.2, Area 30, RawCon 0.5
        /// and unit "ppm". Fewer than five fields returns false with no ACK, and a parse error ACKs
        /// EX_DATA.
        /// </summary>
        private bool doRSAD(string strCmd, string strParam)
        {
            try
            {
                string[] strs = strParam.Split(',');

                if (strs.Length < 5)
                {
                    return false;
                }
                
                PlotResult result = new PlotResult();
                int strLen = strs.Length - 5;
                result.name = strs[0];
                for (int i = 1; i <= strLen; i++)
                {
                    result.name = result.name + "," + strs[i];
                }
                result.RT = Convert.ToDouble(strs[strLen + 1]);
                result.Area = Convert.ToDouble(strs[strLen + 2]);
                result.RawCon = Convert.ToDouble(strs[strLen + 3]);
                result.Unit = strs[strLen + 4];

                lock (PlotResult)
                {
                    PlotResult.Add(result);
                }

                return SendACK(strCmd, ACK_ID.OK);
            }
            catch (Exception e)
            {
                Log.Error(e.Message + e.InnerException + e.StackTrace);
                return SendACK(strCmd, ACK_ID.EX_DATA);
            }
        }

        /// <summary>
        /// Reads the channel list from Info.xml in the calibration folder. Each model is matched to
        /// a channel through its first series' title. The method removes its rectangles and labeled
        /// lines and, when unmerged with ShowPeak set, adds one window and one label per qualifying
        /// calibration peak. Unlabeled markers are kept. Errors are only logged.
        /// </summary>
        public void RefreshPeakView()
        {
            try
            {
                string path = mConfig.GetRootPath() + SysParams.DataCalibPath;
                DataInfo info =
                    mConfig.XmlRead(path + "Info.xml", typeof(DataInfo), false) as DataInfo;
                if (path == null)
                {
                    return;
                }
                if (info == null)
                {
                    return;
                }
                for (int i = 0; i < PlotModels.Count; i++)
                {
                    PlotModel model = PlotModels[i];
                    if (model.Series.Count == 0) continue;

                    LineSeries line = model.Series[0] as LineSeries;
                    ChannelInfo channel = info.List.Find(a => a.Name == line.Title);
                    if (channel == null)
                    {
                        continue;
                    }
                    lock (model.Annotations)
                    {
                        for (int j = 0; j < model.Annotations.Count; j++)
                        {
                            if (model.Annotations[j] is RectangleAnnotation)
                            {
                                model.Annotations.RemoveAt(j);
                                j--;
                            }
                            else if (model.Annotations[j] is LineAnnotation && !string.IsNullOrEmpty((model.Annotations[j] as LineAnnotation).Text))
                            {
                                model.Annotations.RemoveAt(j);
                                j--;
                            }
                        }
                    }
                    // Uses the model index as the user config index, which matches the channel
                    // only in unmerged mode, the only mode this branch runs in.
                    if ((!IsMerge && _usrCfg.PlotCfg[i].ShowPeak))
                    {
                        IntegCalibs calib = null;
                        if (!string.IsNullOrEmpty(channel.IntegCalibs))
                        {
                            calib =
                                mConfig.XmlRead(
                                    path + channel.IntegCalibs,
                                    typeof(IntegCalibs), false) as IntegCalibs;
                        }
                        if (calib == null)
                        {
                            continue;
                        }
                        for (int j = 0; j < calib.List.Count; j++)
                        {
                            // Only peaks with a nonzero apex and a level of 1 or less are drawn;
                            // the window spans the apex time plus and minus RToffset percent of
                            // it.
                            if (calib.List[j].apexTime != 0 && calib.List[j].level <= 1)
                            {
                                double beginTime =
                                    calib.List[j].apexTime * (1 - calib.List[j].RToffset / 100);
                                double endTime =
                                    calib.List[j].apexTime * (1 + calib.List[j].RToffset / 100);

                                RectangleAnnotation rectangle = new RectangleAnnotation()
                                {
                                    Fill = OxyColor.Parse(_usrCfg.PlotCfg[i].PeakAreaColor),
                                    MinimumX = beginTime, MaximumX = endTime, Text = ""
                                };
                                model.Annotations.Add(rectangle);

                                LineAnnotation line1 = new LineAnnotation()
                                {
                                    Type = LineAnnotationType.Vertical, X = calib.List[j].apexTime, Slope = 0,
                                    Color = OxyColor.FromAColor(0, OxyColors.Gray), Intercept = 1, Text = calib.List[j].name,
                                    TextColor = OxyColors.Gray,
                                    TextOrientation = AnnotationTextOrientation.Vertical,
                                    TextVerticalAlignment = VerticalAlignment.Bottom
                                };
                                model.Annotations.Add(line1);
                            }
                        }
                        UpdateView(model);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e.Message + e.InnerException + e.StackTrace);
            }
        }

        /// <summary>
        /// Models without a view are skipped. InvalidatePlot(false) repaints without asking OxyPlot
        /// to refresh the series data.
        /// </summary>
        private static void UpdateView(PlotModel model)
        {
            if (model.PlotView == null) return;

            lock (model.PlotView)
            {
                model.PlotView.InvalidatePlot(false);
            }
        }
        #region IRTPlotService

        void IRTPlotService.AddParseFunc(string key, Func<string, string, bool> func)
        {
            AddParseFunc(key, func);
        }

        #endregion IRTPlotService

        #region IRTPlotService

        /// <summary>
        /// Subscribers added through the interface are attached to the base class event.
        /// </summary>
        event Func<string, object, bool> IRTPlotService.ReceivedEvent
        {
            add
            {
                base.ReceivedEvent += value;
            }

            remove
            {
                base.ReceivedEvent -= value;
            }
        }

        event Func<string, object, bool> IRTPlotService.ConnectedEvent
        {
            add
            {
                base.ConnectedEvent += value;
            }

            remove
            {
                base.ConnectedEvent -= value;
            }
        }

        #endregion
    }
}
