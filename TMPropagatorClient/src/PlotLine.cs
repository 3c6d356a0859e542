/*
 * PlotLine ties one plotted parameter definition to the line-plot area that draws it and to its
 * legend. Its style properties forward straight to the PlotLineDef, so an edit made through either
 * object is seen by both. Its history-update handler tells the plot area what to redraw, getValue
 * reads the parameter's cached value at a time, and DrawSymbol paints a point marker centred on a
 * pixel. PlotLineDef holds the line's parameter, colour, symbol, legend text, precision and
 * point-spacing limit. Its setters for Param, LineColor, LegendText, PointSymbol, PointSymbolWidth
 * and ShowPointsOnly raise DefChanged; the other setters raise nothing.
 */
using System;
using System.Drawing;

using GALNONIX.Satmon.CoreLib;

namespace GALNONIX.TMPropagator
{
   public class PlotLine
   {
      private LineplotArea mLPA;
      private PlotLineDef mDef; //def might be changed by user at any time
      private LinePlotLegend mLegend;

      /// <summary>
      /// All three references are kept as given. The forwarding properties below dereference mDef,
      /// so they throw if def is null.
      /// </summary>
      public PlotLine(PlotLineDef def, LineplotArea lpa, LinePlotLegend leg)
      {
         mDef = def;
         mLPA = lpa;
         mLegend = leg;
      }

      public LinePlotLegend Legend
      {
         get { return mLegend; }
         set { mLegend = value; }
      }

      /// <summary>
      /// Replacing the definition points every forwarding property below at the new object.
      /// </summary>
      public PlotLineDef PlotlineDef
      {
         get { return mDef; }
         set { mDef = value; }
      }

      public IParameter Param
      {
         get { return mDef.Param; }
      }

      public System.Drawing.Color LineColor
      {
         get { return mDef.LineColor; }
         set { mDef.LineColor = value; }
      }

      public String LegendText
      {
         get { return mDef.LegendText; }
         set { mDef.LegendText = value; }
      }

      public PointSymbol PointSymbol
      {
         get { return mDef.PointSymbol; }
         set { mDef.PointSymbol = value; }
      }

      //
      // Parameter history update handler
      //
      public void onHistoryUpdate(object sender, GALNONIX.Satmon.CoreLib.HistoryUpdateEventArgs ea)
      {
         // A null history block gives no range for the change, so the whole bitmap is repainted.
         // Otherwise only the block's time range is marked invalid for redrawing.
         ParamHistoryBlock updates = ea.HistoryBlock;
         if (updates == null)
         {
            mLPA.RepaintBmp();
         }
         else
         {
            TimePeriod tp = updates.TimeRange;
            mLPA.SetTimeRangeInvalid(tp);
         }
      }

      public Object getValue(DateTime t)
      {
         // The definition's parameter must be an EpochParam, or this cast throws.
         return ((EpochParam)mDef.Param).GetCachedValueAtTime(t);
      }

      //Point symbols

      public void DrawSymbol(Graphics g, PointSymbol PSymbol, Color LColor, int X, int Y)
      {
         // Left and Top are the corner of a square of side PointSymbolWidth centred on (X, Y).
         // With width 8, a point at (100, 50) gives the box from (96, 46) to (104, 54).
         // Convert.ToInt32 rounds halves to even, so width 7 gives an offset of 4 and width 5
         // gives 2.
         int Left = X - Convert.ToInt32((mDef.PointSymbolWidth / 2.0));
         int Top = Y - Convert.ToInt32((mDef.PointSymbolWidth / 2.0));
         Pen p = new Pen(LColor);
         // Only these five symbols draw anything. Any other PointSymbol value, including Point,
         // leaves the graphics untouched.
         switch (PSymbol)
         {
            case PointSymbol.Circle: //Circle
               g.DrawEllipse(p, Left, Top, mDef.PointSymbolWidth, mDef.PointSymbolWidth);
               break;
            case PointSymbol.Cross: //Cross
               g.DrawLine(p, Left, Y, Left + mDef.PointSymbolWidth, Y);
               g.DrawLine(p, X, Top, X, Top + mDef.PointSymbolWidth);
               break;
            case PointSymbol.Diamond:
               // The diamond's vertices are the midpoints of the bounding square's sides, listed
               // left, top, right, bottom.
               Point[] ptsDia = { new Point(Left, Y), new Point(X, Top), new Point(Left + mDef.PointSymbolWidth, Y), new Point(X, Top + mDef.PointSymbolWidth) };
               g.DrawPolygon(p, ptsDia);
               break;
            case PointSymbol.Square: //Square
               g.DrawRectangle(p, Left, Top, mDef.PointSymbolWidth, mDef.PointSymbolWidth);
               break;
            case PointSymbol.Triangle: //Triangle
               // The triangle points down: its base runs along the top edge and its apex sits at
               // the bottom centre.
               Point[] pts = { new Point(Left, Top), new Point(Left + mDef.PointSymbolWidth, Top), new Point(X, Top + mDef.PointSymbolWidth) };
               g.DrawPolygon(p, pts);
               break;
         }
         p.Dispose();
      }

