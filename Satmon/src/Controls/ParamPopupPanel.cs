using System;
using System.Drawing;
using System.Windows.Forms;
using GALNONIX.Satmon.CoreLib;

namespace GALNONIX.Satmon.Controls
{
    /// <summary>
    /// A borderless window floating over a page that shows a parameter's value in full, with the
    /// time of its sample, and follows the parameter's updates. Its Location is a screen point.
    /// </summary>
    public class ParamPopupPanel : Form
    {
        private Label mValueLabel;
        private Label mInfoLabel;
        private IParameter mParam;
        private string mValueFormatString;
        private DisplayFormat mValueFormat = DisplayFormat.Default;
        private int mValuePrecision = 6;
        private object mValue;
        private DateTime mTime = DateTime.MinValue;
        // The least width of the value field, in pixels.
        private int mFieldWidth;

        public ParamPopupPanel()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            BackColor = SystemColors.Info;
            ForeColor = SystemColors.InfoText;

            mInfoLabel = new Label();
            mInfoLabel.Location = new Point(2, 2);
            mInfoLabel.UseMnemonic = false;

            mValueLabel = new Label();
            mValueLabel.Location = new Point(2, 4 + mInfoLabel.Font.Height);
            mValueLabel.UseMnemonic = false;
            mValueLabel.Font = new Font("Courier New", 10);

            Controls.Add(mValueLabel);
            Controls.Add(mInfoLabel);
            ShowValue();
        }

        /// <summary>The name of the format, shown beside the sample time.</summary>
        public string ValueFormatString
        {
            set
            {
                mValueFormatString = value;
                ShowValue();
            }
        }

        public ContentAlignment FieldAlignment
        {
            set { mValueLabel.TextAlign = value; }
        }

        /// <summary>The value field is at least this many characters wide.</summary>
        public int FieldLength
        {
            set
            {
                mFieldWidth = value * TextRenderer.MeasureText("".PadRight(10, 'W'), mValueLabel.Font).Width / 10;
                ShowValue();
            }
        }

        public DisplayFormat ValueFormat
        {
            set
            {
                mValueFormat = value;
                ShowValue();
            }
        }

        public int ValuePrecision
        {
            set
            {
                mValuePrecision = value;
                ShowValue();
            }
        }

        /// <summary>The parameter shown; the popup follows its updates until RemoveParamEventHandler.</summary>
        public IParameter Param
        {
            set
            {
                if (mParam != null)
                    mParam.Update -= OnParamUpdate;
                mParam = value;
                mValue = null;
                mTime = DateTime.MinValue;
                if (mParam != null)
                {
                    Sample current = (mParam as Parameter)?.CurrentSample;
                    mValue = mParam.Value;
                    if (current != null)
                        mTime = current.Time;
                    mParam.Update += OnParamUpdate;
                }
                ShowValue();
            }
        }

        protected override bool ShowWithoutActivation => true;

        /// <summary>Shows the popup at its Location without taking the focus from the page.</summary>
        public void ShowFloating()
        {
            Show();
        }

        /// <summary>
        /// Stops following the parameter and ends the popup: it is closed, its callers drop it.
        /// </summary>
        public void RemoveParamEventHandler()
        {
            if (mParam != null)
                mParam.Update -= OnParamUpdate;
            mParam = null;
            Close();
        }

        private void OnParamUpdate(object sender, ParamUpdateEventArgs ea)
        {
            mValue = ea.NewValue;
            mTime = ea.Sample == null ? DateTime.MinValue : ea.Sample.Time;
            ShowValue();
        }

        /// <summary>
        /// Shows the value in full (the field widens for a longer one) under the format and the
        /// sample time, and sizes the popup to them.
        /// </summary>
        private void ShowValue()
        {
            mValueLabel.Text = CoreLib.CoreLib.FormatValue(mValue, mValueFormat, mValuePrecision);
            mValueLabel.Size = new Size(Math.Max(mFieldWidth, mValueLabel.PreferredWidth), mValueLabel.PreferredHeight);

            string info = mTime == DateTime.MinValue ? "no sample" : CoreLib.CoreLib.TimeToString(mTime, true);
            if (!string.IsNullOrEmpty(mValueFormatString))
                info = mValueFormatString + "  " + info;
            mInfoLabel.Text = info;
            mInfoLabel.Size = mInfoLabel.PreferredSize;

            ClientSize = new Size(Math.Max(mInfoLabel.Right, mValueLabel.Right) + 2, mValueLabel.Bottom + 2);
        }
    }
}
