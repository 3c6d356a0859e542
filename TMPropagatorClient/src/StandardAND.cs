/*
 * Builds a fixed grid of text from an XML page document. Each Point element with a non-blank name
 * becomes one row of five monospace labels (name, value, status, units, description), placed at
 * absolute positions and bound to a data source parameter whose Update event refreshes the row.
 * SetSourceDoc must run first, because it sets mDataSource, the grid size and the measured cell
 * size that printing, clipboard copy, hover popups and Dispose all read. Hovering a value label
 * starts a half-second timer whose tick opens a floating popup, and leaving the label cancels
 * both. One shared context menu is rebuilt on every opening for the row found through mEnteredRow,
 * and its item handlers act on the row stored in mCurrentParamRow.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using GALNONIX.Satmon.CoreLib;
using GALNONIX.Satmon.Controls;

namespace GALNONIX.TMPropagator
{
  /// <summary>
  /// Also implements IIndexablePage, so the page index can collect the page title and parameter
  /// names straight from the XML without building any controls.
  /// </summary>
  public class StandardAND : DisplayPageBase, IIndexablePage
  {
    /// <summary>
    /// Set in SetSourceDoc from the kernel's default data source; the explicit cast throws if that
    /// source is not an ORSFDataSource.
    /// </summary>
    protected ORSFDataSource mDataSource;

    /// <summary>
    /// Grid width in character cells, read from the root "cols" attribute; used for the preferred
    /// size, the print frame and the print font fitting.
    /// </summary>
    protected int mCols;
    /// <summary>
    /// Grid height in character rows, read from the root "rows" attribute.
    /// </summary>
    protected int mRows;

    /// <summary>
    /// Returned by PreferredSize; computed once in SetSourceDoc as cols times cell width by rows
    /// times row height.
    /// </summary>
    protected Size mPreferredSize;
    /// <summary>
    /// Average width in pixels of one character of the panel font, measured over 80 characters.
    /// </summary>
    protected float mColWidth;
    /// <summary>
    /// Measured text height plus one pixel, so adjacent rows do not touch.
    /// </summary>
    protected float mRowHeight;
    protected ToolTip mToolTip;

    //default values for width of display fields in terms of characters
    protected int mPointNameWidth;
    /// <summary>
    /// Fallback precision for any row whose Point element has no "precision" attribute of its own.
    /// </summary>
    protected int mPointValuePrecision;
    protected int mPointUnitWidth;
    protected int mPointStatusWidth;
    protected int mPointDescWidth;
    /// <summary>
    /// Value field width in characters; it also sets the popup's field length.
    /// </summary>
    protected int mPointValueWidth;

     /// <summary>
     /// One entry per displayed row, in document order; print, clipboard copy, Dispose and the
     /// context menu all walk this list.
     /// </summary>
     List<TextTileRow> mParamRows = new List<TextTileRow>();
    /// <summary>
    /// The setter moves the Tick handler from the old timer to the new one, so only the current
    /// timer can raise mTimer_Tick, and assigning null just detaches it. The setter is synchronized
    /// on the instance.
    /// </summary>
    protected Timer mTimer
    {
      get { return _mTimer; }
      [System.Runtime.CompilerServices.MethodImpl(
      System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      set
      {
        if (_mTimer != null)
        {
          _mTimer.Tick -= new EventHandler(mTimer_Tick);
        }
        _mTimer = value;
        if (value != null)
        {
          _mTimer.Tick += new EventHandler(mTimer_Tick);
        }
      }
    }
    private Timer _mTimer;
    /// <summary>
    /// Non-null only while a popup is showing; the mouse-leave handler hides it and sets it back to
    /// null.
    /// </summary>
    protected ParamPopupPanel mPopupFrm;
    /// <summary>
    /// Value label the mouse last entered. Its Tag holds the TextTileRow, which the popup, drag and
    /// context menu code read.
    /// </summary>
    protected MonoSpaceLabel mEnteredRow;
    /// <summary>
    /// Row chosen when the context menu opens; every menu item handler reads and updates this row.
    /// </summary>
    private TextTileRow mCurrentParamRow;
    protected ContextMenuStrip mValueContextMenuStrip;
    /// <summary>
    /// Gates popup support: when false, entering a value label starts no timer.
    /// </summary>
    protected bool mShowPopupInfo = true;

    public override Size PreferredSize
    {
      get { return mPreferredSize; }
    }
    public override bool Resizable
    {
      get { return true; }
    }
    /// <summary>
    /// Parses the page XML, measures the font to fix the cell size, works out column positions,
    /// then creates and binds the label row for each named Point element.
    /// </summary>
    public override void SetSourceDoc(Byte[] bytes, Uri sourceURL)
    {
      MonoSpaceLabel lbl = null;
      XmlElement pointElement = null;
      EpochParam param = null;

      //load the document
      XmlDocument doc = new XmlDocument();
      XmlElement root = null;
      MemoryStream strm = new MemoryStream(bytes);
      Color docColor;
      doc.Load(strm);
      strm.Close();

      //root element has the properties and child elements have sub items
      root = doc.DocumentElement;

      // Cast throws if the default data source is not an ORSFDataSource.
      mDataSource = (ORSFDataSource) mKernel.DefaultDataSource;

      // "rows" and "cols" are required: GetAttribute returns an empty string for a missing
      // attribute, and int.Parse throws on that.
      mRows = int.Parse(root.GetAttribute("rows"));
      mCols = int.Parse(root.GetAttribute("cols"));

      // Color.FromName yields a fully transparent color (alpha 0) for an unknown or empty name,
      // and that case falls back to black.
      docColor = Color.FromName(root.GetAttribute("backColor"));
      if (docColor.A == 0)
      {
        docColor = Color.Black;
      }
      mPanel.BackColor = docColor;

      // Each width attribute falls back to its default when it is missing or empty; a value that
      // is present but not numeric makes int.Parse throw.
      if (root.HasAttribute("pointNameWidth") &&
          root.GetAttribute("pointNameWidth").Length > 0)
      {
        mPointNameWidth = int.Parse(root.GetAttribute("pointNameWidth"));
      }
      else
      {
        mPointNameWidth = 16;
      }

      if (root.HasAttribute("pointValuePrecision") &&
        root.GetAttribute("pointValuePrecision").Length > 0)
      {
        mPointValuePrecision = int.Parse(root.GetAttribute("pointValuePrecision"));
      }
      else
      {
        mPointValuePrecision = 6;
      }

      if (root.HasAttribute("pointUnitWidth") &&
          root.GetAttribute("pointUnitWidth").Length > 0)
      {
        mPointUnitWidth = int.Parse(root.GetAttribute("pointUnitWidth"));
      }
      else
      {
        mPointUnitWidth = 8;
      }

      if (root.HasAttribute("pointStatusWidth") &&
          root.GetAttribute("pointStatusWidth").Length > 0)
      {
        mPointStatusWidth = int.Parse(root.GetAttribute("pointStatusWidth"));
      }
      else
      {
        mPointStatusWidth = 2;
      }

      if (root.HasAttribute("pointDescWidth") &&
          root.GetAttribute("pointDescWidth").Length > 0)
      {
        mPointDescWidth = int.Parse(root.GetAttribute("pointDescWidth"));
      }
      else
      {
        mPointDescWidth = 14;
      }

      if (root.HasAttribute("pointValueWidth") &&
          root.GetAttribute("pointValueWidth").Length > 0)
      {
        mPointValueWidth = int.Parse(root.GetAttribute("pointValueWidth"));
      }
      else
      {
        mPointValueWidth = 12;
      }


      // The font name and size follow the same rule: the default is used when the attribute is
      // missing or empty.
      string fntName = "Courier New";
      if (root.HasAttribute("fontName") &&
          root.GetAttribute("fontName").Length > 0)
      {
        fntName = root.GetAttribute("fontName");
      }

      float fntSize = 10;
      if (root.HasAttribute("defaultFontSize") &&
          root.GetAttribute("defaultFontSize").Length > 0)
      {
        fntSize = float.Parse(root.GetAttribute("defaultFontSize"));
      }

      mPanel.Font = new Font(fntName, fntSize);
      StringFormat format = StringFormat.GenericTypographic;
      // NoWrap keeps the 80-character measurement on one line, so the width divides evenly into
      // cells.
      format.FormatFlags = StringFormatFlags.NoWrap;
      Graphics g = Graphics.FromHwnd(mPanel.Handle);
      // Measuring 80 characters and dividing by 80 gives the per-character width; for example, 640
      // pixels gives a cell width of 8.
      SizeF strSize = g.MeasureString("".PadRight(80, 'I'), mPanel.Font, new PointF(0, 0), format);
      mColWidth = strSize.Width / 80f;
      mRowHeight = strSize.Height + 1;
      g.Dispose();

      // For example, 80 cols at 8 pixels and 24 rows at 17 pixels give a preferred size of 640 by
      // 408.
      mPreferredSize = new Size(Convert.ToInt32(mCols * mColWidth), Convert.ToInt32(mRows * mRowHeight));
      // AutoScroll lets the panel scroll when it is smaller than the grid; label tops then move
      // with the scroll offset, which the print code subtracts.
      mPanel.AutoScroll = true;

      // Each field begins one gap cell after the end of the previous field. With the default
      // widths and 8-pixel cells: value at 17*8=136, status at 136+13*8=240, units at 240+3*8=264,
      // description at 264+9*8=336.
      int valPosn = Convert.ToInt32((mPointNameWidth + 1) * mColWidth);
      int statPosn = valPosn + Convert.ToInt32((mPointValueWidth + 1) * mColWidth);
      int unitPosn = statPosn + Convert.ToInt32((mPointStatusWidth + 1) * mColWidth);
      int descPosn = unitPosn + Convert.ToInt32((mPointUnitWidth + 1) * mColWidth);


      // Layout is held off while many labels are added and resumes once at the end of the method.
      mPanel.SuspendLayout();
      int rowIdx = 0;
      int rowTop = 0;
      TextTileRow paramRow = null;

      // prevent individal values from registering
      mDataSource.SuspendRegistrations();

      // One menu instance serves every value label; its Opening handler rebuilds the items each
      // time.
      mValueContextMenuStrip = new ContextMenuStrip();
      mValueContextMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(this.cms_Opening);
      mValueContextMenuStrip.ItemClicked += new ToolStripItemClickedEventHandler(this.cms_ItemClick);

      foreach (XmlNode child in root.ChildNodes)
      {
        // Comments, text and whitespace nodes are skipped, and the switch acts only on elements
        // named "Point".
        if (child.NodeType == XmlNodeType.Element)
        {
          pointElement = (XmlElement)child;

          switch (pointElement.Name)
          {
            case "Point":
              // Points whose name is empty or only whitespace get no row. A named Point must carry
              // a numeric "row" attribute, or int.Parse throws.
              if (!String.IsNullOrEmpty(pointElement.GetAttribute("name").Trim()))
              {
                rowIdx = int.Parse(pointElement.GetAttribute("row"));
                // Rows are 1-based: row 1 gets top 0, and row 3 with a 17-pixel row height gets
                // top 34.
                rowTop = Convert.ToInt32((rowIdx - 1) * mRowHeight);

                paramRow = new TextTileRow();
                paramRow.DisplayRaw = false;
                if (pointElement.HasAttribute("defaultValue"))
                {
                  // Only "Raw", compared case-insensitively, turns on raw display; any other value
                  // shows engineering units.
                  paramRow.DisplayRaw = String.Compare(pointElement.GetAttribute("defaultValue"), "Raw", true) == 0;
                }
                paramRow.DisplayFormat = DisplayFormat.Default;
                if (pointElement.HasAttribute("format"))
                {
                  // Parsed case-insensitively against DisplayFormat names; an unknown name makes
                  // Enum.Parse throw.
                  paramRow.DisplayFormat =
                    (DisplayFormat)Enum.Parse(typeof(DisplayFormat), pointElement.GetAttribute("format"), true);
                }

                // A per-point precision overrides the page default.
                if (pointElement.HasAttribute("precision"))
                {
                  paramRow.PointValuePrecision = int.Parse(pointElement.GetAttribute("precision"));
                }
                else
                {
                  paramRow.PointValuePrecision = mPointValuePrecision;
                }

                lbl = new MonoSpaceLabel();
                lbl.Text = pointElement.GetAttribute("name");
                 lbl.Top = rowTop;
                lbl.Left = 0;
                lbl.Width = Convert.ToInt32(mPointNameWidth * mColWidth);
                lbl.Height = Convert.ToInt32(mRowHeight);
                mPanel.Controls.Add(lbl);
                paramRow.NameLabel = lbl;

                // Looks up the parameter by the displayed name; param is then used for units,
                // description and the Update binding.
                param = mDataSource.GetEpochParameter(lbl.Text);

                lbl = new MonoSpaceLabel();
                lbl.TextAlign = ContentAlignment.TopRight;
                lbl.Text = "";
                lbl.Top = rowTop;
                lbl.Left = valPosn;
                lbl.Width = Convert.ToInt32(mPointValueWidth * mColWidth);
                lbl.Height = Convert.ToInt32(mRowHeight);
                // The Tag ties the value label back to its row; the hover, drag and popup code get
                // the row this way.
                lbl.Tag = paramRow;
                mPanel.Controls.Add(lbl);
                paramRow.ValueLabel = lbl;

                // Only value labels react to hover and drag; the other four labels have no
                // handlers.
                lbl.MouseEnter += new EventHandler(this.OnMouseEnterValueLabel);
                lbl.MouseLeave += new EventHandler(this.OnMouseLeaveValueLabel);
		        lbl.MouseMove += new MouseEventHandler(this.OnMouseMoveValueLabel);

                lbl.ContextMenuStrip = mValueContextMenuStrip;

                // The row is given the width in characters, not pixels, for its own value
                // formatting.
                paramRow.ValueWidth = mPointValueWidth;

                lbl = new MonoSpaceLabel();
                lbl.Text = "";
                lbl.Top = rowTop;
                lbl.Left = statPosn;
                lbl.Width = Convert.ToInt32(mPointStatusWidth * mColWidth);
                lbl.Height = Convert.ToInt32(mRowHeight);
                paramRow.StatusLabel = lbl;
                mPanel.Controls.Add(lbl);

                lbl = new MonoSpaceLabel();
                // A null Units attribute leaves the label text null; any other value is converted
                // to a string.
                lbl.Text = (param.GetAttribute("Units") == null) ? null : Convert.ToString(param.GetAttribute("Units"));
                lbl.Top = rowTop;
                lbl.Left = unitPosn;
                lbl.Width = Convert.ToInt32(mPointUnitWidth * mColWidth);
                lbl.Height = Convert.ToInt32(mRowHeight);
                mPanel.Controls.Add(lbl);
                paramRow.UnitsLabel = lbl;

                lbl = new MonoSpaceLabel();
                lbl.Text = (param.GetAttribute("Description") == null) ? null : Convert.ToString(param.GetAttribute("Description"));
                lbl.Top = rowTop;
                lbl.Left = descPosn;
                lbl.Width = Convert.ToInt32(mPointDescWidth * mColWidth);
                lbl.Height = Convert.ToInt32(mRowHeight);
                mPanel.Controls.Add(lbl);
                paramRow.DescLabel = lbl;

                //add to the param rows list, but the list order doesn't matter since items are
                //positioned by absolute value
                mParamRows.Add(paramRow);

                //bind the value
                paramRow.Param = param;
                // This subscription is what keeps the row updating. Dispose removes the same
                // handler, and the delegate with the same target and method matches it.
                param.Update += new UpdateEventHandler(paramRow.OnParamUpdate);
              }
              break;
          }
        }
      }

      // Pairs with the suspend before the loop, so all rows register as one batch.
      mDataSource.ResumeRegistrations();

      mPanel.ResumeLayout();
    }
    #region IIndexablePage Members

    /// <summary>
    /// Examines the document and registers information about the page - such as the
    /// format/description/title of the page as well as any displayed
    /// parameters/commands/arguments/etc.
    /// </summary>
    /// <param name="doc">The document to index.</param>
    /// <param name="info">The <see cref="IndexablePageInfo"/> that should be
    /// populated by this method.</param>
    public void IndexPage(XmlDocument doc, IPageInfoBuilder info)
    {
      //root element has the properties and child elements have sub items
      XmlElement root = doc.DocumentElement;
      // The data source reference is an empty string when the attribute is missing, and it is
      // passed along with every parameter name.
      string ds = root.GetAttribute("dataSourceRef");
      info.Title = root.GetAttribute("title");
      foreach (XmlNode child in root.GetElementsByTagName("Point"))
      {
        // Every Point element is indexed, including ones with blank or missing names that
        // SetSourceDoc skips.
        info.AddParameter(ds, ((XmlElement)child).GetAttribute("name"));
      }
    }
    #endregion


    /// <summary>
    /// Checks flags in a fixed priority order and returns the code of the first one set; a status
    /// carrying both Suspect and RedHigh gives "S". A flag counts as set when the masked value
    /// compares greater than Valid. When none match, it returns an empty string.
    /// </summary>
    public static string ShortStringFromStatus(ParamStatus status)
    {
      if ((status & ParamStatus.Suspect) > ParamStatus.Valid)
      {
        return "S";
      }
      else if ((status & ParamStatus.Questionable) > ParamStatus.Valid)
      {
        return "Q";
      }
      else if ((status & ParamStatus.RedHigh) > ParamStatus.Valid)
      {
        return "RH";
      }
      else if ((status & ParamStatus.RedLow) > ParamStatus.Valid)
      {
        return "RL";
      }
      else if ((status & ParamStatus.YellowHigh) > ParamStatus.Valid)
      {
        return "YH";
      }
      else if ((status & ParamStatus.YellowLow) > ParamStatus.Valid)
      {
        return "YL";
      }
      else if ((status & ParamStatus.DeltaHigh) > ParamStatus.Valid)
      {
        return "DH";
      }
      else if ((status & ParamStatus.DeltaLow) > ParamStatus.Valid)
      {
        return "DL";
      }
      else if ((status & ParamStatus.ApproachingCalibrationLimit) > ParamStatus.Valid)
      {
        return "AD";
      }
      else if ((status & ParamStatus.ReachedCalibrationLimit) > ParamStatus.Valid)
      {
        return "NL";
      }
      else if ((status & ParamStatus.BeyondCalibrationLimit) > ParamStatus.Valid)
      {
        return "CE";
      }
      return String.Empty;
    }
    /// <summary>
    /// Builds tab-separated text with a header line and then one line per row in list order, taken
    /// from the labels' current text, so it copies what is on screen.
    /// </summary>
    public override void CopyToClipboard()
    {
      string output = String.Empty;

      //add header row
      output = "Parameter" + "\t";
      output += "Value" + "\t";
      output += "Status" + "\t";
      output += "Units" + "\t";
      output += "Description" + Environment.NewLine;
      foreach (TextTileRow paramRow in mParamRows)
      {
        output += paramRow.NameLabel.Text + "\t";
        output += paramRow.ValueLabel.Text + "\t";
        output += paramRow.StatusLabel.Text + "\t";
        output += paramRow.UnitsLabel.Text + "\t";
        output += paramRow.DescLabel.Text + Environment.NewLine;
      }
      // Passing true asks the clipboard to keep the data after the application exits.
      Clipboard.SetDataObject(output, true);
      Application.DoEvents();
    }

    /// <summary>
    /// Unhooks every row from its parameter's Update event, with registrations suspended around the
    /// loop as in SetSourceDoc.
    /// </summary>
    public override void  Dispose()
    {
      EpochParam p = null;

      mDataSource.SuspendRegistrations();
      foreach (TextTileRow paramRow in mParamRows)
      {
        p = paramRow.Param;
        p.Update -= new UpdateEventHandler(paramRow.OnParamUpdate);
      }
      mDataSource.ResumeRegistrations();
    }
    #region Popup info support

    /// <summary>
    /// Assigning a new timer through the property detaches any earlier timer's Tick handler first,
    /// so a fast re-entry leaves only one pending tick.
    /// </summary>
    protected void OnMouseEnterValueLabel(object sender, EventArgs e)
    {
      if (mShowPopupInfo)
      {
        mEnteredRow = (MonoSpaceLabel)sender;
        // After 500 ms without a mouse-leave, mTimer_Tick shows the popup.
        mTimer = new Timer();
        mTimer.Interval = 500;
        mTimer.Enabled = true;
      }
    }
    /// <summary>
    /// Runs whether or not a popup appeared: it closes any popup and removes its parameter handler,
    /// stops and disposes a pending timer, and forgets the entered label.
    /// </summary>
    protected void OnMouseLeaveValueLabel(object sender, EventArgs e)
    {
      if (mPopupFrm != null)
      {
        mPopupFrm.Hide();
        mPopupFrm.RemoveParamEventHandler();
        mPopupFrm = null;
      }
      if (mTimer != null)
      {
        mTimer.Enabled = false;
        mTimer.Dispose();
        mTimer = null;
      }
      mEnteredRow = null;
    }

    /// <summary>
    /// Dragging with the left button starts a copy drag-drop that carries the row's parameter under
    /// the IParameter type key. The row is read from mEnteredRow, which the enter handler set.
    /// </summary>
    protected void OnMouseMoveValueLabel(object sender, MouseEventArgs e)
    {   

      if( e.Button == System.Windows.Forms.MouseButtons.Left)
      {
	      TextTileRow paramRow = (TextTileRow) mEnteredRow.Tag;

	      DataObject obj = new DataObject();
	      obj.SetData(typeof(IParameter), paramRow.Param);
	      paramRow.ValueLabel.DoDragDrop(obj, DragDropEffects.Copy);
      }
    }
    /// <summary>
    /// One-shot: the timer is stopped, disposed and cleared before the popup is built, so each
    /// hover shows at most one popup.
    /// </summary>
    private void mTimer_Tick(object sender, EventArgs e)
    {
      mTimer.Enabled = false;
      mTimer.Dispose();
      mTimer = null;

      // Screen rectangle of the hovered value label, used as the anchor for placing the popup.
      Rectangle rect = mEnteredRow.RectangleToScreen(mEnteredRow.ClientRectangle);

      Control myParent = mPanel.Parent;
      Form parentForm = null;
      do
      {
        if (myParent is Form)
        {
          parentForm = (Form)myParent;
          break;
        }
        myParent = myParent.Parent;
      } while (myParent != null);

      // Any exception while building or showing the popup is caught, and the hover then just shows
      // no popup.
      try
      {
        mPopupFrm = new ParamPopupPanel();
        TextTileRow paramRow = (TextTileRow)mEnteredRow.Tag;
        // The popup takes its format, alignment, width and precision from the row, so it matches
        // the row's current display settings.
        mPopupFrm.ValueFormatString = paramRow.DisplayFormat.ToString();
        mPopupFrm.FieldAlignment = ContentAlignment.MiddleRight;
        mPopupFrm.FieldLength = mPointValueWidth;
        mPopupFrm.ValueFormat = ORSFProject.GetDisplayFormat(paramRow.DisplayFormat, paramRow.Param);
        mPopupFrm.ValuePrecision = paramRow.PointValuePrecision;
        mPopupFrm.Param = paramRow.Param;
        mPopupFrm.Location = GDIUtils.GetPopupRectangle(Screen.FromControl(mPanel).WorkingArea, rect, mPopupFrm.Size);
        mPopupFrm.ShowFloating();
      }
      catch (Exception)
      {
      }
    }
    #endregion
    /// <summary>
    /// The popup is first placed 5 px below and to the right of the box. Example: screen 1920x1080,
    /// box 100..300 wide and 1040..1060 high, popup 200x100. The first try at (105,1065) runs off
    /// the bottom. The right side fits, since 200 &lt; 1920-300-5, so left becomes 305. The top of
    /// 1045 still runs off, so it is lifted to 1080-100 and the result is (305,980).
    /// </summary>
    internal static Point GetPopupRectangle(Rectangle rectScreen, Rectangle rectBox, Size prefSize)
    {
      int popupLeft = 0;
      int popupTop = 0;
      bool isPlaced = false;

      // pad the display rect
      Point popupLocation = new Point(rectBox.Left + 5, rectBox.Bottom + 5);
      Rectangle rectPopup = new Rectangle(popupLocation, prefSize);

      // Only the bottom case tries the sides; right or left overflow alone just shifts the popup
      // sideways and keeps its top.
      if (rectScreen.Contains(rectPopup))
      {
        // popup should fit in the target rectangle, so return this offset
        return popupLocation;
      }
      else if (rectPopup.Bottom > rectScreen.Bottom)
      {
        // falls off the bottom
        if (prefSize.Width < (rectScreen.Right - rectBox.Right - 5))
        {
          // fits to the right
          popupLeft = rectBox.Right + 5;
          isPlaced = true;
        }
        else if ((prefSize.Width + 5) < (rectBox.Left - rectScreen.Left))
        {
          // fits to the left
          popupLeft = rectBox.Left - 5 - prefSize.Width;
          isPlaced = true;
        }
        // When neither side has room below the screen edge, control drops to the default
        // bottom-right corner.
        if (isPlaced)
        {
          popupTop = rectBox.Top + 5;
          if ((popupTop + prefSize.Height) > rectScreen.Bottom)
          {
            // item will be cut off the bottom, so move the whole thing up
            return new Point(popupLeft, rectScreen.Bottom - prefSize.Height);
          }
          else
          {
            return new Point(popupLeft, popupTop);
          }
        }
      }
      else if (rectPopup.Right > rectScreen.Right)
      {
        // overlaps to the right
        return new Point(rectScreen.Right - rectPopup.Width, rectPopup.Top);
      }
      else if (rectPopup.Left < rectScreen.Left)
      {
        // overlaps to the left
        return new Point(rectScreen.Left, rectPopup.Top);
      }

      // ok... default is fully overlap the tooltip
      return new Point(rectScreen.Right - prefSize.Width,
        rectScreen.Bottom - prefSize.Height);
    }

    #region printing

    /// <summary>
    /// Draws the grid frame and each row's five fields using a font scaled to fit the page, placing
    /// rows by their screen row index and fields by cell counts.
    /// </summary>
    public override void OnPrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs ea)
    {

      string prntStr = null;
      Font font = null;
      Color color;
      SolidBrush brush = null;
      float fontX = 0;
      float fontY = 0;
      float fontRowHeight = 0;
      float fontColWidth = 0;

      RectangleF rect = DisplayPageBase.CalcPrintArea(ea);
      Rectangle pageArea = Rectangle.FromLTRB(Convert.ToInt32(rect.Left),
        Convert.ToInt32(rect.Top), Convert.ToInt32(rect.Right), Convert.ToInt32(rect.Bottom));
      // The fitted font is created here and disposed at the end of this method.
      font = SetFontToFitPrintPage(ea.Graphics, pageArea);

      StringFormat format = StringFormat.GenericTypographic;
      format.FormatFlags = StringFormatFlags.NoWrap;
      // Cell size is measured again on the printer graphics, because its units differ from the
      // screen.
      SizeF strSize = ea.Graphics.MeasureString("".PadRight(80, 'I'), font, new PointF(0, 0), format);
      fontColWidth = strSize.Width / 80f;
      fontRowHeight = strSize.Height;
      format.Alignment = StringAlignment.Near;

      // draw the .frame
      ea.Graphics.DrawRectangle(Pens.Black, new Rectangle(pageArea.Left, pageArea.Top,
        Convert.ToInt32(fontColWidth * mCols), Convert.ToInt32(fontRowHeight * mRows)));

      foreach (TextTileRow paramRow in mParamRows)
      {

        prntStr = paramRow.NameLabel.Text;

        // White and light gray text, readable on the dark screen background, are swapped for black
        // and dark gray on paper; every other color is kept.
        switch (paramRow.NameLabel.ForeColor.Name)
        {
          case "White":
            color = Color.Black;
            break;
          case "LightGray":
            color = Color.DarkGray;
            break;
          default:
            color = paramRow.NameLabel.ForeColor;
            break;
        }
        // One brush per row, disposed at the end of each loop pass.
        brush = new SolidBrush(color);

        // The name field starts at the left edge of the margin bounds.
        fontX = ea.MarginBounds.Left;
        // Dividing Top by the screen row height gives back the 0-based row, because Top was set to
        // (row - 1) * mRowHeight, less the panel's scroll (AutoScrollPosition.Y is 0 or negative).
        // Document row 3 becomes index 2.
        int intRow = Convert.ToInt32((paramRow.NameLabel.Top - mPanel.AutoScrollPosition.Y) / mRowHeight);
        fontY = pageArea.Top + fontRowHeight * intRow;
        ea.Graphics.DrawString(prntStr,
                               font,
                               brush,
                               fontX,
                               fontY,
                               format);

        prntStr = paramRow.ValueLabel.Text;
        format.Alignment = StringAlignment.Far;
        // With far alignment the x position is the right edge, so the value ends one cell before
        // the status column. Each field starts one gap cell after the previous one, as on screen.
        fontX = pageArea.Left + fontColWidth * (mPointNameWidth + 1 + mPointValueWidth);
        ea.Graphics.DrawString(prntStr,
                               font,
                               brush,
                               fontX,
                               fontY,
                               format);

        prntStr = paramRow.StatusLabel.Text;
        format.Alignment = StringAlignment.Near;
        // Status starts after the name, the value and two gap cells; with the defaults that is
        // 16+12+2 = 30 cells.
        fontX = pageArea.Left + fontColWidth * (mPointNameWidth + mPointValueWidth + 2);
        ea.Graphics.DrawString(prntStr,
                               font,
                               brush,
                               fontX,
                               fontY,
                               format);

        prntStr = paramRow.UnitsLabel.Text;
        // Each later field adds the previous width and one more gap cell: units at 16+12+2+3 = 33
        // cells and description at 33+8+1 = 42 with the defaults.
        fontX = pageArea.Left + fontColWidth *
          (mPointNameWidth + mPointValueWidth + mPointStatusWidth + 3);
        ea.Graphics.DrawString(prntStr,
                               font,
                               brush,
                               fontX,
                               fontY,
                               format);

        prntStr = paramRow.DescLabel.Text;
        fontX = pageArea.Left + fontColWidth *
                (mPointNameWidth + mPointValueWidth + mPointStatusWidth + mPointUnitWidth + 4);
        ea.Graphics.DrawString(prntStr,
                               font,
                               brush,
                               fontX,
                               fontY,
                               format);
        brush.Dispose();
      }
      font.Dispose();
    }
    /// <summary>
    /// Starts from the screen font size and steps by half points. If that size is too big it goes
    /// down until one fits or 6 pt is reached. If it fits it goes up until the next step is too
    /// big, then keeps the last fitting size, with a cap of 120 pt. For example, 10 and 10.5 fit
    /// but 11 does not, so the result is 10.5. The caller owns the returned font.
    /// </summary>
    private Font SetFontToFitPrintPage(Graphics g, Rectangle MarginBounds)
    {
      float fontSize = mPanel.Font.Size;
      bool found = false;
      Font testFont = mPanel.Font;
      float minSize = 6;
      float maxSize = 120;

      // we'd better be sure that our minimum size font fits or we'll 
      // be in a never ending loop.
      if (IsFontTooBigForPrinting(g, MarginBounds, testFont))
      {
        // search downwards by 1/2 point until we find a font that fits.
        while (!found)
        {
          fontSize -= .5f;
          testFont = new Font(mPanel.Font.FontFamily, fontSize, mPanel.Font.Style);
          if (!IsFontTooBigForPrinting(g, MarginBounds, testFont))
          {
            found = true;
          }
          if (fontSize <= minSize)
          {
            found = true;
          }
          testFont.Dispose();
        }
      }
      else
      {
        // search upwards by 1/2 point until we find a font that fits.
        while (!found)
        {
          fontSize += .5f;
          testFont = new Font(mPanel.Font.FontFamily, fontSize, mPanel.Font.Style);
          if (IsFontTooBigForPrinting(g, MarginBounds, testFont))
          {
            fontSize -= .5f;
            found = true;
          }
          if (fontSize >= maxSize)
          {
            found = true;
          }
          testFont.Dispose();
        }
      }
      return new Font(mPanel.Font.FontFamily, fontSize, mPanel.Font.Style);
    }

    /// <summary>
    /// Uses a line of mCols 'W' characters as a wide worst case for width, and mRows times one line
    /// height for height.
    /// </summary>
    private bool IsFontTooBigForPrinting(Graphics g, Rectangle MarginBounds, Font fnt)
    {
      SizeF windowSize = new SizeF();
      StringFormat format = StringFormat.GenericTypographic;
      format.FormatFlags = StringFormatFlags.NoWrap;

      windowSize = g.MeasureString("".PadLeft(mCols, 'W'), fnt, new PointF(0, 0), format);
      return ((windowSize.Width > MarginBounds.Width || windowSize.Height * mRows > MarginBounds.Height));

    }

    #endregion printing

    public override bool SupportsPrinting()
    {
      return true;
    }
    public override bool SupportsCopyToClipboard
    {
      get { return true; }
    }
    #region context menu
    /// <summary>
    /// The items are cleared and rebuilt on every opening. The row is found by matching mEnteredRow
    /// against each value label; when the list is empty no items are added and mCurrentParamRow
    /// becomes null.
    /// </summary>
    public void cms_Opening(object sender, System.ComponentModel.CancelEventArgs e)
    {
      Control ctrl = mValueContextMenuStrip.SourceControl;

      mValueContextMenuStrip.Items.Clear();

      // fetch the row and see if the parameter was already deleted
      TextTileRow paramRow = null;

      foreach (TextTileRow row in mParamRows)
      {
        paramRow = row;
        if (this.mEnteredRow == row.ValueLabel)
        {
          break;
        }
      }

      if (paramRow != null)
      {
        // format options
        ToolStripMenuItem formatDrop = new ToolStripMenuItem();
        formatDrop.Text = "Format";

        //  populate drop down menu with displayformat enum values
        foreach (DisplayFormat displayfmt in Enum.GetValues(typeof(DisplayFormat)))
        {
          // Each Tag holds the enum value, which both format handlers cast back.
          formatDrop.DropDownItems.Add(displayfmt.ToString(), null, OnSetDisplayFormat).Tag = displayfmt;
        }
        formatDrop.DropDownOpening += OnDisplayFormatMenuOpening;
        mValueContextMenuStrip.Items.Add(formatDrop);


        // precision options
        formatDrop = new ToolStripMenuItem();
        formatDrop.Text = "Precision";

        //  populate drop down menu with precision values (upto 10 arbitrarily)
        for (int prec = 0; prec <= 10; prec++)
        {
          // Item index equals the precision value, which lets OnPrecisionMenuOpening index the
          // items directly.
          formatDrop.DropDownItems.Add(prec.ToString(), null, OnSetPrecisison).Tag = prec;
        }
        formatDrop.DropDownOpening += OnPrecisionMenuOpening;
        mValueContextMenuStrip.Items.Add(formatDrop);

        // raw / eu item
        mValueContextMenuStrip.Items.Add(new ToolStripSeparator());

        // The EU and Raw items have no click handler of their own; cms_ItemClick matches them by
        // text.
        formatDrop = new ToolStripMenuItem("Show EU value");
        if (paramRow.DisplayRaw == false)
        {
          formatDrop.Checked = true;
        }
        mValueContextMenuStrip.Items.Add(formatDrop);

        formatDrop = new ToolStripMenuItem("Show Raw value");
        if (paramRow.DisplayRaw)
        {
          formatDrop.Checked = true;
        }
        mValueContextMenuStrip.Items.Add(formatDrop);

        IParameter prm = paramRow.Param;

        if (prm != null)
        {
          mValueContextMenuStrip.Items.Add(new ToolStripSeparator());

          formatDrop = new ToolStripMenuItem();
          formatDrop.Text = "Pages containing this parameter";


          // this is a handle for the addition of the actual page items
          // non-null entry is required for the dropdown to be populated
          formatDrop.DropDownItems.Add("-");
          formatDrop.DropDownOpening += CreatePageList;
          mValueContextMenuStrip.Items.Add(formatDrop);

          // Plotting is offered only for values that are neither DateTime nor byte arrays, and,
          // for an EpochParam, only when its DefaultConversion is not String.
          if (!(prm.Value is System.DateTime) && !(prm.Value is Byte[]))
          {
            if (!(prm is EpochParam) || ((TLMConversionType)prm.GetAttribute("DefaultConversion") != TLMConversionType.String))
            {
              mValueContextMenuStrip.Items.Add("Instant plot of this parameter");
            }
          }
          mValueContextMenuStrip.Items.Add("Instant scroll page of this parameter");
        }
      }
      mCurrentParamRow = paramRow;
      e.Cancel = false;

    }

    /// <summary>
    /// esures that the appropriate item is selected
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="ea"></param>
    private void OnDisplayFormatMenuOpening(object sender, EventArgs ea)
    {
      ToolStripMenuItem dropDown = (ToolStripMenuItem)sender;
      // Highlights the item whose tagged format equals the current row's format.
      DisplayFormat currentfmt = mCurrentParamRow.DisplayFormat;

      foreach (ToolStripItem item in dropDown.DropDownItems)
      {
        if ((DisplayFormat)(item.Tag) == currentfmt)
        {
          item.Select();
          break;
        }
      }
    }

    /// <summary>
    /// performs the set value based on the selected item
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="args"></param>
    private void OnSetDisplayFormat(object sender, EventArgs args)
    {
      ToolStripItem item = (ToolStripItem)sender;

      // UpdateOutput redraws the value at once in the new format.
      mCurrentParamRow.DisplayFormat = (DisplayFormat)(item.Tag);
      mCurrentParamRow.UpdateOutput();
    }

    /// <summary>
    /// ensures that the appropriate item is selected
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="ea"></param>
    private void OnPrecisionMenuOpening(object sender, EventArgs ea)
    {
      // Only precisions from 0 to 10 have a menu item, so other values select nothing.
      int precision = mCurrentParamRow.PointValuePrecision;

      // need some bounds checking here before setting select property
      if (precision >= 0 && precision <= 10)
      {
        ((ToolStripMenuItem)sender).DropDownItems[precision].Select();
      }
    }

    /// <summary>
    /// gets the value of the selected item and sets the precision field
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="args"></param>
    private void OnSetPrecisison(object sender, EventArgs args)
    {
      ToolStripItem item = (ToolStripItem)sender;

      mCurrentParamRow.PointValuePrecision = Convert.ToInt32(item.Tag);
      mCurrentParamRow.UpdateOutput();
    }

    private void CreatePageList(object sender, EventArgs args)
    {
      ToolStripMenuItem ddItem = (ToolStripMenuItem)sender;
      ddItem.DropDownItems.Clear();

      // The parameter name is upper-cased with the invariant culture and matched exactly against
      // index keys.
      HashSet<IPageInfo> pageList = PagesContainingParameter(mDataSource, mCurrentParamRow.Param.Name.ToUpperInvariant());
      foreach (IPageInfo pageInfo in pageList)
      {
        ddItem.DropDownItems.Add(pageInfo.Title, null, OpenPage).Tag = pageInfo.Uri;
      }
    }

    private static HashSet<IPageInfo> PagesContainingParameter(IDataSource dataSource, string mnemonic)
    {
      HashSet<IPageInfo> hset = new HashSet<IPageInfo>();

      // Index keys that match the predicate map to page sets; merging them into one set keeps each
      // page once.
      Dictionary<string, HashSet<IPageInfo>> iiDict = dataSource.Project.IndexService.FindPagesByMnemonic(
        new Predicate<string>(mnemonic.Equals));

      foreach (HashSet<IPageInfo> subset in iiDict.Values)
      {
        foreach (IPageInfo pageRef in subset)
        {
          hset.Add(pageRef);
        }
      }
      return hset;
    }

    /// <summary>
    /// open page requested via click on p/d/f/c context menu item
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="args"></param>
    private void OpenPage(object sender, EventArgs args)
    {
      ToolStripItem item = (ToolStripItem)sender;

      Uri pageUri = (Uri)item.Tag;
      // The item's Tag holds the page Uri set by CreatePageList.
      mDataSource.SatmonKernel.LoadDoc(pageUri);
    }


    /// <summary>
    /// Dispatches on the clicked item's text. UpdateOutput then runs after every click, so the EU
    /// and Raw toggles show at once.
    /// </summary>
    public void cms_ItemClick(object sender, ToolStripItemClickedEventArgs e)
    {
      switch (e.ClickedItem.Text)
      {
        case "Show EU value":
          mCurrentParamRow.DisplayRaw = false;
          break;
        case "Show Raw value":
          mCurrentParamRow.DisplayRaw = true;
          break;

        case "Instant plot of this parameter":
          OpenInstantPlot(this, new EventArgs());
          break;
        case "Instant scroll page of this parameter":
          OpenInstantScrollPage(this, new EventArgs());
          break;
      }
      mCurrentParamRow.UpdateOutput();
    }

    private void OpenInstantPlot(object sender, EventArgs args)
    {
      // Uses the project's template URL when set, otherwise a fixed page path resolved against the
      // project root. The mnemonic parameter, encoded by QueryUtils, is appended after "?" before
      // the page is loaded.
      Uri retVal = (Uri)mDataSource.Project.GetProjectProperty("InstantPlotTemplateUrl");
      if (retVal == null)
      {
        Uri root = (Uri)mDataSource.Project.GetProjectProperty(ProjectProperties.ProjectRoot);
        retVal = new Uri(root, "Pages/InstantLinePlot.xml");
      }

      if (retVal == null)
      {
        return;
      }

      Dictionary<string, string> additionalParameters = new Dictionary<string, string>();
      additionalParameters.Add("mnemonic", mCurrentParamRow.Param.Name);
      retVal = new Uri(retVal.ToString() + "?" + QueryUtils.EncodeParameters(additionalParameters));
      mDataSource.SatmonKernel.LoadDoc(retVal);

    }

    /// <summary>
    /// open scroll page requested via click on p/d/f/c context menu item
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="args"></param>
    private void OpenInstantScrollPage(object sender, EventArgs args)
    {
      // Same URL rule as OpenInstantPlot, with the scroll page template property and path.
      Uri retVal = (Uri)mDataSource.Project.GetProjectProperty("InstantScrollPageTemplateUrl");
      if (retVal == null)
      {
        Uri root = (Uri)mDataSource.Project.GetProjectProperty(ProjectProperties.ProjectRoot);
        retVal = new Uri(root, "Pages/InstantScrollPage.xml");
      }

      if (retVal == null)
      {
        return;
      }

      Dictionary<string, string> additionalParameters = new Dictionary<string, string>();
      additionalParameters.Add("mnemonic", mCurrentParamRow.Param.Name);
      retVal = new Uri(retVal.ToString() + "?" + QueryUtils.EncodeParameters(additionalParameters));
      mDataSource.SatmonKernel.LoadDoc(retVal);
    }
    #endregion

    /// <summary>
    /// Icon shown for pages of this type, taken from the assembly resources.
    /// </summary>
    public override Icon DefaultIcon
    {
      get { return Properties.Resources.alphanumericIcon; }
    }
  }
}
