using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using GALNONIX.Satmon.CoreLib;

namespace GALNONIX.TMPropagator
{
    /// <summary>
    /// The instant line plot: a LinePlot with one line, for the parameter named by the
    /// "mnemonic" in the page URL's query (StandardAND and MonitoringHomePage open it so). Its
    /// cursor follows the data source's current time; the line gets its history through the
    /// parameter's GetHistory and HistoryUpdate.
    /// </summary>
    public class InstantLinePlotPage : DisplayPageBase
    {
        private Size _PreferredSize = new Size(672, 504);
        private LinePlot mLinePlot;
        private PlotLineDef mDef;
        private IParameter mTimeParam;

        public override Size PreferredSize
        {
            get { return _PreferredSize; }
        }

        public override void SetSourceDoc(byte[] bytes, Uri sourceURL)
        {
            XmlElement root = GetDocument(bytes).DocumentElement;
            DataSource = GetDatasource(root, "dataSourceRef", mKernel, sourceURL);

            // The query values were escaped by QueryUtils.EncodeParameters; a missing one is empty.
            string mnemonic = Uri.UnescapeDataString(new Regex("mnemonic=([^&]*)").Match(sourceURL.Query).Groups[1].ToString());
            string title = Uri.UnescapeDataString(new Regex("title=([^&]*)").Match(sourceURL.Query).Groups[1].ToString());
            mPanel.Parent.Text = title.Length > 0 ? title : "Instant plot: " + mnemonic;

            mLinePlot = new LinePlot();
            mLinePlot.Dock = DockStyle.Fill;
            mLinePlot.MaxDuration = GALNONIX.LinePlot.Defaults.MaxTimeDelta;
            mLinePlot.AllowSymbolsChanged += new LinePlot.AllowSymbolsChangedEventHandler(OnAllowSymbolsChanged);
            mPanel.Controls.Add(mLinePlot);

            mDef = new PlotLineDef();
            mDef.SetMnemonic(mnemonic);
            mDef.DisplayFormat = DisplayFormat.Default;
            if (root.HasAttribute("lineColor"))
                mDef.LineColor = Color.FromName(root.GetAttribute("lineColor"));
            if (root.HasAttribute("pointSymbol"))
                mDef.PointSymbol = (PointSymbol)Enum.Parse(typeof(PointSymbol), root.GetAttribute("pointSymbol"));
            // Subscribing queues the parameter's registration; Resume sends it to the server.
            DataSource.SuspendRegistrations();
            mDef.Param = DataSource.GetParameter(mnemonic);
            mLinePlot.AddPlotLine(mDef);
            DataSource.ResumeRegistrations();
            mLinePlot.InvalidateLineplot();

            // The project's default for time plots: a list whose first value says whether the
            // y-axis scales itself.
            List<ValVariant> autoScale = DataSource.Project.GetProjectProperty(ProjectProperties.GRDTimePlotDefaultYAutoScaleEnabled) as List<ValVariant>;
            if (autoScale != null && autoScale.Count > 0 && autoScale[0].Value is bool)
                mLinePlot.AutoYScale = (bool)autoScale[0].Value;

            // An epoch parameter can ask for its history only once the server has registered it;
            // its database info comes right after, so the plot is then drawn again.
            EpochParam epochParam = mDef.Param as EpochParam;
            if (epochParam != null)
                epochParam.DBInfoArrived += new EpochParam.DBInfoArrivedEventHandler(OnDBInfoArrived);

            mTimeParam = DataSource.GetParameter("src/CurrentTime");
            if (mTimeParam != null)
            {
                if (mTimeParam.Value is DateTime)
                    mLinePlot.CursorTime = (DateTime)mTimeParam.Value;
                mTimeParam.Update += new UpdateEventHandler(OnTimeUpdate);
            }
        }

        private void OnTimeUpdate(object sender, ParamUpdateEventArgs ea)
        {
            if (ea.NewValue is DateTime)
                mLinePlot.CursorTime = (DateTime)ea.NewValue;
        }

        private void OnDBInfoArrived(object sender, EventArgs ea)
        {
            mLinePlot.InvalidateLineplot();
        }

        private void OnAllowSymbolsChanged(object sender, bool allowSymbols)
        {
            mLinePlot.LineplotArea.SymbolsAllowed = allowSymbols;
        }

        public override bool SupportsPrinting()
        {
            return true;
        }

        public override void OnPrintPage(object sender, PrintPageEventArgs ea)
        {
            mLinePlot.PrintPaint(ea.Graphics, Rectangle.Round(CalcPrintArea(ea)));
        }

        /// <summary>
        /// Lets go of the parameters, so that the data source can unregister them.
        /// </summary>
        public override void OnClosing()
        {
            if (mTimeParam != null)
                mTimeParam.Update -= new UpdateEventHandler(OnTimeUpdate);
            EpochParam epochParam = mDef.Param as EpochParam;
            if (epochParam != null)
                epochParam.DBInfoArrived -= new EpochParam.DBInfoArrivedEventHandler(OnDBInfoArrived);
            DataSource.SuspendRegistrations();
            foreach (PlotLine pl in mLinePlot.LineplotArea.PlotLines)
                mLinePlot.RemovePlotLine(pl);
            DataSource.ResumeRegistrations();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && mLinePlot != null)
                mLinePlot.Dispose();
        }
    }
}
