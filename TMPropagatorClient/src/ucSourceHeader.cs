using System;
using System.Drawing;
using System.Windows.Forms;

namespace GALNONIX.TMPropagator
{
    /// <summary>
    /// Body of the source header page: the last message of the data source and, at the right,
    /// who is logged in to which server and entity.
    /// </summary>
    public class ucSourceHeader : UserControl
    {
        public Label lblMsg;
        private Label lblLoginState;

        private ORSFDataSource mDataSource;

        public ucSourceHeader()
        {
            InitializeComponent();
        }

        public ORSFDataSource DataSource
        {
            get { return mDataSource; }
            set { mDataSource = value; }
        }

        /// <summary>
        /// Login sets user, server and entity before LoggedIn, so they are read here.
        /// </summary>
        public void OnLoginChange(bool loggedIn)
        {
            if (loggedIn)
            {
                lblLoginState.Text = string.Format("User: {0}   Server: {1}   Entity: {2}",
                    mDataSource.GetParameter(@"src/Username").Value,
                    mDataSource.GetParameter(@"src/ServerName").Value,
                    mDataSource.GetParameter(@"src/SatEntity").Value);
            }
            else
            {
                lblLoginState.Text = "Not logged in";
            }
        }

        private void InitializeComponent()
        {
            this.lblMsg = new Label();
            this.lblLoginState = new Label();
            this.SuspendLayout();

            this.lblMsg.Dock = DockStyle.Fill;
            this.lblMsg.TextAlign = ContentAlignment.MiddleLeft;
            this.lblMsg.Name = "lblMsg";

            this.lblLoginState.Dock = DockStyle.Right;
            this.lblLoginState.Width = 400;
            this.lblLoginState.TextAlign = ContentAlignment.MiddleRight;
            this.lblLoginState.Name = "lblLoginState";
            this.lblLoginState.Text = "Not logged in";

            this.Controls.Add(this.lblMsg);
            this.Controls.Add(this.lblLoginState);
            this.Name = "ucSourceHeader";
            this.Size = new Size(600, 26);
            this.ResumeLayout(false);
        }
    }
}
