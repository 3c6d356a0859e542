/*
 * Modal editor for a StringMappingTable. Setting Table copies each string and its numeric value
 * into a BindingList that the grid is bound to, so edits change only those copies. OK builds a
 * fresh table from the list and replaces Table with it, while Cancel closes without touching the
 * given table.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace GALNONIX.TMPropagator
{
    /// <summary>
    /// Dialog that edits a StringMappingTable: one grid row per state string with its numeric
    /// value. OK makes a new table from the rows; Cancel leaves Table as it was given.
    /// </summary>
    public class frmStringMappingTableEditor : Form
    {
        private StringMappingTable mTable;
        /// <summary>
        /// The grid's rows and this list are the same data; the columns bind to StateString and
        /// NumericValue through DataPropertyName.
        /// </summary>
        private BindingList<StringMappingTableEntry> mEntries = new BindingList<StringMappingTableEntry>();
        internal DataGridView grdEntries;
        internal Button btnOK;
        internal Button btnCancel;

        public frmStringMappingTableEditor()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.grdEntries = new DataGridView();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();

            this.grdEntries.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.grdEntries.Location = new System.Drawing.Point(8, 8);
            this.grdEntries.Size = new System.Drawing.Size(304, 216);
            this.grdEntries.AutoGenerateColumns = false;
            this.grdEntries.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            DataGridViewTextBoxColumn colString = new DataGridViewTextBoxColumn();
            colString.HeaderText = "State string";
            colString.DataPropertyName = "StateString";
            DataGridViewTextBoxColumn colValue = new DataGridViewTextBoxColumn();
            colValue.HeaderText = "Numeric value";
            colValue.DataPropertyName = "NumericValue";
            this.grdEntries.Columns.Add(colString);
            this.grdEntries.Columns.Add(colValue);
            this.grdEntries.DataSource = mEntries;

            this.btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnOK.Location = new System.Drawing.Point(156, 232);
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.Text = "OK";
            this.btnOK.Click += new EventHandler(btnOK_Click);

            this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(237, 232);
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.Text = "Cancel";

            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(320, 263);
            this.Controls.Add(this.grdEntries);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "String mapping table";
            this.ResumeLayout(false);
        }

        /// <summary>
        /// The table edited; null gives an empty grid. After OK it is a new table with the rows'
        /// mappings.
        /// </summary>
        public StringMappingTable Table
        {
            get { return mTable; }
            set
            {
                mTable = value;
                mEntries.Clear();
                if (mTable != null)
                {
                    foreach (string stateString in mTable.GetStrings)
                    {
                        StringMappingTableEntry entry = new StringMappingTableEntry();
                        entry.StateString = stateString;
                        entry.NumericValue = mTable.GetNumericValue(stateString);
                        mEntries.Add(entry);
                    }
                }
            }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // A cell still being edited is committed to its entry first, so the last value typed
            // is not lost.
            grdEntries.EndEdit();
            StringMappingTable table = new StringMappingTable();
            foreach (StringMappingTableEntry entry in mEntries)
            {
                // Rows left without a state string are dropped.
                if (!string.IsNullOrEmpty(entry.StateString))
                    table.AddMapping(entry.StateString, entry.NumericValue);
            }
            mTable = table;
            // OK has no DialogResult of its own, so setting it here is what closes the modal
            // dialog, once the new table is in place.
            DialogResult = DialogResult.OK;
        }
    }
}
