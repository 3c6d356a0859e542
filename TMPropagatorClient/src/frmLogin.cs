/*
 * Login dialog whose caller sets DataSource to fill the entity list, shows the form modally and,
 * after OK, reads the public text boxes and the combo's selected EntityDef. OK and Cancel carry
 * dialog results and are also the accept and cancel buttons, so Enter and Escape close the dialog
 * with the same results.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GALNONIX.TMPropagator
{
    /// <summary>
    /// Login dialog: user name, password and the entity to work with. The entities are those of
    /// the data source.
    /// </summary>
    public class frmLogin : Form
    {
        private Label lblUsername;
        private Label lblPassword;
        private Label lblEntity;
        public TextBox txtUsername;
        public TextBox txtPassword;
        public ComboBox comboEntities;
        private Button btnOK;
        private Button btnCancel;

        private ORSFDataSource mDataSource;

        public frmLogin()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fills the entity list from the data source and selects the first entity.
        /// </summary>
        public ORSFDataSource DataSource
        {
            get { return mDataSource; }
            set
            {
                mDataSource = value;
                comboEntities.Items.Clear();
                // The list holds whole EntityDef objects, so SelectedItem returns the EntityDef
                // itself, and the Format handler supplies the visible text.
                foreach (EntityDef entDef in mDataSource.GetEntityDefs())
                    comboEntities.Items.Add(entDef);
                // An empty list leaves no selection, so SelectedItem stays null.
                if (comboEntities.Items.Count > 0)
                    comboEntities.SelectedIndex = 0;
            }
        }

        // The items are EntityDefs; the list shows their names.
        private void comboEntities_Format(object sender, ListControlConvertEventArgs e)
        {
            e.Value = ((EntityDef)e.ListItem).name;
        }

        // With a user name already filled in, the password is what is left to type.
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (txtUsername.Text.Length > 0)
                txtPassword.Focus();
        }

        private void InitializeComponent()
        {
            this.lblUsername = new Label();
            this.lblPassword = new Label();
            this.lblEntity = new Label();
            this.txtUsername = new TextBox();
            this.txtPassword = new TextBox();
            this.comboEntities = new ComboBox();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();

            this.lblUsername.Location = new Point(12, 15);
            this.lblUsername.Size = new Size(70, 20);
            this.lblUsername.Text = "Username";

            this.txtUsername.Location = new Point(90, 12);
            this.txtUsername.Size = new Size(180, 20);
            this.txtUsername.Name = "txtUsername";
            this.txtUsername.TabIndex = 0;

            this.lblPassword.Location = new Point(12, 41);
            this.lblPassword.Size = new Size(70, 20);
            this.lblPassword.Text = "Password";

            this.txtPassword.Location = new Point(90, 38);
            this.txtPassword.Size = new Size(180, 20);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            this.txtPassword.TabIndex = 1;

            this.lblEntity.Location = new Point(12, 67);
            this.lblEntity.Size = new Size(70, 20);
            this.lblEntity.Text = "Entity";

            this.comboEntities.Location = new Point(90, 64);
            this.comboEntities.Size = new Size(180, 21);
            this.comboEntities.Name = "comboEntities";
            this.comboEntities.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboEntities.FormattingEnabled = true;
            this.comboEntities.Format += new ListControlConvertEventHandler(this.comboEntities_Format);
            this.comboEntities.TabIndex = 2;

            this.btnOK.Location = new Point(114, 98);
            this.btnOK.Size = new Size(75, 23);
            this.btnOK.Name = "btnOK";
            this.btnOK.Text = "OK";
            this.btnOK.DialogResult = DialogResult.OK;
            this.btnOK.TabIndex = 3;

            this.btnCancel.Location = new Point(195, 98);
            this.btnCancel.Size = new Size(75, 23);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Text = "Cancel";
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.TabIndex = 4;

            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(284, 133);
            this.Controls.Add(this.lblUsername);
            this.Controls.Add(this.txtUsername);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.lblEntity);
            this.Controls.Add(this.comboEntities);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.Name = "frmLogin";
            this.Text = "Login";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
