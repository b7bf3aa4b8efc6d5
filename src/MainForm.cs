/*
 * Main window: settings are read first, then a fixed layout of thumbnail strip, view box, settings
 * button and centred animation panel is built. When a CR2 thumbnail is clicked, RawClicked decodes
 * the file only if it is not the one shown, passes its raw data to the view, centres the view on
 * the click scaled to image size and returns the matching rectangle in thumbnail pixels.
 * SaveSettings writes the dialog back into the fields and the config file; closing stores the
 * current folder when that option is on.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;

namespace FocusPockus
{
 #region MainForm
 class MainForm : Form
 {
  protected Button btnSettings;

  /// <summary>
  /// The Bayer clock ends the load animation and starts the demosaic animation, which ends at the
  /// full colour clock.
  /// </summary>
  protected Bitmap bmpClockBayer = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("FocusPockus.ClockBayer.png"));
  protected Bitmap bmpClockFullcolor = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("FocusPockus.ClockFullcolor.png"));

  protected ThumbList ThumbList;
  protected ViewBox ViewBox;
  protected AnimPanel aniPanel;



                CfgFile config = new CfgFile("FocusPockus.cfg");



                /// <summary>
                /// Initial values are the defaults kept when a key is missing or cannot be parsed.
                /// </summary>
                bool m_bShowRawLoadAnim = true;
  bool m_bShowDemosaicAnim = true;
  bool m_bSaveStartPosition = true;
  string m_strStartPosition = null;
  double m_dAutoContrastTolerance = 0.1;
  int m_iViewHeight = 180, m_iViewWidth = 180;
  bool m_bFNamesAsBmp = true;
  internal bool FileNamesAsBmp { get { return m_bFNamesAsBmp; }}
  /// <summary>
  /// Name of the raw file whose data the view holds; RawClicked compares it to skip decoding again
  /// and clears it after a failed load.
  /// </summary>
  protected string m_strShownImage;
  protected Metadata m_ShownImgMeta;

  [STAThread]
  public static void Main()
  {
   Application.Run(new MainForm());
  }

  /// <summary>
  /// ReadSettings must run first, because InitializeComponent takes the view size and start folder
  /// from the fields it fills.
  /// </summary>
  internal MainForm()
  {
   ReadSettings();
   InitializeComponent();
  }

                /// <summary>
                /// Returns a new array of the same element type holding the first min(old, new)
                /// elements, e.g. 5 elements resized to 8 keep all 5 and gain 3 default values.
                /// </summary>
                static internal Array ResizeArray(Array aResizee, uint uiNewLen)
  {
   Type aType = aResizee.GetType().GetElementType();
   Array aNewArray = Array.CreateInstance(aType, (int)uiNewLen);
   Array.Copy(aResizee, 0, aNewArray, 0, Math.Min(aResizee.Length, (int)uiNewLen));
   return aNewArray;
  }


  /// <summary>
  /// x and y are in thumbnail pixels. Only names ending in .cr2 in any capitalisation are handled;
  /// any other name, or a failed decode, returns an empty rectangle.
  /// </summary>
  internal Rectangle RawClicked(string strRawFileName, int x, int y)
  {
   Rectangle rectRet = new Rectangle();

   RawReader rawReader = null;

   if (strRawFileName.EndsWith(".CR2") || strRawFileName.EndsWith(".cr2") || strRawFileName.EndsWith(".Cr2") || strRawFileName.EndsWith(".cR2"))
   {
    // Clicking the thumbnail of the image already shown skips decoding and only moves the view.
    if (strRawFileName != m_strShownImage)
    {
     rawReader = new CR2Reader();
     rawReader.AutoContrastTolerance = m_dAutoContrastTolerance;
     
     // With the load animation on, the reader gets this form as Owner and the panel runs from no
     // image to the Bayer clock.
     if (m_bShowRawLoadAnim)
     {
      rawReader.Owner = this;
      aniPanel.StartBitmap = null;
      aniPanel.EndBitmap = bmpClockBayer;
      aniPanel.Reset();
      aniPanel.Visible = true;
     }
     else
     {
      rawReader.Owner = null;
      aniPanel.Visible = false;
     }
     try
     {
      // Only InvalidFileContentException is caught below; a false ReadMetadata is turned into one
      // so it takes the same error path, and other exceptions leave the method.
      rawReader.OpenRaw(strRawFileName);
      if (!rawReader.ReadMetadata())
       throw new InvalidFileContentException("No raw image found in this file");
      m_ShownImgMeta = rawReader.Meta;
      ViewBox.NullRawData();
      rawReader.ReadRaw();
     }
     catch (InvalidFileContentException ex)
     {
      aniPanel.Visible = false;
      MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
      // The strip painted while the message was open still shows the previous frame
      ThumbList.Invalidate();
      // The view's data may be released already, so the image shown before is decoded again
      m_strShownImage = null;
      return rectRet;
     }

     ThumbList.SelectedElemThumb = rawReader.Thumbnail;
    }

    // With the demosaic animation on, the view gets this form as Owner and the panel runs from the
    // Bayer clock to the full colour one.
    if (m_bShowDemosaicAnim)
    {
     ViewBox.Owner = this;
     aniPanel.StartBitmap = bmpClockBayer;
     aniPanel.EndBitmap = bmpClockFullcolor;
     aniPanel.Reset();
     aniPanel.Visible = true;
    }
    else
    {
     ViewBox.Owner = null;
     aniPanel.Visible = false;
    }

    // Reached only after a successful decode above, so rawReader is set; the file is recorded as
    // shown only once the view has its data.
    if (strRawFileName != m_strShownImage)
    {
     ViewBox.SetRawData(rawReader.RawData,
      rawReader.Meta.uiRealImgOffsetX, rawReader.Meta.uiRealImgOffsetY,
      rawReader.Meta.uiRealWidth, rawReader.Meta.uiRealHeight);

     m_strShownImage = strRawFileName;
    }
    
    // Scales the click to image pixels, e.g. x = 80 on a 160 pixel wide thumbnail of a 5184 pixel
    // wide image gives 80/160*5184 = 2592.
    ViewBox.Center = new Point((int)((double)x/ThumbList.m_iThumbWidth*m_ShownImgMeta.uiRealWidth),
                     (int)((double)y/ThumbList.m_iThumbHeight*m_ShownImgMeta.uiRealHeight));
    

                aniPanel.Visible = false;

    // a rectangle to be displayed on top of the thumbnail, showing what's visible in the viewBox

                int iViewWidth = (int)(ViewBox.ClientSize.Width*ThumbList.m_iThumbWidth/(long)m_ShownImgMeta.uiRealWidth);
                // Both view sizes map back to thumbnail pixels by integer division, e.g. a 180
                // pixel wide view of a 5184 wide image on a 160 wide thumbnail gives 180*160/5184
                // = 5.
                int iViewHeight = (int)(ViewBox.ClientSize.Height*ThumbList.m_iThumbHeight/(long)m_ShownImgMeta.uiRealHeight);

    // The rectangle is centred on the click and kept inside the thumbnail; one passing the right
    // edge ends one pixel before it, e.g. width 5 at x = 158 on a 160 wide thumbnail starts at
    // 154.
    rectRet.X = x - (iViewWidth>>1);
    if (rectRet.X<0) rectRet.X = 0;
    else if (rectRet.X+iViewWidth>ThumbList.m_iThumbWidth)
     rectRet.X = ThumbList.m_iThumbWidth - iViewWidth-1;

    rectRet.Y = y - (iViewHeight>>1);
    if (rectRet.Y<0) rectRet.Y = 0;
    else if (rectRet.Y+iViewHeight>ThumbList.m_iThumbHeight)
     rectRet.Y = ThumbList.m_iThumbHeight - iViewHeight - 1;

    rectRet.Width = iViewWidth;
    rectRet.Height = iViewHeight;
   }
   return rectRet;
  }

  /// <summary>
  /// The animation flags and FileNamesAsBmp are on unless the value is exactly "0", so a missing
  /// key means on. Numbers missing, negative or out of range take their default; a badly formatted
  /// one keeps the field's initial value. The tolerance uses the invariant culture, as SaveSettings
  /// writes it.
  /// </summary>
  protected void ReadSettings()
  {
   string strCfgVal;
   strCfgVal = config["LoadAnimation"];
   m_bShowRawLoadAnim = strCfgVal=="0" ? false : true;
   strCfgVal = config["DemosaicAnimation"];
   m_bShowDemosaicAnim = strCfgVal=="0" ? false : true;
   strCfgVal = config["AutoContrastTolerance"];
   try { m_dAutoContrastTolerance = strCfgVal==null ? 0.1 : Double.Parse(strCfgVal, CultureInfo.InvariantCulture); if (m_dAutoContrastTolerance<0) throw new OverflowException(); }
   catch (FormatException) { MessageBox.Show("Invalid AutoContrastTolerance format in FocusPockus.cfg, using default", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1); }
   catch (OverflowException) { m_dAutoContrastTolerance = 0.1; MessageBox.Show("Invalid AutoContrastTolerance value in FocusPockus.cfg, using default", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1); }
   strCfgVal = config["ViewWidth"];
   try { m_iViewWidth = strCfgVal==null? 180 : int.Parse(strCfgVal); if (m_iViewWidth<0) throw new OverflowException();}
   catch (FormatException) { MessageBox.Show("Invalid ViewWidth format in FocusPockus.cfg, using default", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1); }
   catch (OverflowException) { m_iViewWidth = 180; MessageBox.Show("Invalid ViewWidth value in FocusPockus.cfg, using default", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1); }
   strCfgVal = config["ViewHeight"];
   try { m_iViewHeight = strCfgVal==null? 180 : int.Parse(strCfgVal); if (m_iViewHeight<0) throw new OverflowException();}
   catch (FormatException) { MessageBox.Show("Invalid ViewHeight format in FocusPockus.cfg, using default", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1); }
   catch (OverflowException) { m_iViewHeight = 180; MessageBox.Show("Invalid ViewHeight value in FocusPockus.cfg, using default", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1); }
   strCfgVal = config["SaveStartLocation"];
   try { m_bSaveStartPosition = strCfgVal==null ? true : int.Parse(strCfgVal)==0 ? false : true; }
   catch (FormatException) { MessageBox.Show("Invalid SaveStartLocation format in FocusPockus.cfg, using default", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1); }
   catch (OverflowException) { m_bSaveStartPosition = true; MessageBox.Show("Invalid SaveStartLocation value in FocusPockus.cfg, using default", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1); }
   m_strStartPosition = config["StartLocation"];
   strCfgVal = config["FileNamesAsBmp"];
   m_bFNamesAsBmp = strCfgVal=="0" ? false : true;
  }

  internal void AdvanceAnimation()
  {
   aniPanel.NextFrame();
  }

 #region WindowsFormsDesigner
  /// <summary>
  /// The controls are created before QvgaLayout sizes them, and the view box then gets the size
  /// read from the settings.
  /// </summary>
  private void InitializeComponent()
  {
   btnSettings = new System.Windows.Forms.Button();
   ViewBox = new ViewBox();
   ThumbList = new ThumbList();
   ThumbList.Owner = this;
   aniPanel = new AnimPanel();

   SuspendLayout();
   
   QvgaLayout();

   btnSettings.Name = "btnSettings";
   btnSettings.TabIndex = 0;
   btnSettings.Text = "Cfg";
   btnSettings.Click += new System.EventHandler(btnSettings_Click);

   ViewBox.Name = "ViewBox";
   ViewBox.TabIndex = 1;
   ViewBox.Size = new System.Drawing.Size(m_iViewWidth, m_iViewHeight);

   ThumbList.Location = new System.Drawing.Point(0, 0);
   ThumbList.AutoScroll = true;
   ThumbList.Name = "ThumbList";
   ThumbList.TabIndex = 2;
   ThumbList.Text = "ThumbList";

   // An empty or no longer existing start folder opens the program's own folder
   if (m_strStartPosition==null || m_strStartPosition=="" || !Directory.Exists(m_strStartPosition))
   {
    string strCurFile = Assembly.GetExecutingAssembly().GetName().CodeBase;
    strCurFile = new Uri(strCurFile).LocalPath.Replace('\\', '/');
    strCurFile = strCurFile.Substring(0, strCurFile.LastIndexOf("/"));

    ThumbList.Directory = strCurFile;
   }
   else
   {
    ThumbList.Directory = m_strStartPosition;
   }


   aniPanel.Visible = false;

   Controls.Add(btnSettings);
   Controls.Add(aniPanel);
   Controls.Add(ThumbList);
   Controls.Add(ViewBox);
   Text = "FocusPockus";
   Closing += new System.ComponentModel.CancelEventHandler(MainForm_Closing);
   Name = "MainForm";
   ResumeLayout(false);
  }

  /// <summary>
  /// Fixed sizes for a 238 by 290 client area; the panel is centred, e.g. X = 119 - 24 = 95.
  /// </summary>
  private void QvgaLayout()
  {
   ClientSize = new System.Drawing.Size(238, 290);
   ThumbList.Size = new System.Drawing.Size(238, 93);
   ViewBox.Location = new System.Drawing.Point(0, 96);
   aniPanel.Size = new System.Drawing.Size(48, 48);
   aniPanel.Location = new Point(ClientRectangle.X+(ClientRectangle.Width>>1)-(48/2), ClientRectangle.Y+(ClientRectangle.Height>>1)-(48/2));
   btnSettings.Size = new System.Drawing.Size(30, 24);
   btnSettings.Location = new System.Drawing.Point(0, 72);
  }
  /// <summary>
  /// Every size and position doubled; the panel's X works out to 238 - 48 = 190.
  /// </summary>
  private void VgaLayout()
  {
   ClientSize = new System.Drawing.Size(476, 580);
   ThumbList.Size = new System.Drawing.Size(476, 186);
   ViewBox.Location = new System.Drawing.Point(0, 192);
   aniPanel.Size = new System.Drawing.Size(96, 96);
   aniPanel.Location = new Point(ClientRectangle.X+(ClientRectangle.Width>>1)-(96/2), ClientRectangle.Y+(ClientRectangle.Height>>1)-(96/2));
   btnSettings.Size = new System.Drawing.Size(60, 48);
   btnSettings.Location = new System.Drawing.Point(0, 144);
  }

  /// <summary>
  /// The start folder box is editable only when the last folder is not remembered. The tolerance
  /// maps to a list index as (100 - tolerance)/0.1, e.g. 0.1 gives 999.
  /// </summary>
  private void btnSettings_Click(object sender, System.EventArgs e)
  {
   SettingsForm settingsForm = new SettingsForm();
   settingsForm.Caller = this;
   settingsForm.cboxRememberLastLoc.Checked = m_bSaveStartPosition;
   settingsForm.tboxStartLoc.Enabled = !m_bSaveStartPosition;
   settingsForm.tboxStartLoc.Text = ThumbList.Directory;
   settingsForm.cboxLoadAnim.Checked = m_bShowRawLoadAnim;
   settingsForm.cboxDemosaicAnim.Checked = m_bShowDemosaicAnim;
   settingsForm.updnAutoconTolerance.SelectedIndex = (int)((100.0M-new Decimal(m_dAutoContrastTolerance))/0.1M);
   settingsForm.updnViewWidth.Value = m_iViewWidth;
   settingsForm.updnViewHeight.Value = m_iViewHeight;
   settingsForm.cboxNamesAsBmp.Checked = m_bFNamesAsBmp;
   settingsForm.ShowDialog();
  }

  /// <summary>
  /// With remembering off, the typed folder opens at once, but StartLocation is saved from the
  /// folder shown, not the text box. The tolerance text uses the current culture. A changed view
  /// size resizes the view and rebuilds its bitmap before the new size is stored.
  /// </summary>
  internal void SaveSettings(SettingsForm settingsForm)
  {
   m_bSaveStartPosition = settingsForm.cboxRememberLastLoc.Checked;
   m_strStartPosition = settingsForm.tboxStartLoc.Text;
   if (!m_bSaveStartPosition) ThumbList.Directory = m_strStartPosition;
   m_bShowRawLoadAnim = settingsForm.cboxLoadAnim.Checked;
   m_bShowDemosaicAnim = settingsForm.cboxDemosaicAnim.Checked;
   m_dAutoContrastTolerance = Double.Parse(settingsForm.updnAutoconTolerance.Text);
   int iNewViewWidth = (int)settingsForm.updnViewWidth.Value;
   int iNewViewHeight = (int)settingsForm.updnViewHeight.Value;
   if (m_iViewWidth!=iNewViewWidth || m_iViewHeight!=iNewViewHeight)
   {
    ViewBox.ClientSize = new Size(iNewViewWidth, iNewViewHeight);
    ViewBox.CreateBitmap();
    // The new bitmap is filled again around the same centre
    ViewBox.Center = ViewBox.Center;
    m_iViewWidth = iNewViewWidth;
    m_iViewHeight = iNewViewHeight;
   }
   m_bFNamesAsBmp = settingsForm.cboxNamesAsBmp.Checked;

   config["LoadAnimation"] = m_bShowRawLoadAnim ? "1" : "0";
   config["DemosaicAnimation"] = m_bShowDemosaicAnim ? "1" : "0";
   config["AutoContrastTolerance"] = m_dAutoContrastTolerance.ToString(CultureInfo.InvariantCulture);
   config["ViewWidth"] = m_iViewWidth.ToString();
   config["ViewHeight"] = m_iViewHeight.ToString();
   config["SaveStartLocation"] = m_bSaveStartPosition ? "1" : "0";
   config["StartLocation"] = ThumbList.Directory;
   config["FileNamesAsBmp"] = m_bFNamesAsBmp ? "1" : "0";
   config.SaveFile();
  }
 #endregion

  /// <summary>
  /// Only with remembering on is the folder shown stored; otherwise the config file stays as last
  /// saved.
  /// </summary>
  private void MainForm_Closing(object sender, CancelEventArgs e)
  {
   if (m_bSaveStartPosition)
   {
    config["StartLocation"] = ThumbList.Directory;
    config.SaveFile();
   }
  }
 }
 #endregion
}