      public int PointSymbolWidth
      {
         get { return mDef.PointSymbolWidth; }
         set { mDef.PointSymbolWidth = value; }
      }

      public bool ShowPointsOnly
      {
         get { return mDef.ShowPointsOnly; }
         set { mDef.ShowPointsOnly = value; }
      }
   }

   public class PlotLineDef
   {
      //
      // Inner class
      //
      public delegate void DefChangedEventHandler();
      /// <summary>
      /// Raised synchronously with no arguments, so subscribers must re-read whichever properties
      /// they depend on.
      /// </summary>
      public event DefChangedEventHandler DefChanged;

      private string mMnemonic;
      private IParameter mParam = null;
      private DisplayFormat mDisplayFormat = DisplayFormat.RAW;
      private Color mLineColor = Color.SkyBlue;
      private int mPointValuePrecision = 4;
      private String mLegendText = String.Empty;
      private PointSymbol mPointsymbol = PointSymbol.Point;
      private int mPointSymbolWidth = 8; //in pixels
      private bool mShowPointsOnly = false;
      private int mMaxPointSep = 300; //in seconds      
      private StringMappingTable mStringMappingTable;

      public PlotLineDef()
      {
      }

      public StringMappingTable StringMappingTable
      {
         get { return mStringMappingTable; }
         set { mStringMappingTable = value; }
      }

      /// <summary>
      /// The value is clamped to 0..3600 seconds: setting 5000 stores 3600 and setting -10 stores
      /// 0. This setter raises no DefChanged.
      /// </summary>
      public int MaxPointSep
      {
         get { return mMaxPointSep; }
         set
         {
            mMaxPointSep = value;
            if (mMaxPointSep > 3600)
            {
               mMaxPointSep = 3600;
            }
            if (mMaxPointSep < 0)
            {
               mMaxPointSep = 0;
            }
         }
      }

      public int PointValuePrecision
      {
         get { return mPointValuePrecision; }
         set { mPointValuePrecision = value; }
      }

      public DisplayFormat DisplayFormat
      {
         get { return mDisplayFormat; }
         set { mDisplayFormat = value; }
      }

      /// <summary>
      /// SetMnemonic is the only writer of this value, and it raises no DefChanged.
      /// </summary>
      public String Mnemonic
      {
         get { return mMnemonic; }
      }

      public void SetMnemonic(String value)
      {
         mMnemonic = value;
      }

      /// <summary>
      /// Hidden from property browsers. Assigning raises DefChanged even when the value does not
      /// change.
      /// </summary>
      [System.ComponentModel.Browsable(false)]
      public IParameter Param
      {
         get { return mParam; }
         set
         {
            mParam = value;
            // The null check skips the call when the event has no subscribers.
            if (DefChanged != null) DefChanged();
         }
      }

      public Color LineColor
      {
         get { return mLineColor; }
         set
         {
            mLineColor = value;
            if (DefChanged != null) DefChanged();
         }
      }

      public String LegendText
      {
         get { return mLegendText; }
         set
         {
            mLegendText = value;
            if (DefChanged != null) DefChanged();
         }
      }

      public PointSymbol PointSymbol
      {
         get { return mPointsymbol; }
         set
         {
            mPointsymbol = value;
            if (DefChanged != null) DefChanged();
         }
      }

      /// <summary>
      /// Hidden from property browsers. The width is not range-checked, so DrawSymbol uses whatever
      /// value is stored.
      /// </summary>
      [System.ComponentModel.Browsable(false)]
      public int PointSymbolWidth
      {
         get { return mPointSymbolWidth; }
         set
         {
            mPointSymbolWidth = value;
            if (DefChanged != null) DefChanged();
         }
      }

      public bool ShowPointsOnly
      {
         get { return mShowPointsOnly; }
         set
         {
            mShowPointsOnly = value;
            if (DefChanged != null) DefChanged();
         }
      }
   }
}
