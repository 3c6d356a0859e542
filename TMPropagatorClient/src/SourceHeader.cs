/*
 * Builds the header page for an ORSF data source. From a definition document it resolves the data
 * source and makes it the kernel's default. It then adds a header control, a status toolbar, thin
 * separator panels and a logo to the page panel, and subscribes to four status parameters. Those
 * handlers keep the login state, the message label and the update-mode label current, and warn
 * when the parameter limit is exceeded. Toolbar buttons open or bring forward playback and
 * statistics child windows, print the page, or log in and out. SetSourceDoc ends with a login
 * attempt, and Dispose logs out and detaches the handlers once.
 */
using System;
using System.IO;

using System.Windows.Forms;
using System.Drawing;




using System.Xml;

using GALNONIX.Satmon.CoreLib;

namespace GALNONIX.TMPropagator
{
   public class SourceHeader : DisplayPageBase
   {
      /// <summary>
      /// Used with Control.Invoke so that message-label updates run on the label's UI thread.
      /// </summary>
      protected delegate void delUpdateMessageField(String txt);
      private ucORSFStatus mToolBarField;
      protected ucSourceHeader mSourceHeader;

      private ORSFDataSource mDataSourceField;

      protected frmPlayback mPlaybackForm;
      protected frmSourceStats mStatsForm;

      
      protected ucEPSLogo mLogo = new ucEPSLogo();
     
      /// <summary>
      /// Set only by OnLoginChange from the src/LoggedIn parameter. It decides whether the login
      /// button logs in or out.
      /// </summary>
      protected bool mLoggedIn;
      protected bool mDisposed = false;

      protected delUpdateMessageField mdelUpdateMessageField;

      public SourceHeader()
      {
         mdelUpdateMessageField = new delUpdateMessageField(UpdateSourceHeaderMessageFieldImpl);
      }

      /// <summary>
      /// Setting the toolbar moves the four button handlers from the old control to the new one, so
      /// a replaced toolbar stops driving this page.
      /// </summary>
      protected ucORSFStatus mToolBar
      {
         get { return mToolBarField; }
         set
         {
            if (mToolBarField != null)
            {
               mToolBarField.OnLoginClicked -= mToolbar_OnLoginClicked;
               mToolBarField.OnModeControlButtonClicked -= mToolbar_OnModeControlButtonClicked;
               mToolBarField.OnStatsButtonClicked -= mToolbar_OnStatsButtonClicked;
               mToolBarField.OnPrintButtonClicked -= mToolBar_OnPrintButtonClicked;
            }
            mToolBarField = value;
            if (value != null)
            {
               mToolBarField.OnLoginClicked += mToolbar_OnLoginClicked;
               mToolBarField.OnModeControlButtonClicked += mToolbar_OnModeControlButtonClicked;
               mToolBarField.OnStatsButtonClicked += mToolbar_OnStatsButtonClicked;
               mToolBarField.OnPrintButtonClicked += mToolBar_OnPrintButtonClicked;
            }
         }
      }

      /// <summary>
      /// Setting the data source moves the ConnectionLost and NewEntityLogoReady handlers from the
      /// old source to the new one. Assigning null detaches them.
      /// </summary>
      protected ORSFDataSource mDataSource
      {
         get { return mDataSourceField; }
         set
         {
            if (mDataSourceField != null)
            {
               mDataSourceField.ConnectionLost -= mDataSource_ConnectionLost;
               mDataSourceField.NewEntityLogoReady -= mDataSource_NewEntityLogoReady;
            }
            mDataSourceField = value;
            if (value != null)
            {
               mDataSourceField.ConnectionLost += mDataSource_ConnectionLost;
               mDataSourceField.NewEntityLogoReady += mDataSource_NewEntityLogoReady;
            }
         }
      }

