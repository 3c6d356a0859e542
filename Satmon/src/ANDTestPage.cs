/*
 * A display page that draws a white ellipse filling its panel and prints the panel's client size
 * and its parent's size in the top-left corner, redrawing whenever the panel resizes. The Panel
 * setter attaches the resize and paint handlers, and SetSourceDoc reads the preferred width and
 * height from the XML root element, binds the data source and colours the panel and its form black
 * with lime text. An idle handler is added in the constructor and removed in Dispose.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using GALNONIX.Satmon.CoreLib;
using System.Drawing;

namespace GALNONIX.Satmon
{
	public class ANDTestPage : DisplayPageBase
	{
		/// <summary>
		/// Lets SubscribeToEvents attach the Layout handler only once, even if SetSourceDoc runs
		/// more than once.
		/// </summary>
		bool EventsSubscribed = false;

		private Form _mForm;

		protected new Form mForm
		{
			get { return _mForm; }
			set { }
		}

		#region Init stuff

		private int _width = 200;
		private int _height = 200;
		private readonly Font mFont = new Font("Lucida Console", 12);

		public ANDTestPage()
		{
			Application.Idle += new EventHandler(IdleEv);
		}

        #region Overrides


        public override Panel Panel
        {
            get => base.Panel; set
            {
                base.Panel = value;
                mForm = mPanel.FindForm();
                Panel.AutoScroll = true;
                mPanel.Font = mFont;
                mPanel.AutoScroll = false;
                mPanel.Resize += new EventHandler(Panel_Resize);
                mPanel.Paint += new PaintEventHandler(Panel_Paint);
            }       
        }

        private void Panel_Paint(object sender, PaintEventArgs e)
        {
            // The ellipse is bounded by the client rectangle, so it stretches with the panel: a
            // 300×200 client area gives an ellipse 300 wide and 200 tall.
            e.Graphics.DrawEllipse(Pens.White, mPanel.ClientRectangle);
            var txt = $"Width: {mPanel.ClientRectangle.Width}, height: {mPanel.ClientRectangle.Height}";
            e.Graphics.DrawString(txt, mPanel.Font, Brushes.White, 
                new PointF(0,0));

            // Needs mPanel to have a parent when painting.
            txt = $"Width: {mPanel.Parent.Width}, height: {mPanel.Parent.Height}";
            e.Graphics.DrawString(txt, mPanel.Font, Brushes.White, 
                new PointF(0,30));
        }

        private void Panel_Resize(object sender, EventArgs e)
        {
            // Repaints the whole panel so the ellipse and size text follow the new dimensions.
            mPanel.Invalidate();
        }

        protected override void Dispose(bool disposing)
		{
			// Application.Idle is static: its handler would keep the page alive after it closes.
			Application.Idle -= new EventHandler(IdleEv);
			if (disposing) mFont.Dispose();
			base.Dispose(disposing);
		}

        private void mPanel_Layout(object sender, LayoutEventArgs e)
        {
	        if (e.AffectedComponent != mPanel) return;
	        Size minsize = MinimumSize;
	        Rectangle r = mPanel.ClientRectangle;
	        r.Width = Math.Max(r.Width, minsize.Width);
	        r.Height = Math.Max(r.Height, minsize.Height);
        }
        #endregion

        private void IdleEv(object sender, EventArgs e)
		{
		}

		//read in the metadata	
		public override void SetSourceDoc(byte[] bytes, Uri sourceURL)
		{
			SubscribeToEvents();
			XmlElement xel = GetDocument(bytes).DocumentElement;

			DataSource = GetDatasource(xel, "dataSourceRef", mKernel, sourceURL);
			RegisterPrintHeaderParameters();

			DataSource.SuspendRegistrations();

			// GetAttribute returns an empty string for a missing attribute, so int.Parse throws if
			// width or height is absent or not a number.
			_width = int.Parse(xel.GetAttribute("width"));
			_height = int.Parse(xel.GetAttribute("height"));

			mPanel.BackColor = Color.Black;
			mPanel.ForeColor = Color.Lime;
			// Assumes the panel already sits on a form.
			mPanel.FindForm().BackColor = mPanel.BackColor;
			mPanel.FindForm().ForeColor = mPanel.ForeColor;
			DataSource.ResumeRegistrations();
		}
		#endregion

		#region Drawing

		public Size MinimumSize =>
			new Size(100, 100);

        /// <summary>
        /// Stays 200×200 until SetSourceDoc reads the XML values.
        /// </summary>
        public override Size PreferredSize => new Size(_width, _height);

        public override bool SupportsPrinting()
        {
	        return false;
        }

        public override bool Resizable => true;

        private void SubscribeToEvents()
        {
	        if (EventsSubscribed) return;
	        EventsSubscribed = true;

	        mPanel.Layout += new LayoutEventHandler(mPanel_Layout);
        }
        #endregion
	}
}
