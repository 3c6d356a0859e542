using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using GALNONIX.Satmon.CoreLib;

namespace GALNONIX.TMPropagator
{
    /// <summary>
    /// The latest samples of one parameter, the `mnemonic` in the page's query, in a grid with the
    /// newest on top: first the last samples the server holds (history by count), then each update.
    /// Document: &lt;InstantScrollPage title="..." maxCount="100" maxLookback="86400" precision="6"
    /// width="520" height="400" /&gt; (maxLookback in seconds).
    /// </summary>
    public class InstantScrollPage : DisplayPageBase
    {
        private static int sLastRequestId;

        private ORSFDataSource mDataSource;
        private EpochParam mParam;
        private DataGridView mGrid;
        // The samples shown, newest first, as the grid rows.
        private List<EpochSample> mSamples = new List<EpochSample>();
        private int mMaxCount;
        private TimeSpan mMaxLookback;
        private int mPrecision;
        private int mRequestId;
        private Size mPreferredSize;

        public override Size PreferredSize
        {
            get { return mPreferredSize; }
        }

        public override void SetSourceDoc(byte[] bytes, Uri sourceURL)
        {
            XmlElement root = GetDocument(bytes).DocumentElement;
            mMaxCount = AttributeOr(root, "maxCount", 100);
            mMaxLookback = TimeSpan.FromSeconds(AttributeOr(root, "maxLookback", 86400));
            mPrecision = AttributeOr(root, "precision", 6);
            mPreferredSize = new Size(AttributeOr(root, "width", 520), AttributeOr(root, "height", 400));

            string mnemonic = null;
            foreach (string pair in sourceURL.Query.TrimStart('?').Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0 && Uri.UnescapeDataString(pair.Substring(0, eq)) == "mnemonic")
                    mnemonic = Uri.UnescapeDataString(pair.Substring(eq + 1));
            }
            if (string.IsNullOrEmpty(mnemonic))
                throw new ArgumentException("The instant scroll page needs a mnemonic in its query: " + sourceURL);
            mPanel.Parent.Text = mPanel.Parent.Text + ": " + mnemonic;

            mGrid = new DataGridView();
            mGrid.Dock = DockStyle.Fill;
            mGrid.ReadOnly = true;
            mGrid.AllowUserToAddRows = false;
            mGrid.AllowUserToDeleteRows = false;
            mGrid.RowHeadersVisible = false;
            mGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            mGrid.Columns.Add("Time", "Time (UTC)");
            mGrid.Columns.Add("Value", "Value");
            mGrid.Columns.Add("Raw", "Raw");
            mGrid.Columns.Add("Status", "Status");
            mPanel.Controls.Add(mGrid);

            mDataSource = (ORSFDataSource)mKernel.DefaultDataSource;
            mDataSource.HistoryByCountResponseArrived += OnHistoryByCount;
            mDataSource.SuspendRegistrations();
            mParam = mDataSource.GetEpochParameter(mnemonic);
            mParam.Update += OnParamUpdate;
            mDataSource.ResumeRegistrations();
            // A parameter that another page shows already has its ID; otherwise the request goes
            // with its first update, which follows the registration.
            RequestHistory();
        }

        private static int AttributeOr(XmlElement elem, string name, int defaultValue)
        {
            return elem.HasAttribute(name) ? int.Parse(elem.GetAttribute(name)) : defaultValue;
        }

        /// <summary>
        /// Asks the server once for the parameter's last samples up to the data source's clock.
        /// </summary>
        private void RequestHistory()
        {
            if (mRequestId != 0 || mParam.ID <= 0)
                return;
            mRequestId = ++sLastRequestId;
            HistoryByCountRequest req = new HistoryByCountRequest();
            req.RequestId = mRequestId;
            req.ParamId = mParam.ID;
            req.LatestTime = mDataSource.CurrentTime > DateTime.MinValue ? mDataSource.CurrentTime : DateTime.UtcNow;
            req.MaxCount = mMaxCount;
            req.MaxLookback = mMaxLookback;
            mDataSource.RequestHistoryWithMaxCount(req);
        }

        private void OnHistoryByCount(HistoryByCountRequest req, EpochSample[] samples)
        {
            if (req.RequestId != mRequestId)
                return;
            foreach (EpochSample s in samples)
                AddSample(s);
        }

        private void OnParamUpdate(object sender, ParamUpdateEventArgs ea)
        {
            RequestHistory();
            AddSample(ea.Sample as EpochSample);
        }

        /// <summary>
        /// Puts the sample in its place by time; a sample already shown (same time) and samples
        /// without a time (no value, registration failed) are left out. The oldest rows beyond
        /// maxCount go.
        /// </summary>
        private void AddSample(EpochSample s)
        {
            if (s == null || s.Time == DateTime.MinValue)
                return;
            int i = 0;
            while (i < mSamples.Count && mSamples[i].Time > s.Time)
                i++;
            if (i < mSamples.Count && mSamples[i].Time == s.Time)
                return;
            if (i >= mMaxCount)
                return;

            mSamples.Insert(i, s);
            DisplayFormat rawFormat = ORSFProject.GetDisplayFormat(DisplayFormat.RAW, mParam);
            mGrid.Rows.Insert(i, CoreLib.TimeToString(s.Time, true),
                CoreLib.FormatValue(s.Value, DisplayFormat.Default, mPrecision),
                CoreLib.FormatValue(s.RawValue, rawFormat, mPrecision),
                StandardAND.ShortStringFromStatus(s.Status));
            while (mSamples.Count > mMaxCount)
            {
                mSamples.RemoveAt(mSamples.Count - 1);
                mGrid.Rows.RemoveAt(mGrid.Rows.Count - 1);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (mDataSource != null)
            {
                mDataSource.HistoryByCountResponseArrived -= OnHistoryByCount;
                mDataSource.SuspendRegistrations();
                mParam.Update -= OnParamUpdate;
                mDataSource.ResumeRegistrations();
            }
            base.Dispose(disposing);
        }
    }
}
