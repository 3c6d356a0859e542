/*
 * Maps epoch sample status flags to display style IDs, formats DateTime sample values with the
 * core library's time formatter, and picks a display format for RAW parameters from their
 * DefaultConversion attribute. The constructor stores a one-element list holding true under two
 * property keys, which turns on Y auto-scaling for time plots and drag-drop on grids. SetProperty
 * and AddStyleProp pass calls straight to the base class's protected setters. GetDisplayFormat and
 * ParseColor are static helpers that share no state with the rest of the class.
 */
using System;
using System.Collections.Generic;

using GALNONIX.Satmon.CoreLib;

// Project/Source type specific Project template
namespace GALNONIX.TMPropagator
{
   public class ORSFProject : Project
   {
      public ORSFProject()
      {
         // Both property keys get the same list instance, and that list holds a single true value.
         List<ValVariant> enableacceptdrop = new List<ValVariant>();
         enableacceptdrop.Add(ValVariant.Create(true));
         SetProperty(ProjectProperties.GRDTimePlotDefaultYAutoScaleEnabled, enableacceptdrop);
         SetProperty(ProjectProperties.GRDDefaultAllowDrop, enableacceptdrop);
      }

      /// <summary>
      /// Flags are tested in a fixed priority order and the first set bit wins, so a sample flagged
      /// both Stale and HighAlarm gets the Stale style. A status with none of the listed bits set
      /// gives Nominal. Samples that are not EpochSample fall through to the base implementation.
      /// </summary>
      public override int GetStyleID(Sample sample)
      {
         if (sample is EpochSample)
         {
            EpochSample es = (EpochSample)sample;
            //get the status
            ParamStatus status = es.Status;
            StatusStyle sys = StatusStyle.Nominal;
            // Any nonzero masked result counts as the flag being set.
            if ((status & ParamStatus.Stale) > 0)
            {
               sys = StatusStyle.Stale;
            }
            else if ((status & ParamStatus.Questionable) > 0)
            {
               sys = StatusStyle.Questionable;
            }
            else if ((status & ParamStatus.HighAlarm) > 0)
            {
               sys = StatusStyle.HighAlarm;
            }
            else if ((status & ParamStatus.LowAlarm) > 0)
            {
               sys = StatusStyle.LowAlarm;
            }
            else if ((status & ParamStatus.HighWarning) > 0)
            {
               sys = StatusStyle.HighWarning;
            }
            else if ((status & ParamStatus.LowWarning) > 0)
            {
               sys = StatusStyle.LowWarning;
            }
            else if ((status & ParamStatus.HighDelta) > 0)
            {
               sys = StatusStyle.HighDelta;
            }
            else if ((status & ParamStatus.LowDelta) > 0)
            {
               sys = StatusStyle.LowDelta;
            }
            else if ((status & ParamStatus.AccessDenied) > 0)
            {
               sys = StatusStyle.AccessDenied;
            }
            else if ((status & ParamStatus.NotLoggedIn) > 0)
            {
               sys = StatusStyle.NotLoggedIn;
            }
            else if ((status & ParamStatus.ParamCountExceeded) > 0)
            {
               sys = StatusStyle.ParamCountExceeded;
            }
            else if ((status & ParamStatus.Scc) > 0)
            {
               sys = StatusStyle.Scc;
            }
            else if ((status & ParamStatus.Violation) > 0)
            {
               sys = StatusStyle.Violation;
            }
            else if ((status & ParamStatus.Unexpected) > 0)
            {
               sys = StatusStyle.Unexpected;
            }
            else
            {
               sys = StatusStyle.Nominal;
            }
            // The style ID is the underlying integer value of the chosen StatusStyle.
            return Convert.ToInt32(sys);
         }
         else
            return base.GetStyleID(sample);
      }

      public void SetProperty(String propName, object value)
      {
         SetProjectProperty(propName, value);
      }

      public String FormatTime(DateTime t)
      {
         // Gives the year, the day of year padded to three digits, and the time to milliseconds.
         // For example, 5 February 2024 14:03:07.250 becomes 2024.036.14.03.07.250.
         return String.Format("{0:yyyy}.{1:000}.{2:HH.mm.ss.fff}", t, t.DayOfYear, t);
      }

      public override String FormatSample(Sample sample, DisplayFormat displayFormat, int precision, bool showThousands, String propertyName = null)
      {
         // A null sample becomes an empty string and never reaches the base formatter.
         if (sample == null) return String.Empty;
         Object val = sample.Value;
         if (val != null)
         {
            if (val is System.DateTime)
            {
               // A DateTime value ignores displayFormat, precision and showThousands entirely.
               return GALNONIX.Satmon.CoreLib.CoreLib.TimeToString((System.DateTime)val, false);
            }            
         }
         return base.FormatSample(sample, displayFormat, precision, showThousands, propertyName);
      }

      internal void AddStyleProp(int styleID, String propName, Object propVal)
      {
         AddStyleProperty(styleID, propName, propVal);
      }

      /// <summary>
      /// Only RAW is rewritten. It becomes RAWHEX when the parameter has no DefaultConversion
      /// attribute or its conversion is NONE. It becomes CC or PVS when that is the default
      /// conversion, and stays RAW for any other conversion type. Any other requested format is
      /// returned unchanged.
      /// </summary>
      internal static DisplayFormat GetDisplayFormat(DisplayFormat inDisplayFormat, EpochParam param)
      {
         DisplayFormat dispFormat = inDisplayFormat;
         if (dispFormat == DisplayFormat.RAW /* RAW */)
         {
            TLMConversionType paramDefaultConversion = TLMConversionType.NONE;
            Object obj = param.GetAttribute("DefaultConversion");
            if (obj != null)
            {
               paramDefaultConversion = (TLMConversionType)obj;
               if (paramDefaultConversion == TLMConversionType.NONE /* NONE */)
               {
                  dispFormat = DisplayFormat.RAWHEX; /* RAWHEX */
               }
               else if (paramDefaultConversion == TLMConversionType.CC /* CC */)
               {
                  dispFormat = DisplayFormat.CC; /* CC */
               }
               else if (paramDefaultConversion == TLMConversionType.PVS /* PVS */)
               {
                  dispFormat = DisplayFormat.PVS; /* PVS */
               }
            }
            else
            {
               dispFormat = DisplayFormat.RAWHEX;
            }
         }
         return dispFormat;
      }

      internal static System.Drawing.Color ParseColor(string strAttribute)
      {
         // A string starting with # is parsed as an HTML colour, such as #FF0000. Anything else is
         // looked up as a colour name, and an unknown name gives a colour with all components zero
         // instead of an exception. strAttribute must not be null.
         if (strAttribute.StartsWith("#")) return System.Drawing.ColorTranslator.FromHtml(strAttribute); else return System.Drawing.Color.FromName(strAttribute);
      }
   }
}