      /// <summary>
      /// The root element must carry a dataSourceRef attribute, which is resolved relative to
      /// srcURL. The order matters: the data source must be set before the controls that read it.
      /// The header control and toolbar must exist before the parameter handlers are first called,
      /// because those handlers write to both.
      /// </summary>
      public override void SetSourceDoc(Byte[] bytes, Uri srcURL)
      {
         XmlDocument doc = new XmlDocument();
         XmlElement root = null;

         System.IO.MemoryStream ms = new System.IO.MemoryStream(bytes);
         doc.Load(ms);
         ms.Close();
         //Load and parse the def doc
         root = doc.DocumentElement;

         string dataSourceRef = root.GetAttribute("dataSourceRef");

         Uri datasourceURL;

         datasourceURL = new Uri(srcURL, dataSourceRef);
         // The kernel must return an ORSFDataSource for this address, or the cast throws.
         // Assigning the property also hooks the source's events.
         mDataSource = (ORSFDataSource)mKernel.GetDataSource(datasourceURL.ToString());

         mKernel.DefaultDataSource = mDataSource;

         mSourceHeader = new ucSourceHeader();
         mSourceHeader.Dock = DockStyle.Fill;
         mPanel.Controls.Add(mSourceHeader);

         Panel separator = new Panel();
         separator.BackColor = Color.White;
         separator.Height = 1;
         separator.Dock = DockStyle.Top;
         mPanel.Controls.Add(separator);

         separator = new Panel();
         separator.BackColor = Color.DarkGray;
         separator.Height = 1;
         separator.Dock = DockStyle.Top;
         mPanel.Controls.Add(separator);

         separator = new Panel();
         separator.BackColor = Color.White;
         separator.Height = 1;
         separator.Dock = DockStyle.Top;
         mPanel.Controls.Add(separator);


         mToolBar = new ucORSFStatus();
         mToolBar.Dock = DockStyle.Top;
         mToolBar.DataSource = mDataSource;
         mPanel.Controls.Add(mToolBar);
         mToolBar.DataSource = mDataSource;

         separator = new Panel();
         separator.BackColor = Color.DarkGray;
         separator.Height = 1;
         separator.Dock = DockStyle.Top;
         mPanel.Controls.Add(separator);

         mSourceHeader.DataSource = mDataSource;

         mLogo = new ucEPSLogo();                 
         mLogo.Dock = DockStyle.Right;           
         mPanel.Controls.Add(mLogo);

         //set up the logged in marker light
         IParameter loginParam = mDataSource.GetParameter(@"src/LoggedIn");
         // Each status parameter gets a handler. Most are also called once with the current value,
         // so the display starts in step with the source.
         loginParam.Update += new UpdateEventHandler(OnLoginChange);
         OnLoginChange(null, new ParamUpdateEventArgs(new Sample(loginParam.Value)));

         IParameter maxParamParam = mDataSource.GetParameter(@"src/MaxParamCountExceeded");
         // No initial call is made here, so the warning box appears only on a later update.
         maxParamParam.Update += new UpdateEventHandler(OnMaxParamCountExceededChange);

         //set up last notification message
         IParameter lastMsgParam = mDataSource.GetParameter(@"src/LastMessage");
         lastMsgParam.Update += new UpdateEventHandler(OnLastMsgChange);
         OnLastMsgChange(null, new ParamUpdateEventArgs(new Sample(lastMsgParam.Value)));

         //set up play back speed label in the playback note area
         IParameter pbSpeedParam = mDataSource.GetParameter(@"src/PlaybackSpeed");
         pbSpeedParam.Update += new UpdateEventHandler(OnSpeedChange);
         OnSpeedChange(null, new ParamUpdateEventArgs(new Sample(pbSpeedParam.Value)));

         //auto-login
         mToolbar_OnLoginClicked();

      }

      /// <summary>
      /// The update's value is ignored, and the label text is rebuilt from the data source.
      /// Application.DoEvents lets pending UI messages run before returning.
      /// </summary>
      private void OnSpeedChange(object sender, ParamUpdateEventArgs ea)
      {
         mToolBar.lblUpdateMode.Text = mDataSource.GetUpdateModeString();
         Application.DoEvents();
      }

      private void OnLastMsgChange(object sender, ParamUpdateEventArgs ea)
      {
         // A null value sets the label text to null instead of converting it.
         UpdateSourceHeaderMessageField(ea.NewValue == null ? null : Convert.ToString(ea.NewValue));
      }

      private void OnMaxParamCountExceededChange(object sender, ParamUpdateEventArgs ea)
      {
         // The modal warning appears only when the new value converts to true. A null value
         // converts to false.
         if (Convert.ToBoolean(ea.NewValue))
         {
            MessageBox.Show("Maximum permitted parameter count exceeded. Not all parameters will be shown.", "Parameter count exceeded", MessageBoxButtons.OK, MessageBoxIcon.Warning);
         }
      }

