using System;
using System.Drawing;
using System.Windows.Forms;

namespace GALNONIX.TMPropagator
{
    /// <summary>
    /// Shows the logo of the selected entity at the right of the source header page.
    /// </summary>
    public class ucEPSLogo : UserControl
    {
        public PictureBox PictureBox1;

        public ucEPSLogo()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.PictureBox1 = new PictureBox();
            this.SuspendLayout();

            this.PictureBox1.Dock = DockStyle.Fill;
            this.PictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
            this.PictureBox1.Name = "PictureBox1";

            this.Controls.Add(this.PictureBox1);
            this.Name = "ucEPSLogo";
            this.Size = new Size(120, 60);
            this.ResumeLayout(false);
        }
    }
}
