/*
 * Modal dialog for editing a telecommand filter. Setting Filter copies a TcFilter's name,
 * verification-status letters and optional command-name StringFilter into the controls. Clicking
 * OK writes the controls back into that same object. While a new filter is being created, the name
 * is checked on every change against ExistingFilterNames, and OK stays disabled until the check
 * passes.
 */
namespace GALNONIX.TMPropagator.TelecommandDisplay 
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;
	using GALNONIX.TMPropagator.Controls.Filters;

	public class frmTcFilter : Form, IPacketFilterDialog
	{
		/// <summary>
		/// Must be non-null before a new filter's name is validated; the new name is compared
		/// against these case-insensitively.
		/// </summary>
		public string[] ExistingFilterNames { get; set; }
		/// <summary>
		/// When true, the name box is disabled and ValidateName returns at once, so the name cannot
		/// change.
		/// </summary>
		public bool IsEditing { get; set; }

		/// <summary>
		/// Holds the same reference the caller passed in, so clicking OK edits the caller's
		/// TcFilter in place.
		/// </summary>
		private TcFilter _filter;

		private System.ComponentModel.IContainer components = null;

		public frmTcFilter ()
		{
			InitializeComponent();

			this.txtName.Validating += new System.ComponentModel.CancelEventHandler (this.ValidateName);
			// Form.Validate runs validation for the focused control, so ValidateName reruns on
			// every keystroke and the error label and OK button follow the text as it is typed.
			this.txtName.TextChanged += new System.EventHandler (this.OnTextChanged);
			this.txtName.Validated += new System.EventHandler (this.OnNameValidated);
			this.Activated += new System.EventHandler (this.OnActivated);
		}

		/// <summary>
		/// Activated fires on each activation. For a new filter, validating here disables OK right
		/// away while the name is still empty.
		/// </summary>
		private void OnActivated (object sender, System.EventArgs ea) 
		{
			if (this.IsEditing) {
				this.txtName.Enabled = false;
				this.btnOK.Focus ();
			} else {
				this.txtName.Focus ();
				this.Validate ();
			}
		}

		/// <summary>
		/// Setting ea.Cancel keeps focus in the name box, and Validated is then not raised, so OK
		/// stays disabled. For example, with "Pass" already existing, typing "pass" gives
		/// String.Compare(..., true) == 0, which shows the duplicate message.
		/// </summary>
		private void ValidateName (object sender, System.ComponentModel.CancelEventArgs ea) 
		{
			// Cleared first so that a message from an earlier check does not remain once the name
			// is fixed.
			this.lblValidationError.Text = string.Empty;
			if (this.IsEditing) {
				return;
			}

			if (String.IsNullOrEmpty (txtName.Text)) {
				btnOK.Enabled = false;
				lblValidationError.Text = "Name must be entered and must be unique!";
				ea.Cancel = true;
			}

			// Runs even after the empty case. A later duplicate match replaces the empty-name
			// message.
			foreach (string name in this.ExistingFilterNames) {
				if (String.Compare (name, this.txtName.Text, true) == 0) {
					this.btnOK.Enabled = false;
					this.lblValidationError.Text = "A filter with this name already exists!";
					ea.Cancel = true;
					break;
				}
			}
		}
	
		private void OnTextChanged (object sender, System.EventArgs ea) 
		{
			this.Validate ();
		}

		/// <summary>
		/// Raised only when Validating was not cancelled, which makes this the only place that
		/// turns OK back on after an error.
		/// </summary>
		private void OnNameValidated (object sender, System.EventArgs ea) 
		{
			btnOK.Enabled = true;
		}

		public PacketFilter Filter 
		{
			get {
				return _filter;
			}
			set {
				// A null value or any filter that is not a TcFilter is replaced by a fresh
				// TcFilter, and OK starts disabled until a valid name is entered.
				_filter = value as TcFilter;
				if (_filter == null) {
					_filter = new TcFilter ();
					btnOK.Enabled = false;
					txtName.Focus ();
				} 
				
				this.txtName.Text = _filter.Name;
			    // Each box is checked if its letter appears anywhere in the status string, so the
			    // order of the letters does not matter when reading.
			    chkA.Checked = _filter.VerificationStatus.Contains("A");   
			    chkC.Checked = _filter.VerificationStatus.Contains("C");   
			    chkE.Checked = _filter.VerificationStatus.Contains("E");   
			    chkF.Checked = _filter.VerificationStatus.Contains("F");   
			    chkI.Checked = _filter.VerificationStatus.Contains("I");   
			    chkN.Checked = _filter.VerificationStatus.Contains("N");   
			    chkP.Checked = _filter.VerificationStatus.Contains("P");   
			    chkS.Checked = _filter.VerificationStatus.Contains("S");   
			    chkT.Checked = _filter.VerificationStatus.Contains("T");
			    chkU.Checked = _filter.VerificationStatus.Contains("U");
			    chkV.Checked = _filter.VerificationStatus.Contains("V");
			    chkX.Checked = _filter.VerificationStatus.Contains("X");
				// With no command-name filter, the text box, radios and exclude box keep their
				// current values, which the designer sets to empty text and Contains.
				if (_filter.CommandNameFilter != null) 
				{
					txtCommandName.Text = _filter.CommandNameFilter.Text;
					chkExcludeMatches.Checked = !_filter.CommandNameFilter.PassOnMatch;
					this.radioContains.Checked = _filter.CommandNameFilter.StringFilterType == StringFilterType.Contains;
					this.radioStartsWith.Checked = _filter.CommandNameFilter.StringFilterType == StringFilterType.StartsWith;
					this.radioEndsWith.Checked = _filter.CommandNameFilter.StringFilterType == StringFilterType.EndsWith;
					this.radioExactMatch.Checked = _filter.CommandNameFilter.StringFilterType == StringFilterType.ExactMatch;
					this.radioRegex.Checked = _filter.CommandNameFilter.StringFilterType == StringFilterType.Regex;
				}				
			}
		}

		/// <summary>
		/// After this handler runs, the button's DialogResult of OK closes the dialog.
		/// </summary>
		private void btnOK_Click(object sender, System.EventArgs e)
		{
			_filter.Name = this.txtName.Text;

			// Rebuilt in a fixed letter order. For example, ticking Fail and Success gives "FS".
			_filter.VerificationStatus = string.Empty;

		    if (this.chkA.Checked) { _filter.VerificationStatus += "A"; }
		    if (this.chkC.Checked) { _filter.VerificationStatus += "C"; }
		    if (this.chkE.Checked) { _filter.VerificationStatus += "E"; }
		    if (this.chkF.Checked) { _filter.VerificationStatus += "F"; }
		    if (this.chkI.Checked) { _filter.VerificationStatus += "I"; }
		    if (this.chkN.Checked) { _filter.VerificationStatus += "N"; }
		    if (this.chkP.Checked) { _filter.VerificationStatus += "P"; }
		    if (this.chkS.Checked) { _filter.VerificationStatus += "S"; }
		    if (this.chkT.Checked) { _filter.VerificationStatus += "T"; }
		    if (this.chkU.Checked) { _filter.VerificationStatus += "U"; }
		    if (this.chkV.Checked) { _filter.VerificationStatus += "V"; }
		    if (this.chkX.Checked) { _filter.VerificationStatus += "X"; }

			// An empty command text drops the whole StringFilter, so the match type and the
			// exclude box are discarded. Otherwise a new StringFilter replaces the old one.
			if (string.IsNullOrEmpty(this.txtCommandName.Text)) 
				_filter.CommandNameFilter = null;
			else 
			{
				_filter.CommandNameFilter = new StringFilter () {Text = txtCommandName.Text};
				// Exclude matches inverts PassOnMatch, which mirrors how the setter reads it.
				_filter.CommandNameFilter.PassOnMatch = !this.chkExcludeMatches.Checked;
				if (this.radioContains.Checked) _filter.CommandNameFilter.StringFilterType = StringFilterType.Contains;
				if (this.radioStartsWith.Checked) _filter.CommandNameFilter.StringFilterType = StringFilterType.StartsWith;
				if (this.radioEndsWith.Checked) _filter.CommandNameFilter.StringFilterType = StringFilterType.EndsWith;
				if (this.radioExactMatch.Checked) _filter.CommandNameFilter.StringFilterType = StringFilterType.ExactMatch;
				if (this.radioRegex.Checked) _filter.CommandNameFilter.StringFilterType = StringFilterType.Regex;
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// This method is required for Windows Form Designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent()
		{
		    this.groupBox1 = new System.Windows.Forms.GroupBox();
		    this.chkT = new System.Windows.Forms.CheckBox();
		    this.chkU = new System.Windows.Forms.CheckBox();
		    this.chkN = new System.Windows.Forms.CheckBox();
		    this.chkF = new System.Windows.Forms.CheckBox();
		    this.btnOK = new System.Windows.Forms.Button();
		    this.btnCancel = new System.Windows.Forms.Button();
		    this.groupBox3 = new System.Windows.Forms.GroupBox();
		    this.chkExcludeMatches = new System.Windows.Forms.CheckBox();
		    this.radioRegex = new System.Windows.Forms.RadioButton();
		    this.radioExactMatch = new System.Windows.Forms.RadioButton();
		    this.radioEndsWith = new System.Windows.Forms.RadioButton();
		    this.radioStartsWith = new System.Windows.Forms.RadioButton();
		    this.radioContains = new System.Windows.Forms.RadioButton();
		    this.txtCommandName = new System.Windows.Forms.TextBox();
		    this.label1 = new System.Windows.Forms.Label();
		    this.txtName = new System.Windows.Forms.TextBox();
		    this.lblValidationError = new System.Windows.Forms.Label();
		    this.chkP = new System.Windows.Forms.CheckBox();
		    this.chkI = new System.Windows.Forms.CheckBox();
		    this.chkX = new System.Windows.Forms.CheckBox();
		    this.chkE = new System.Windows.Forms.CheckBox();
		    this.chkC = new System.Windows.Forms.CheckBox();
		    this.chkA = new System.Windows.Forms.CheckBox();
		    this.chkV = new System.Windows.Forms.CheckBox();
		    this.chkS = new System.Windows.Forms.CheckBox();
		    this.groupBox1.SuspendLayout();
		    this.groupBox3.SuspendLayout();
		    this.SuspendLayout();
		    // 
		    // groupBox1
		    // 
		    this.groupBox1.Controls.Add(this.chkC);
		    this.groupBox1.Controls.Add(this.chkE);
		    this.groupBox1.Controls.Add(this.chkS);
		    this.groupBox1.Controls.Add(this.chkV);
		    this.groupBox1.Controls.Add(this.chkA);
		    this.groupBox1.Controls.Add(this.chkX);
		    this.groupBox1.Controls.Add(this.chkI);
		    this.groupBox1.Controls.Add(this.chkP);
		    this.groupBox1.Controls.Add(this.chkT);
		    this.groupBox1.Controls.Add(this.chkU);
		    this.groupBox1.Controls.Add(this.chkN);
		    this.groupBox1.Controls.Add(this.chkF);
		    this.groupBox1.Location = new System.Drawing.Point(12, 206);
		    this.groupBox1.Name = "groupBox1";
		    this.groupBox1.Size = new System.Drawing.Size(412, 121);
		    this.groupBox1.TabIndex = 0;
		    this.groupBox1.TabStop = false;
		    this.groupBox1.Text = "Verification Status";
		    // 
		    // chkT
		    // 
		    this.chkT.AutoSize = true;
		    this.chkT.Location = new System.Drawing.Point(31, 44);
		    this.chkT.Name = "chkT";
		    this.chkT.Size = new System.Drawing.Size(67, 17);
		    this.chkT.TabIndex = 0;
		    this.chkT.Text = "Time-out";
		    this.chkT.UseVisualStyleBackColor = true;
		    // 
		    // chkU
		    // 
		    this.chkU.AutoSize = true;
		    this.chkU.Location = new System.Drawing.Point(293, 21);
		    this.chkU.Name = "chkU";
		    this.chkU.Size = new System.Drawing.Size(74, 17);
		    this.chkU.TabIndex = 0;
		    this.chkU.Text = "Unverified";
		    this.chkU.UseVisualStyleBackColor = true;
		    // 
		    // chkN
		    // 
		    this.chkN.AutoSize = true;
		    this.chkN.Location = new System.Drawing.Point(167, 21);
		    this.chkN.Name = "chkN";
		    this.chkN.Size = new System.Drawing.Size(88, 17);
		    this.chkN.TabIndex = 0;
		    this.chkN.Text = "Uncertain fail";
		    this.chkN.UseVisualStyleBackColor = true;
		    // 
		    // chkF
		    // 
		    this.chkF.AutoSize = true;
		    this.chkF.Location = new System.Drawing.Point(32, 21);
		    this.chkF.Name = "chkF";
		    this.chkF.Size = new System.Drawing.Size(42, 17);
		    this.chkF.TabIndex = 0;
		    this.chkF.Text = "Fail";
		    this.chkF.UseVisualStyleBackColor = true;
		    // 
		    // btnOK
		    // 
		    this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
		    this.btnOK.Location = new System.Drawing.Point(470, 23);
		    this.btnOK.Name = "btnOK";
		    this.btnOK.Size = new System.Drawing.Size(75, 23);
		    this.btnOK.TabIndex = 1;
		    this.btnOK.Text = "OK";
		    this.btnOK.UseVisualStyleBackColor = true;
		    this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
		    // 
		    // btnCancel
		    // 
		    this.btnCancel.CausesValidation = false;
		    this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
		    this.btnCancel.Location = new System.Drawing.Point(470, 63);
		    this.btnCancel.Name = "btnCancel";
		    this.btnCancel.Size = new System.Drawing.Size(75, 23);
		    this.btnCancel.TabIndex = 1;
		    this.btnCancel.Text = "Cancel";
		    this.btnCancel.UseVisualStyleBackColor = true;
		    // 
		    // groupBox3
		    // 
		    this.groupBox3.Controls.Add(this.chkExcludeMatches);
		    this.groupBox3.Controls.Add(this.radioRegex);
		    this.groupBox3.Controls.Add(this.radioExactMatch);
		    this.groupBox3.Controls.Add(this.radioEndsWith);
		    this.groupBox3.Controls.Add(this.radioStartsWith);
		    this.groupBox3.Controls.Add(this.radioContains);
		    this.groupBox3.Controls.Add(this.txtCommandName);
		    this.groupBox3.Location = new System.Drawing.Point(12, 76);
		    this.groupBox3.Name = "groupBox3";
		    this.groupBox3.Size = new System.Drawing.Size(412, 113);
		    this.groupBox3.TabIndex = 3;
		    this.groupBox3.TabStop = false;
		    this.groupBox3.Text = "Command Name / ID";
		    // 
		    // chkExcludeMatches
		    // 
		    this.chkExcludeMatches.AutoSize = true;
		    this.chkExcludeMatches.Location = new System.Drawing.Point(32, 90);
		    this.chkExcludeMatches.Name = "chkExcludeMatches";
		    this.chkExcludeMatches.Size = new System.Drawing.Size(107, 17);
		    this.chkExcludeMatches.TabIndex = 2;
		    this.chkExcludeMatches.Text = "Exclude matches";
		    this.chkExcludeMatches.UseVisualStyleBackColor = true;
		    // 
		    // radioRegex
		    // 
		    this.radioRegex.AutoSize = true;
		    this.radioRegex.Location = new System.Drawing.Point(351, 56);
		    this.radioRegex.Name = "radioRegex";
		    this.radioRegex.Size = new System.Drawing.Size(56, 17);
		    this.radioRegex.TabIndex = 1;
		    this.radioRegex.Text = "Regex";
		    this.radioRegex.UseVisualStyleBackColor = true;
		    // 
		    // radioExactMatch
		    // 
		    this.radioExactMatch.AutoSize = true;
		    this.radioExactMatch.Location = new System.Drawing.Point(261, 56);
		    this.radioExactMatch.Name = "radioExactMatch";
		    this.radioExactMatch.Size = new System.Drawing.Size(84, 17);
		    this.radioExactMatch.TabIndex = 1;
		    this.radioExactMatch.Text = "Exact match";
		    this.radioExactMatch.UseVisualStyleBackColor = true;
		    // 
		    // radioEndsWith
		    // 
		    this.radioEndsWith.AutoSize = true;
		    this.radioEndsWith.Location = new System.Drawing.Point(184, 56);
		    this.radioEndsWith.Name = "radioEndsWith";
		    this.radioEndsWith.Size = new System.Drawing.Size(71, 17);
		    this.radioEndsWith.TabIndex = 1;
		    this.radioEndsWith.Text = "Ends with";
		    this.radioEndsWith.UseVisualStyleBackColor = true;
		    // 
		    // radioStartsWith
		    // 
		    this.radioStartsWith.AutoSize = true;
		    this.radioStartsWith.Location = new System.Drawing.Point(104, 57);
		    this.radioStartsWith.Name = "radioStartsWith";
		    this.radioStartsWith.Size = new System.Drawing.Size(74, 17);
		    this.radioStartsWith.TabIndex = 1;
		    this.radioStartsWith.Text = "Starts with";
		    this.radioStartsWith.UseVisualStyleBackColor = true;
		    // 
		    // radioContains
		    // 
		    this.radioContains.AutoSize = true;
		    this.radioContains.Checked = true;
		    this.radioContains.Location = new System.Drawing.Point(32, 57);
		    this.radioContains.Name = "radioContains";
		    this.radioContains.Size = new System.Drawing.Size(66, 17);
		    this.radioContains.TabIndex = 1;
		    this.radioContains.TabStop = true;
		    this.radioContains.Text = "Contains";
		    this.radioContains.UseVisualStyleBackColor = true;
		    // 
		    // txtCommandName
		    // 
		    this.txtCommandName.Location = new System.Drawing.Point(32, 30);
		    this.txtCommandName.Name = "txtCommandName";
		    this.txtCommandName.Size = new System.Drawing.Size(374, 20);
		    this.txtCommandName.TabIndex = 0;
		    // 
		    // label1
		    // 
		    this.label1.AutoSize = true;
		    this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		    this.label1.Location = new System.Drawing.Point(22, 23);
		    this.label1.Name = "label1";
		    this.label1.Size = new System.Drawing.Size(90, 20);
		    this.label1.TabIndex = 4;
		    this.label1.Text = "Filter Name";
		    // 
		    // txtName
		    // 
		    this.txtName.Location = new System.Drawing.Point(118, 22);
		    this.txtName.Name = "txtName";
		    this.txtName.Size = new System.Drawing.Size(300, 20);
		    this.txtName.TabIndex = 5;
		    // 
		    // lblValidationError
		    // 
		    this.lblValidationError.AutoSize = true;
		    this.lblValidationError.ForeColor = System.Drawing.Color.Red;
		    this.lblValidationError.Location = new System.Drawing.Point(77, 45);
		    this.lblValidationError.Name = "lblValidationError";
		    this.lblValidationError.Size = new System.Drawing.Size(0, 13);
		    this.lblValidationError.TabIndex = 6;
		    // 
		    // chkP
		    // 
		    this.chkP.AutoSize = true;
		    this.chkP.Location = new System.Drawing.Point(167, 44);
		    this.chkP.Name = "chkP";
		    this.chkP.Size = new System.Drawing.Size(65, 17);
		    this.chkP.TabIndex = 0;
		    this.chkP.Text = "Pending";
		    this.chkP.UseVisualStyleBackColor = true;
		    // 
		    // chkI
		    // 
		    this.chkI.AutoSize = true;
		    this.chkI.Location = new System.Drawing.Point(293, 44);
		    this.chkI.Name = "chkI";
		    this.chkI.Size = new System.Drawing.Size(43, 17);
		    this.chkI.TabIndex = 0;
		    this.chkI.Text = "Idle";
		    this.chkI.UseVisualStyleBackColor = true;
		    // 
		    // chkX
		    // 
		    this.chkX.AutoSize = true;
		    this.chkX.Location = new System.Drawing.Point(32, 67);
		    this.chkX.Name = "chkX";
		    this.chkX.Size = new System.Drawing.Size(72, 17);
		    this.chkX.TabIndex = 0;
		    this.chkX.Text = "Unknown";
		    this.chkX.UseVisualStyleBackColor = true;
		    // 
		    // chkE
		    // 
		    this.chkE.AutoSize = true;
		    this.chkE.Location = new System.Drawing.Point(167, 67);
		    this.chkE.Name = "chkE";
		    this.chkE.Size = new System.Drawing.Size(83, 17);
		    this.chkE.TabIndex = 0;
		    this.chkE.Text = "Superseded";
		    this.chkE.UseVisualStyleBackColor = true;
		    // 
		    // chkC
		    // 
		    this.chkC.AutoSize = true;
		    this.chkC.Location = new System.Drawing.Point(293, 67);
		    this.chkC.Name = "chkC";
		    this.chkC.Size = new System.Drawing.Size(66, 17);
		    this.chkC.TabIndex = 0;
		    this.chkC.Text = "Affected";
		    this.chkC.UseVisualStyleBackColor = true;
		    // 
		    // chkA
		    // 
		    this.chkA.AutoSize = true;
		    this.chkA.Location = new System.Drawing.Point(32, 90);
		    this.chkA.Name = "chkA";
		    this.chkA.Size = new System.Drawing.Size(106, 17);
		    this.chkA.TabIndex = 0;
		    this.chkA.Text = "Assumed passed";
		    this.chkA.UseVisualStyleBackColor = true;
		    // 
		    // chkV
		    // 
		    this.chkV.AutoSize = true;
		    this.chkV.Location = new System.Drawing.Point(167, 90);
		    this.chkV.Name = "chkV";
		    this.chkV.Size = new System.Drawing.Size(114, 17);
		    this.chkV.TabIndex = 0;
		    this.chkV.Text = "Uncertain success";
		    this.chkV.UseVisualStyleBackColor = true;
		    // 
		    // chkS
		    // 
		    this.chkS.AutoSize = true;
		    this.chkS.Location = new System.Drawing.Point(293, 90);
		    this.chkS.Name = "chkS";
		    this.chkS.Size = new System.Drawing.Size(67, 17);
		    this.chkS.TabIndex = 0;
		    this.chkS.Text = "Success";
		    this.chkS.UseVisualStyleBackColor = true;
		    // 
		    // frmTcFilter
		    // 
		    this.AcceptButton = this.btnOK;
		    this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		    this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		    this.CancelButton = this.btnCancel;
		    this.ClientSize = new System.Drawing.Size(571, 349);
		    this.Controls.Add(this.lblValidationError);
		    this.Controls.Add(this.txtName);
		    this.Controls.Add(this.label1);
		    this.Controls.Add(this.groupBox3);
		    this.Controls.Add(this.btnCancel);
		    this.Controls.Add(this.btnOK);
		    this.Controls.Add(this.groupBox1);
		    this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
		    this.Name = "frmTcFilter";
		    this.Text = "Telecommand History Filter";
		    this.groupBox1.ResumeLayout(false);
		    this.groupBox1.PerformLayout();
		    this.groupBox3.ResumeLayout(false);
		    this.groupBox3.PerformLayout();
		    this.ResumeLayout(false);
		    this.PerformLayout();
		}
		#endregion

		/// <summary>
		/// Each chk field stands for the status letter in its name. For example, chkT is the letter
		/// T, labelled Time-out.
		/// </summary>
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.CheckBox chkT;
		private System.Windows.Forms.CheckBox chkU;
		private System.Windows.Forms.CheckBox chkN;
		private System.Windows.Forms.CheckBox chkF;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.TextBox txtCommandName;
		private System.Windows.Forms.RadioButton radioRegex;
		private System.Windows.Forms.RadioButton radioExactMatch;
		private System.Windows.Forms.RadioButton radioEndsWith;
		private System.Windows.Forms.RadioButton radioStartsWith;
		private System.Windows.Forms.RadioButton radioContains;
		private System.Windows.Forms.CheckBox chkExcludeMatches;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox txtName;
		private System.Windows.Forms.Label lblValidationError;
		private System.Windows.Forms.CheckBox chkC;
		private System.Windows.Forms.CheckBox chkE;
		private System.Windows.Forms.CheckBox chkS;
		private System.Windows.Forms.CheckBox chkV;
		private System.Windows.Forms.CheckBox chkA;
		private System.Windows.Forms.CheckBox chkX;
		private System.Windows.Forms.CheckBox chkI;
		private System.Windows.Forms.CheckBox chkP;
	}
}