      private void OnLoginChange(object sender, ParamUpdateEventArgs ea)
      {
         mLoggedIn = Convert.ToBoolean(ea.NewValue);
         mToolBar.OnLoginChange(mLoggedIn);
         mSourceHeader.OnLoginChange(mLoggedIn);
      }

      /// <summary>
      /// Branches on mLoggedIn. When logged in, it asks for confirmation and then calls
      /// Logout(false). Otherwise it attempts a login, and only IncompatibleServerVersion produces
      /// a dialog here. mLoggedIn itself changes only through updates to src/LoggedIn.
      /// </summary>
      private void mToolbar_OnLoginClicked()
      {
         LoginResult log = LoginResult.Ok;
         if (mLoggedIn)
         {
            //implement user logout
            if (MessageBox.Show("Disconnect from server?", "Disconnect", MessageBoxButtons.YesNo) == DialogResult.Yes)
               mDataSource.Logout(false);
         }
         else
         {
            log = mDataSource.AttemptLogin();
            if (log == LoginResult.IncompatibleServerVersion)
               MessageBox.Show(mDataSource.CompatibilityMessage, "Incompatible server version", MessageBoxButtons.OK, MessageBoxIcon.Error);
         }
      }

      private void mToolbar_OnModeControlButtonClicked()
      {
         // A closed form is no longer Visible, so a new one is created; an open form is just
         // brought forward. The new form becomes an MDI child of the kernel.
         if (mPlaybackForm == null || !mPlaybackForm.Visible)
         {
            mPlaybackForm = new frmPlayback();
            mPlaybackForm.DataSource = (mDataSource);
            mPlaybackForm.MdiParent = mKernel;
            mPlaybackForm.Show();
         }
         else
         {
            mPlaybackForm.Activate();
         }
      }

      private void mDataSource_ConnectionLost(object sender, EventArgs ea)
      {
         UpdateSourceHeaderMessageField("Connection to server lost");
      }

      /// <summary>
      /// Goes through the label's Invoke so callers on any thread can use it. Any exception from
      /// Invoke is discarded, and that text is lost.
      /// </summary>
      private void UpdateSourceHeaderMessageField(String txt)
      {
         try
         {
            mSourceHeader.lblMsg.Invoke(mdelUpdateMessageField, txt);
         }
         catch (Exception)
         {
         }
      }

      private void UpdateSourceHeaderMessageFieldImpl(String txt)
      {
         mSourceHeader.lblMsg.Text = txt;
      }

      private void mToolbar_OnStatsButtonClicked()
      {
         if (mStatsForm == null || mStatsForm.Visible == false)
         {
            mStatsForm = new frmSourceStats();
            mStatsForm.DataSource = mDataSource;
            mStatsForm.MdiParent = mKernel;
            mStatsForm.Show();
         }
         else
         {
            mStatsForm.Activate();
         }
      }

      private void mToolBar_OnPrintButtonClicked()
      {
         mKernel.PrintCurrentPage();
      }

      public override System.Drawing.Size PreferredSize
      {
         get
         {
            // The header strip has a fixed preferred size of 1000 by 60 pixels.
            return new Size(1000, 60);
         }
      }

      /// <summary>
      /// mDisposed makes the logout and unhooking run only once, even if Dispose is called again.
      /// base.Dispose still runs on every call.
      /// </summary>
      public override void Dispose()
      {
         if (!mDisposed)
         {
            if (mDataSource != null)
            {
               mDataSource.Logout(true);
               // The data source and its parameters outlive the page: its handlers are removed.
               mDataSource.GetParameter(@"src/LoggedIn").Update -= OnLoginChange;
               mDataSource.GetParameter(@"src/MaxParamCountExceeded").Update -= OnMaxParamCountExceededChange;
               mDataSource.GetParameter(@"src/LastMessage").Update -= OnLastMsgChange;
               mDataSource.GetParameter(@"src/PlaybackSpeed").Update -= OnSpeedChange;
               // Assigning null through the property also removes the ConnectionLost and
               // NewEntityLogoReady handlers.
               mDataSource = null;
            }
         }
         mDisposed = true;
         base.Dispose();
      }

      void mDataSource_NewEntityLogoReady(System.Drawing.Image img)
      {         
         // Sets the image directly, without the Invoke used for the message label.
         mLogo.PictureBox1.Image = img;
      }
   }
}
