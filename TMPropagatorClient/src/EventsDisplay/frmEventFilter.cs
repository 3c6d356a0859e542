/*
 * Dialog that edits an on-board event filter. Setting Filter copies the filter into the controls,
 * and OK copies the controls back into the same object, so the caller's filter is changed in
 * place. Name checks run on the Validating event of the name box: a failed check disables OK, and
 * OnNameValidated enables it again once a check passes. The caller sets ExistingFilterNames and
 * IsEditing before the form is shown.
 */
namespace GALNONIX.TMPropagator.EventsDisplay
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;
	using GALNONIX.TMPropagator.Controls.Filters;
	using GALNONIX.TMPropagator.OnBoardEvents;

	/// <summary>
	/// Edits an on-board event filter: its name, the severities that pass, a message text filter
	/// and event ID ranges. The name checks are those of the telecommand filter dialog.
	/// </summary>
	public class frmEventFilter : Form, IPacketFilterDialog
	{
		/// <summary>
		/// Must not be null for a new filter: ValidateName loops over it, and a null array would
		/// throw there.
		/// </summary>
		public string[] ExistingFilterNames { get; set; }
		public bool IsEditing { get; set; }

		/// <summary>
		/// Holds the caller's own object when an EventFilter was passed in, not a copy.
		/// </summary>
		private EventFilter _filter;

		private System.ComponentModel.IContainer components = null;

		public frmEventFilter ()
		{
			InitializeComponent();

			// Every edit of the name re-runs validation, so the OK state follows the text as it is
			// typed.
			this.txtName.Validating += new System.ComponentModel.CancelEventHandler (this.ValidateName);
			this.txtName.TextChanged += new System.EventHandler (this.OnTextChanged);
			this.txtName.Validated += new System.EventHandler (this.OnNameValidated);
			this.Activated += new System.EventHandler (this.OnActivated);
		}

		/// <summary>
		/// Editing locks the name; a new filter is validated at once so OK starts disabled while
		/// the name is empty.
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
		/// Leaves OK disabled and cancels the focus change when the name is empty or matches an
		/// existing name (ignoring case). Edit mode skips both checks.
		/// </summary>
		private void ValidateName (object sender, System.ComponentModel.CancelEventArgs ea)
		{
			this.lblValidationError.Text = string.Empty;
			if (this.IsEditing) {
				return;
			}

			// An empty name does not return early, so the duplicate loop still runs and its
			// message can replace this one.
			if (String.IsNullOrEmpty (txtName.Text)) {
				btnOK.Enabled = false;
				lblValidationError.Text = "Name must be entered and must be unique!";
				ea.Cancel = true;
			}

			foreach (string name in this.ExistingFilterNames) {
				// The comparison ignores case, so "Alarms" is rejected when "alarms" exists.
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

		private void OnNameValidated (object sender, System.EventArgs ea)
		{
			// WinForms raises Validated only when no Validating handler set Cancel, so OK is
			// re-enabled just for a name that passed.
			btnOK.Enabled = true;
		}

		public PacketFilter Filter
		{
			get {
				return _filter;
			}
			// A null or non-EventFilter value is replaced by a new EventFilter (all severities), and
			// OK stays disabled until a valid name is entered.
			set {
				_filter = value as EventFilter;
				if (_filter == null) {
					_filter = new EventFilter ();
					btnOK.Enabled = false;
					txtName.Focus ();
				}

				this.txtName.Text = _filter.Name;
				chkNorm.Checked = (_filter.SeverityFlags & Severity.NORM) != 0;
				chkWarn.Checked = (_filter.SeverityFlags & Severity.WARN) != 0;
				chkError.Checked = (_filter.SeverityFlags & Severity.ERROR) != 0;
				chkAlarm.Checked = (_filter.SeverityFlags & Severity.ALARM) != 0;
				// When there is no text filter or no ID filter, the related controls keep their
				// designer defaults, such as Contains being checked.
				if (_filter.StringFilter != null)
				{
					txtMessage.Text = _filter.StringFilter.Text;
					chkExcludeMatches.Checked = !_filter.StringFilter.PassOnMatch;
					this.radioContains.Checked = _filter.StringFilter.StringFilterType == StringFilterType.Contains;
					this.radioStartsWith.Checked = _filter.StringFilter.StringFilterType == StringFilterType.StartsWith;
					this.radioEndsWith.Checked = _filter.StringFilter.StringFilterType == StringFilterType.EndsWith;
					this.radioExactMatch.Checked = _filter.StringFilter.StringFilterType == StringFilterType.ExactMatch;
					this.radioRegex.Checked = _filter.StringFilter.StringFilterType == StringFilterType.Regex;
				}
				if (_filter.EvIdFilter != null)
				{
					txtEvIds.Text = _filter.EvIdFilter.RangesToString ();
					chkExcludeEvIds.Checked = !_filter.EvIdFilter.PassOnMatch;
				}
			}
		}

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			// The ranges are read first: text that is not a list of numbers and ranges ("1-5, 9")
			// keeps the dialog open and the filter unchanged.
			IntegerFilter evIdFilter = null;
			// An empty ID box means no ID filtering, stored as null.
			if (!string.IsNullOrEmpty(this.txtEvIds.Text))
			{
				evIdFilter = new IntegerFilter () {PassOnMatch = !this.chkExcludeEvIds.Checked};
				try
				{
					evIdFilter.ParseRanges(this.txtEvIds.Text);
				}
				catch (FormatException)
				{
					this.lblValidationError.Text = "Event IDs must be numbers or ranges, e.g. 1-5, 9";
					// Setting None overrides the OK button's DialogResult, so the form does not
					// close.
					this.DialogResult = DialogResult.None;
					return;
				}
			}

			_filter.Name = this.txtName.Text;

			// Severities are rebuilt from zero, so a filter with no box checked ends up with no
			// severity flags.
			_filter.SeverityFlags = 0;
			if (this.chkNorm.Checked) { _filter.SeverityFlags |= Severity.NORM; }
			if (this.chkWarn.Checked) { _filter.SeverityFlags |= Severity.WARN; }
			if (this.chkError.Checked) { _filter.SeverityFlags |= Severity.ERROR; }
			if (this.chkAlarm.Checked) { _filter.SeverityFlags |= Severity.ALARM; }

			// An empty message text means no text filtering, stored as null.
			if (string.IsNullOrEmpty(this.txtMessage.Text))
				_filter.StringFilter = null;
			else
			{
				_filter.StringFilter = new StringFilter () {Text = txtMessage.Text};
				_filter.StringFilter.PassOnMatch = !this.chkExcludeMatches.Checked;
				// The radio buttons share one group box, so at most one of these assignments takes
				// effect.
				if (this.radioContains.Checked) _filter.StringFilter.StringFilterType = StringFilterType.Contains;
				if (this.radioStartsWith.Checked) _filter.StringFilter.StringFilterType = StringFilterType.StartsWith;
				if (this.radioEndsWith.Checked) _filter.StringFilter.StringFilterType = StringFilterType.EndsWith;
				if (this.radioExactMatch.Checked) _filter.StringFilter.StringFilterType = StringFilterType.ExactMatch;
				if (this.radioRegex.Checked) _filter.StringFilter.StringFilterType = StringFilterType.Regex;
			}

			_filter.EvIdFilter = evIdFilter;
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
		/// The check box captions differ from their field names: chkWarn shows "Info", chkError
		/// "Alert" and chkAlarm "Error". btnCancel does not cause validation, so Cancel closes the
		/// form even while the name is invalid.
		/// </summary>
		private void InitializeComponent()
		{
		    this.label1 = new System.Windows.Forms.Label();
		    this.txtName = new System.Windows.Forms.TextBox();
		    this.lblValidationError = new System.Windows.Forms.Label();
		    this.groupSeverity = new System.Windows.Forms.GroupBox();
		    this.chkNorm = new System.Windows.Forms.CheckBox();
		    this.chkWarn = new System.Windows.Forms.CheckBox();
		    this.chkError = new System.Windows.Forms.CheckBox();
		    this.chkAlarm = new System.Windows.Forms.CheckBox();
		    this.groupMessage = new System.Windows.Forms.GroupBox();
		    this.txtMessage = new System.Windows.Forms.TextBox();
		    this.radioContains = new System.Windows.Forms.RadioButton();
		    this.radioStartsWith = new System.Windows.Forms.RadioButton();
		    this.radioEndsWith = new System.Windows.Forms.RadioButton();
		    this.radioExactMatch = new System.Windows.Forms.RadioButton();
		    this.radioRegex = new System.Windows.Forms.RadioButton();
		    this.chkExcludeMatches = new System.Windows.Forms.CheckBox();
		    this.groupEvId = new System.Windows.Forms.GroupBox();
		    this.txtEvIds = new System.Windows.Forms.TextBox();
		    this.chkExcludeEvIds = new System.Windows.Forms.CheckBox();
		    this.btnOK = new System.Windows.Forms.Button();
		    this.btnCancel = new System.Windows.Forms.Button();
		    this.groupSeverity.SuspendLayout();
		    this.groupMessage.SuspendLayout();
		    this.groupEvId.SuspendLayout();
		    this.SuspendLayout();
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
		    // groupSeverity
		    //
		    this.groupSeverity.Controls.Add(this.chkNorm);
		    this.groupSeverity.Controls.Add(this.chkWarn);
		    this.groupSeverity.Controls.Add(this.chkError);
		    this.groupSeverity.Controls.Add(this.chkAlarm);
		    this.groupSeverity.Location = new System.Drawing.Point(12, 70);
		    this.groupSeverity.Name = "groupSeverity";
		    this.groupSeverity.Size = new System.Drawing.Size(412, 50);
		    this.groupSeverity.TabIndex = 0;
		    this.groupSeverity.TabStop = false;
		    this.groupSeverity.Text = "Severity";
		    //
		    // chkNorm
		    //
		    this.chkNorm.AutoSize = true;
		    this.chkNorm.Location = new System.Drawing.Point(32, 21);
		    this.chkNorm.Name = "chkNorm";
		    this.chkNorm.TabIndex = 0;
		    this.chkNorm.Text = "Normal";
		    this.chkNorm.UseVisualStyleBackColor = true;
		    //
		    // chkWarn
		    //
		    this.chkWarn.AutoSize = true;
		    this.chkWarn.Location = new System.Drawing.Point(122, 21);
		    this.chkWarn.Name = "chkWarn";
		    this.chkWarn.TabIndex = 1;
		    this.chkWarn.Text = "Info";
		    this.chkWarn.UseVisualStyleBackColor = true;
		    //
		    // chkError
		    //
		    this.chkError.AutoSize = true;
		    this.chkError.Location = new System.Drawing.Point(212, 21);
		    this.chkError.Name = "chkError";
		    this.chkError.TabIndex = 2;
		    this.chkError.Text = "Alert";
		    this.chkError.UseVisualStyleBackColor = true;
		    //
		    // chkAlarm
		    //
		    this.chkAlarm.AutoSize = true;
		    this.chkAlarm.Location = new System.Drawing.Point(302, 21);
		    this.chkAlarm.Name = "chkAlarm";
		    this.chkAlarm.TabIndex = 3;
		    this.chkAlarm.Text = "Error";
		    this.chkAlarm.UseVisualStyleBackColor = true;
		    //
		    // groupMessage
		    //
		    this.groupMessage.Controls.Add(this.chkExcludeMatches);
		    this.groupMessage.Controls.Add(this.radioRegex);
		    this.groupMessage.Controls.Add(this.radioExactMatch);
		    this.groupMessage.Controls.Add(this.radioEndsWith);
		    this.groupMessage.Controls.Add(this.radioStartsWith);
		    this.groupMessage.Controls.Add(this.radioContains);
		    this.groupMessage.Controls.Add(this.txtMessage);
		    this.groupMessage.Location = new System.Drawing.Point(12, 130);
		    this.groupMessage.Name = "groupMessage";
		    this.groupMessage.Size = new System.Drawing.Size(412, 113);
		    this.groupMessage.TabIndex = 3;
		    this.groupMessage.TabStop = false;
		    this.groupMessage.Text = "Message Text";
		    //
		    // txtMessage
		    //
		    this.txtMessage.Location = new System.Drawing.Point(32, 30);
		    this.txtMessage.Name = "txtMessage";
		    this.txtMessage.Size = new System.Drawing.Size(374, 20);
		    this.txtMessage.TabIndex = 0;
		    //
		    // radioContains
		    //
		    this.radioContains.AutoSize = true;
		    this.radioContains.Checked = true;
		    this.radioContains.Location = new System.Drawing.Point(32, 57);
		    this.radioContains.Name = "radioContains";
		    this.radioContains.TabIndex = 1;
		    this.radioContains.TabStop = true;
		    this.radioContains.Text = "Contains";
		    this.radioContains.UseVisualStyleBackColor = true;
		    //
		    // radioStartsWith
		    //
		    this.radioStartsWith.AutoSize = true;
		    this.radioStartsWith.Location = new System.Drawing.Point(104, 57);
		    this.radioStartsWith.Name = "radioStartsWith";
		    this.radioStartsWith.TabIndex = 1;
		    this.radioStartsWith.Text = "Starts with";
		    this.radioStartsWith.UseVisualStyleBackColor = true;
		    //
		    // radioEndsWith
		    //
		    this.radioEndsWith.AutoSize = true;
		    this.radioEndsWith.Location = new System.Drawing.Point(184, 57);
		    this.radioEndsWith.Name = "radioEndsWith";
		    this.radioEndsWith.TabIndex = 1;
		    this.radioEndsWith.Text = "Ends with";
		    this.radioEndsWith.UseVisualStyleBackColor = true;
		    //
		    // radioExactMatch
		    //
		    this.radioExactMatch.AutoSize = true;
		    this.radioExactMatch.Location = new System.Drawing.Point(261, 57);
		    this.radioExactMatch.Name = "radioExactMatch";
		    this.radioExactMatch.TabIndex = 1;
		    this.radioExactMatch.Text = "Exact match";
		    this.radioExactMatch.UseVisualStyleBackColor = true;
		    //
		    // radioRegex
		    //
		    this.radioRegex.AutoSize = true;
		    this.radioRegex.Location = new System.Drawing.Point(351, 57);
		    this.radioRegex.Name = "radioRegex";
		    this.radioRegex.TabIndex = 1;
		    this.radioRegex.Text = "Regex";
		    this.radioRegex.UseVisualStyleBackColor = true;
		    //
		    // chkExcludeMatches
		    //
		    this.chkExcludeMatches.AutoSize = true;
		    this.chkExcludeMatches.Location = new System.Drawing.Point(32, 90);
		    this.chkExcludeMatches.Name = "chkExcludeMatches";
		    this.chkExcludeMatches.TabIndex = 2;
		    this.chkExcludeMatches.Text = "Exclude matches";
		    this.chkExcludeMatches.UseVisualStyleBackColor = true;
		    //
		    // groupEvId
		    //
		    this.groupEvId.Controls.Add(this.txtEvIds);
		    this.groupEvId.Controls.Add(this.chkExcludeEvIds);
		    this.groupEvId.Location = new System.Drawing.Point(12, 253);
		    this.groupEvId.Name = "groupEvId";
		    this.groupEvId.Size = new System.Drawing.Size(412, 80);
		    this.groupEvId.TabIndex = 7;
		    this.groupEvId.TabStop = false;
		    this.groupEvId.Text = "Event IDs (e.g. 1-5, 9)";
		    //
		    // txtEvIds
		    //
		    this.txtEvIds.Location = new System.Drawing.Point(32, 22);
		    this.txtEvIds.Name = "txtEvIds";
		    this.txtEvIds.Size = new System.Drawing.Size(374, 20);
		    this.txtEvIds.TabIndex = 0;
		    //
		    // chkExcludeEvIds
		    //
		    this.chkExcludeEvIds.AutoSize = true;
		    this.chkExcludeEvIds.Location = new System.Drawing.Point(32, 52);
		    this.chkExcludeEvIds.Name = "chkExcludeEvIds";
		    this.chkExcludeEvIds.TabIndex = 1;
		    this.chkExcludeEvIds.Text = "Exclude these IDs";
		    this.chkExcludeEvIds.UseVisualStyleBackColor = true;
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
		    // frmEventFilter
		    //
		    this.AcceptButton = this.btnOK;
		    this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		    this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		    this.CancelButton = this.btnCancel;
		    this.ClientSize = new System.Drawing.Size(571, 349);
		    this.Controls.Add(this.lblValidationError);
		    this.Controls.Add(this.txtName);
		    this.Controls.Add(this.label1);
		    this.Controls.Add(this.groupSeverity);
		    this.Controls.Add(this.groupMessage);
		    this.Controls.Add(this.groupEvId);
		    this.Controls.Add(this.btnCancel);
		    this.Controls.Add(this.btnOK);
		    this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
		    this.Name = "frmEventFilter";
		    this.Text = "On-board Event Filter";
		    this.groupSeverity.ResumeLayout(false);
		    this.groupSeverity.PerformLayout();
		    this.groupMessage.ResumeLayout(false);
		    this.groupMessage.PerformLayout();
		    this.groupEvId.ResumeLayout(false);
		    this.groupEvId.PerformLayout();
		    this.ResumeLayout(false);
		    this.PerformLayout();
		}
		#endregion

		/// <summary>
		/// Controls created by the designer; their captions and layout are set in
		/// InitializeComponent.
		/// </summary>
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox txtName;
		private System.Windows.Forms.Label lblValidationError;
		private System.Windows.Forms.GroupBox groupSeverity;
		private System.Windows.Forms.CheckBox chkNorm;
		private System.Windows.Forms.CheckBox chkWarn;
		private System.Windows.Forms.CheckBox chkError;
		private System.Windows.Forms.CheckBox chkAlarm;
		private System.Windows.Forms.GroupBox groupMessage;
		private System.Windows.Forms.TextBox txtMessage;
		private System.Windows.Forms.RadioButton radioContains;
		private System.Windows.Forms.RadioButton radioStartsWith;
		private System.Windows.Forms.RadioButton radioEndsWith;
		private System.Windows.Forms.RadioButton radioExactMatch;
		private System.Windows.Forms.RadioButton radioRegex;
		private System.Windows.Forms.CheckBox chkExcludeMatches;
		private System.Windows.Forms.GroupBox groupEvId;
		private System.Windows.Forms.TextBox txtEvIds;
		private System.Windows.Forms.CheckBox chkExcludeEvIds;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;
	}
}
