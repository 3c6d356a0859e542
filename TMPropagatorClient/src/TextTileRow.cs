/*
 * Shows one parameter as a row of five labels (name, value, units, description, status), all
 * supplied by the owner. Assigning Param subscribes to that parameter's DBInfoArrived event, which
 * fills in the description and units, and then pushes the current sample through OnParamUpdate.
 * OnParamUpdate formats the raw or converted value with the chosen display format and precision,
 * and masks text wider than ValueWidth. It then writes the status text and recolours the labels
 * from the status flags. The labels must be assigned before Param, since UpdateOutput writes to
 * them at once.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using GALNONIX.Satmon.Controls;
using GALNONIX.Satmon.CoreLib;

/// <summary>
/// A text tile.
/// </summary>

namespace GALNONIX.TMPropagator
{
    class TextTileRow
    {
        #region private data

        /// <summary>
        /// Backing field that is written only by the mParam setter, so the DBInfoArrived
        /// subscription follows the current parameter.
        /// </summary>
        [System.Runtime.CompilerServices.AccessedThroughProperty("mParam")]
        private EpochParam _mParam;
        private MonoSpaceLabel mValueLabel;
        /// <summary>
        /// Widest value text allowed, in characters; longer text is replaced by '#' marks in
        /// OnParamUpdate. It starts at zero, so while it is unset, every non-empty value becomes an
        /// empty string.
        /// </summary>
        private int mValueWidth;
        /// <summary>
        /// Passed to CoreLib.FormatValue as the precision; six unless changed through
        /// PointValuePrecision.
        /// </summary>
        private int mPointValuePrecision = 6;
        private bool mDisplayRaw = false;
        private MonoSpaceLabel mStatusLabel;
        private MonoSpaceLabel mDescLabel;
        private MonoSpaceLabel mNameLabel;
        private MonoSpaceLabel mUnitsLabel;
        /// <summary>
        /// Passed with the parameter to ORSFProject.GetDisplayFormat, which returns the format
        /// actually used.
        /// </summary>
        private DisplayFormat mDisplayFormat;

        #endregion

        #region properties

        private EpochParam mParam
        {
            [System.Diagnostics.DebuggerNonUserCode]
            get
            {
                return _mParam;
            }

            // Synchronized locks on this instance, so only one caller at a time swaps the
            // parameter. The old handler is removed before the new one is added, so reassigning
            // the same parameter leaves a single subscription.
            [System.Diagnostics.DebuggerNonUserCode, System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                if (_mParam != null)
                {
                    _mParam.DBInfoArrived -= new EpochParam.DBInfoArrivedEventHandler(mParam_DBInfoArrived);
                }
                _mParam = value;
                if (value != null)
                {
                    _mParam.DBInfoArrived += new EpochParam.DBInfoArrivedEventHandler(mParam_DBInfoArrived);
                }
            }
        }
        internal int ValueWidth
        {
            get
            {
                return mValueWidth;
            }
            set
            {
                mValueWidth = value;
            }
        }

        internal bool DisplayRaw
        {
            get
            {
                return mDisplayRaw;
            }
            set
            {
                mDisplayRaw = value;
            }
        }

        internal EpochParam Param
        {
            get
            {
                return mParam;
            }
            set
            {
                // Goes through the mParam setter to move the event subscription, then UpdateOutput
                // shows the new parameter's current sample at once.
                this.mParam = value;
                UpdateOutput();
            }
        }

        internal int PointValuePrecision
        {
            get
            {
                return this.mPointValuePrecision;
            }
            set
            {
                this.mPointValuePrecision = value;
            }
        }

        internal DisplayFormat DisplayFormat
        {
            get
            {
                return mDisplayFormat;
            }
            set
            {
                mDisplayFormat = value;
            }
        }

        internal MonoSpaceLabel NameLabel
        {
            get
            {
                return this.mNameLabel;
            }
            set
            {
                mNameLabel = value;
            }
        }

        internal MonoSpaceLabel UnitsLabel
        {
            get
            {
                return this.mUnitsLabel;
            }
            set
            {
                mUnitsLabel = value;
            }
        }

        internal MonoSpaceLabel DescLabel
        {
            get
            {
                return this.mDescLabel;
            }
            set
            {
                mDescLabel = value;
            }
        }

        internal MonoSpaceLabel ValueLabel
        {
            get
            {
                return this.mValueLabel;
            }
            set
            {
                mValueLabel = value;
            }
        }

        internal MonoSpaceLabel StatusLabel
        {
            get
            {
                return this.mStatusLabel;
            }
            set
            {
                mStatusLabel = value;
            }
        }

        #endregion

        #region public methods
        /// <summary>
        /// Causes OnParamUpdate to be called with the parameter's current sample
        /// </summary>
        internal void UpdateOutput()
        {
            // Without a parameter or a current sample, a placeholder with DateTime.MinValue, null
            // values and NOCURRENT status is sent instead, so the labels are still refreshed.
            if (mParam != null && mParam.CurrentSample != null)
            {
                this.OnParamUpdate(this.mParam, new ParamUpdateEventArgs(mParam.CurrentSample));

            }
            else
            {
                // The current sample is null.
                OnParamUpdate(mParam, new ParamUpdateEventArgs(
                                          new EpochSample(DateTime.MinValue, null, null, ParamStatus.NOCURRENT)));
            }

        }
        #endregion

        /// <summary>
        /// The sender is cast to EpochParam and used to pick the display format. Any exception
        /// while formatting or writing the labels is caught, and the value label then shows "!!!".
        /// Labels written before the failure keep their new text.
        /// </summary>
        internal void OnParamUpdate(object sender, ParamUpdateEventArgs ea)
        {
            EpochSample curSample = null;

            try
            {
                EpochParam mp = (EpochParam)sender;

                // Debug.Assert types of sender and ea //

                Debug.Assert(ea != null);
                Debug.Assert(ea.Sample != null);
                Debug.Assert(ea.Sample is EpochSample);

                curSample = (EpochSample)ea.Sample;


                DisplayFormat displayFormat = ORSFProject.GetDisplayFormat(mDisplayFormat, mp);

                string outString = null;

                // Raw mode formats the sample's RawValue; otherwise the sample's Value is
                // formatted.
                if (mDisplayRaw)
                {
                    outString = CoreLib.FormatValue(curSample.RawValue,
                                                    displayFormat, mPointValuePrecision);
                }
                else
                {
                    outString = CoreLib.FormatValue(curSample.Value,
                                                    displayFormat, mPointValuePrecision);
                }

                // This will prevent the ValueLabel from changing size, if the parameter
                // suddenly changes length
                if (outString.Length > mValueWidth)
                {
                    // For example, with ValueWidth 6 the text "123.456789" (10 characters) becomes
                    // "######". A negative width makes the string constructor throw, which ends in
                    // the "!!!" text.
                    outString = new string('#',mValueWidth);
                }

                mValueLabel.Text = outString;
                mStatusLabel.Text = StandardAND.ShortStringFromStatus(curSample.Status);


                // The description is written only here and in mParam_DBInfoArrived, so this
                // message stays until database info arrives.
                if ((curSample.Status & ParamStatus.NOTINDB) > 0)
                {
                    mDescLabel.Text = "Parameter not in database!";
                }

                Color fg = this.GetForeColor(curSample.Status);

                // The status label's colour stands for the whole row, so all five labels are
                // recoloured only when that colour changes, not on every sample.
                if (fg.ToArgb() != mStatusLabel.ForeColor.ToArgb())
                {
                    mStatusLabel.ForeColor = fg;
                    mNameLabel.ForeColor = fg;
                    mDescLabel.ForeColor = fg;
                    mUnitsLabel.ForeColor = fg;
                    mValueLabel.ForeColor = fg;
                }

            }
            catch (Exception)
            {
                mValueLabel.Text = "!!!";
            }
        }

        private int GetValueWidth()
        {
            return 0;
        }

        /// <summary>
        /// The checks run in order of precedence: OUTDATED beats any limit flag, red beats yellow,
        /// and yellow beats DEFAULT. For example, OUTDATED combined with REDHIGH gives light grey.
        /// The blue case needs the status to equal exactly one of its four values, so any of those
        /// combined with another flag falls through to orange for NOTINDB, or lime otherwise.
        /// </summary>
        private Color GetForeColor(ParamStatus status)
        {
            if ((status & ParamStatus.OUTDATED) > 0) return (Color.LightGray);

            if (((status & ParamStatus.REDHIGH) > 0) || ((status & ParamStatus.REDLOW) > 0)
                || ((status & ParamStatus.DELTAREDHIGH) > 0))
                return (Color.Red);

            if (((status & ParamStatus.YELLOWHIGH) > 0) || ((status & ParamStatus.YELLOWLOW) > 0)
                || ((status & ParamStatus.DELTAYELLOWHIGH) > 0))
                return (Color.Yellow);

            if ((status & ParamStatus.DEFAULT) > 0) return (Color.LightGray);

            if (status == ParamStatus.NOLIMITS
                || status == ParamStatus.NOPARAM || status == ParamStatus.NOCURRENT
                || status == ParamStatus.ACQUIRING)
                return (Color.DodgerBlue);

            if ((status & ParamStatus.NOTINDB) > 0) return (Color.Orange);

            return (Color.Lime);
        }

        /// <summary>
        /// Runs when the parameter's database info arrives and fills the description and units from
        /// its attributes. A missing attribute sets that label's text to null. This replaces any
        /// "not in database" message set by OnParamUpdate.
        /// </summary>
        private void mParam_DBInfoArrived(object sender, EventArgs ea)
        {
            mDescLabel.Text = mParam.GetAttribute("Description") == null
                                  ?
                                      null : Convert.ToString(mParam.GetAttribute("Description"));
            mUnitsLabel.Text = mParam.GetAttribute("Units") == null
                                   ?
                                       null : Convert.ToString(mParam.GetAttribute("Units"));
        }



    }
}
