/*
 * Lists the .CR2 raw files and subfolders of a directory as a horizontally scrolling strip of
 * thumbnails, and declares the enums and structs used for JPEG markers, TIFF tags and image
 * metadata. Setting ThumbList.Directory scans the folder and rebuilds m_aDirElements in a fixed
 * order: raw images first, then an up-folder entry unless the path is a drive root, then
 * subfolders. It also resizes the scroll bar. OnPaint draws each element in one fixed-width slot,
 * shifted left by the scroll value. A mouse click maps its x position back to a slot index. Folder
 * clicks navigate by assigning Directory again, and raw-image clicks are reported to the parent
 * form, whose returned rectangle is outlined on the selected thumb.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Reflection;

namespace FocusPockus
{
   internal enum DirElemType { RawImage, SubDir, UpDir };
   internal struct DirElement
   {
      //If it is a raw image, it contains a thumbnail of the image, else
      //it contains an image indicating a folder, a SD-card or a CF-card.
      internal Bitmap thumb;
      /// <summary>
      /// Pre-rendered image of the name, filled only when the owner's FileNamesAsBmp is set; name
      /// stays null for the up-folder entry.
      /// </summary>
      internal Bitmap bmpText;
      internal DirElemType type;
      internal string name;
   }
   internal class ThumbList : ScrollableControl
   {
      private bool bVGA;
      protected MainForm m_owner;
      protected HScrollBar m_scrollBar;
      protected Bitmap m_bmpFolder;
      protected Bitmap m_FolderUp;
      protected Bitmap m_bmpCR2;
      protected Bitmap m_bmpCompactFlash;
      protected Bitmap m_bmpSecureDigital;
      protected SolidBrush m_BackBrush;
      protected Pen m_SelectionPen;
      protected Pen m_ViewRectPen;
      /// <summary>
      /// Zero until the first paint measures the font. The hit test in ThumbList_MouseDown also
      /// uses it, so before that paint the clickable band lacks the text line.
      /// </summary>
      protected int m_iFontHeight;
      protected DirElement[] m_aDirElements;
      /// <summary>
      /// -1 means no raw image is selected; only a RawImage click sets it, and either folder click
      /// resets it.
      /// </summary>
      protected int m_iSelectedDirElemIdx;
      /// <summary>
      /// Tells OnPaint whether the name bitmaps belong to the current list. The Directory setter
      /// clears it in text mode, so switching to bitmap mode later regenerates them on the next
      /// paint.
      /// </summary>
      protected bool m_bNameBmpsGenerated;
      internal string m_strDirectory;
      /// <summary>
      /// Layout sizes in pixels. One slot is m_iThumbWidth + m_iInterThumbSpace = 80 wide, and the
      /// interspace is split into halves of 4 on each side of a thumb.
      /// </summary>
      internal static int m_iThumbWidth   = 72;
      internal static int m_iInterThumbSpace = 8;
      internal static int m_iThumbHeight  = 48;
      internal static int m_iThumb_TextSpace = 2;

      /// <summary>
      /// Loads the five icons from embedded resources and wires up scrolling and clicking. The
      /// scroll bar gets its size only when Directory is set, because it depends on the control's
      /// size at that moment.
      /// </summary>
      internal ThumbList()
      {
         m_scrollBar = new HScrollBar();
         Controls.Add(m_scrollBar);
         m_scrollBar.ValueChanged += new EventHandler(ThumbList_ScrollBarValueChange);
         MouseDown += new MouseEventHandler(ThumbList_MouseDown);
         m_BackBrush    = new SolidBrush(BackColor);
         m_SelectionPen = new Pen(Color.Blue);
         m_ViewRectPen  = new Pen(Color.Red);
         Assembly asm = Assembly.GetExecutingAssembly();
         m_bmpFolder        = new Bitmap(asm.GetManifestResourceStream("FocusPockus.Folder.png"));
         m_FolderUp         = new Bitmap(asm.GetManifestResourceStream("FocusPockus.FolderUp.png"));
         m_bmpCR2           = new Bitmap(asm.GetManifestResourceStream("FocusPockus.CR2.png"));
         m_bmpCompactFlash  = new Bitmap(asm.GetManifestResourceStream("FocusPockus.CompactFlash.png"));
         m_bmpSecureDigital = new Bitmap(asm.GetManifestResourceStream("FocusPockus.SecureDigital.png"));
         m_iSelectedDirElemIdx = -1;
      }
      internal MainForm Owner { set { m_owner = value; } }
      /// <summary>
      /// Replaces the thumbnail of the selected raw image and repaints; it does nothing while no
      /// raw image is selected.
      /// </summary>
      internal Bitmap SelectedElemThumb
      {
          set
          {
              if (m_iSelectedDirElemIdx >= 0)
              {
                  m_aDirElements[m_iSelectedDirElemIdx].thumb = value;
                  Invalidate();
              }
          }
      }
      public String Directory
      {
         get { return m_strDirectory; }
         // Paths use '/' as separator. The scroll bar is laid out on every assignment, leaving a
         // 32-pixel strip to its left, even when the path does not exist and nothing else changes.
         // The list is built in two passes: counting first, so the array is sized exactly.
         set
         {
            m_scrollBar.Height   = 15;
            m_scrollBar.Location = new Point(32, Height - m_scrollBar.Height);
            m_scrollBar.Width    = Width - 32;
            if (System.IO.Directory.Exists(value))
            {
               m_strDirectory = value;
               DirectoryInfo dirInfo = new DirectoryInfo(value);
               //Entry for each subdirectory and .CR2 file
               FileSystemInfo[] aInfo = dirInfo.GetFileSystemInfos();
               int n;
               int j = 0;
               // Counts subdirectories and files ending in .cr2 in any letter case. The filling
               // loops below use the same tests, so n reaches exactly j.
               foreach (FileSystemInfo info in aInfo)
                  if (((info.Attributes & FileAttributes.Directory)
                      == FileAttributes.Directory)
                    ||info.Name.EndsWith(".cr2")||info.Name.EndsWith(".CR2")
                    ||info.Name.EndsWith(".Cr2")
                    ||info.Name.EndsWith(".cR2")) j++;
               bool bSubDirUp = false;
               // A path whose last two characters are ':/' is treated as a drive root such as C:/
               // and gets no up entry; any other path adds one slot.
               if (value.Substring(value.Length-2, 2) != ":/")
               {
                  //Add an up-dir-entry
                  j++;
                  bSubDirUp = true;
               }
               // The name bitmaps of the folder left are released
               if (m_aDirElements != null)
                  foreach (DirElement elem in m_aDirElements)
                     if (elem.bmpText != null) elem.bmpText.Dispose();
               // The fresh array has every field at its default, so bmpText stays null until
               // CreateNameBitmap fills it.
               m_aDirElements = new DirElement[j];
               n = 0;
               // Raw files take the first slots, then the up entry, then folders. Painting and hit
               // testing go purely by index, so this is the left-to-right order on screen.
               foreach (FileSystemInfo info in aInfo)
               {
                  if (info.Name.EndsWith(".cr2")||info.Name.EndsWith(".CR2")
                    ||info.Name.EndsWith(".Cr2")
                    ||info.Name.EndsWith(".cR2"))
                  {
                     m_aDirElements[n].name = info.Name;
                     m_aDirElements[n].type = DirElemType.RawImage;
                     m_aDirElements[n].thumb = m_bmpCR2;
                     n++;
                  }
               }
               if (bSubDirUp)
               {
                  m_aDirElements[n].type  = DirElemType.UpDir;
                  m_aDirElements[n].thumb = m_FolderUp;
                  n++;
               }
               foreach (FileSystemInfo info in aInfo)
               {
                  if ((info.Attributes & FileAttributes.Directory)
                    == FileAttributes.Directory)
                  {
                     m_aDirElements[n].name = info.Name;
                     // Reads m_owner, so Owner must be set before Directory is first assigned.
                     if (m_owner.FileNamesAsBmp)
                         CreateNameBitmap(n);
                     m_aDirElements[n].type = DirElemType.SubDir;
                     // The names 'SD Card' and 'CF Card' are matched case-sensitively and get card
                     // icons; any other folder gets the plain folder icon.
                     if (info.Name == "SD Card")
                        m_aDirElements[n].thumb = m_bmpSecureDigital;
                     else if (info.Name == "CF Card")
                        m_aDirElements[n].thumb = m_bmpCompactFlash;
                     else
                        m_aDirElements[n].thumb = m_bmpFolder;
                     n++;
                  }
               }
               if (j > 0)
               {
                  // The scroll range is the full strip width: 10 entries give 10 * 80 = 800
                  // pixels. A page is one control width, and a small step is a tenth of it.
                  m_scrollBar.Maximum       = j * (m_iThumbWidth + m_iInterThumbSpace);
                  m_scrollBar.LargeChange   = Width;
                  m_scrollBar.SmallChange   = m_scrollBar.LargeChange / 10;
                  m_scrollBar.Value         = 0;
               }
               else
               {
                  m_scrollBar.Maximum       = 0;
                  m_scrollBar.LargeChange   = 0;
                  m_scrollBar.SmallChange   = 0;
               }
               // In bitmap mode the name bitmaps are rendered for every entry here, including the
               // folder ones already made in the loop above.
               if (m_owner.FileNamesAsBmp == true)
                  GenerateNameBitmaps();
               else
                  m_bNameBmpsGenerated = false;
               Invalidate();
            }
         }
      }
      private Rectangle rectToDraw;
      /// <summary>
      /// Adds the scroll offset to the click and divides by the 80-pixel slot width: a click at x
      /// 30 with scroll 100 gives strip x 130 and index 1. Clicks below the thumb-plus-text band
      /// keep index -1, and so do indices past the end; both are ignored.
      /// </summary>
      private void ThumbList_MouseDown(object sender, MouseEventArgs e)
      {
         Point ptn = new Point();
         ptn.X = e.X + m_scrollBar.Value;
         ptn.Y = e.Y;
         int i = -1;
         if (ptn.Y < m_iThumbHeight + m_iThumb_TextSpace
                      + m_iFontHeight + m_iInterThumbSpace)
         {
            i = ptn.X / (m_iThumbWidth + m_iInterThumbSpace);
         }
         if (i >= 0 && i < m_aDirElements.Length)
         {
            switch(m_aDirElements[i].type)
            {
            case DirElemType.UpDir:
               m_iSelectedDirElemIdx = -1;
               rectToDraw.Width = rectToDraw.Height = 0;
               String strParent;
               // The parent is the text before the last '/': C:/Photos/Trip gives C:/Photos. If
               // only 'C:' remains, the slash is appended so the root test in the setter
               // recognises it.
               strParent  =  m_strDirectory.Substring(0, m_strDirectory.LastIndexOf("/"));
               if (strParent.EndsWith(":")) strParent += "/";
               Directory  = strParent;
               break;
            case DirElemType.SubDir:
               m_iSelectedDirElemIdx = -1;
               rectToDraw.Width = rectToDraw.Height = 0;
               // Appends the folder name, adding '/' unless the path already ends with one, as a
               // drive root does. The assignment rebuilds m_aDirElements.
               Directory  = m_strDirectory
                            + (Directory.EndsWith("/")==true ?
                             m_aDirElements[i].name : ("/" + m_aDirElements[i].name));
               break;
            case DirElemType.RawImage:
               m_iSelectedDirElemIdx = i;
               Invalidate();
               // Converts the click into a pixel inside the thumbnail by removing the slot start
               // and the 4-pixel half gap. For strip x 130 at index 1 this gives 130 - 80 - 4 =
               // 46. The result is then clamped to 0..71 and 0..47, so a click in the margin maps
               // to the nearest edge pixel.
               int iXinThumb = ptn.X - i * (m_iThumbWidth + m_iInterThumbSpace) - (m_iInterThumbSpace >> 1);
               int iYinThumb = ptn.Y - (m_iInterThumbSpace >> 1);
               int iX, iY;
               if (iXinThumb < 0)                iX  =  0;
               else if (iXinThumb >= m_iThumbWidth)   iX  =  m_iThumbWidth-1;
               else                                   iX  =  iXinThumb;
               if (iYinThumb < 0)                iY  =  0;
               else if (iYinThumb >= m_iThumbHeight)  iY  =  m_iThumbHeight-1;
               else                                   iY  =  iYinThumb;
               // Parent must be a MainForm. It receives the full file path and the clicked thumb
               // pixel and returns a rectangle in thumb coordinates; OnPaint outlines that
               // rectangle in red while this element stays selected.
               rectToDraw = ((MainForm)Parent).RawClicked(
                                    m_strDirectory + "/" + m_aDirElements[i].name,
                                    iX, iY);
               break;
            }
         }
      }
      private void ThumbList_ScrollBarValueChange(object sender, EventArgs e)
      {
          Invalidate();
      }
      /// <summary>
      /// Draws every element, including those scrolled out of view, at x minus the scroll value.
      /// Because OnPaintBackground does nothing, every gap around thumbs and text has to be filled
      /// here, or stale pixels remain.
      /// </summary>
      protected override void OnPaint(PaintEventArgs e)
      {
         base.OnPaint(e);
         Graphics g  =  e.Graphics;
         // The text height is measured once and cached for later paints and for hit testing.
         if (m_iFontHeight == 0)
         {
            SizeF szSizeOfN  =  g.MeasureString("TEST", Font);
            //Every thumb has the same height, because we set them all equal
            //when loading, so we can measure the height of a string and keep it.
            m_iFontHeight    =  (int)(szSizeOfN.Height + 0.5);
         }
         //Now, start drawing the thumbs
         int x       = m_iInterThumbSpace >> 1;
         int y       = m_iInterThumbSpace >> 1;
         //First empty the whole background, because the "InterThumbSpace"
         //will not be drawn after that.
         g.FillRectangle(m_BackBrush, 0, 0,
                           ClientRectangle.Width, y);
         // In bitmap mode only the 2-pixel gap under the thumbs is cleared, because each name
         // bitmap covers the area below it. In text mode everything below the thumbs is cleared
         // before the strings are drawn.
         if (m_owner.FileNamesAsBmp)
         {
             if (m_bNameBmpsGenerated == false)
                 GenerateNameBitmaps();
             g.FillRectangle(m_BackBrush, 0, y+m_iThumbHeight,
                               ClientRectangle.Width, m_iThumb_TextSpace);
         }
         else
             g.FillRectangle(m_BackBrush, 0, y + m_iThumbHeight, ClientRectangle.Width,
                               ClientRectangle.Height-y - m_iThumbHeight);
         // Clears the half gap to the left of the first thumb; it scrolls along with the strip.
         g.FillRectangle(m_BackBrush, -m_scrollBar.Value, 0,
                           m_iInterThumbSpace>>1, m_iThumbHeight
                           + m_iThumb_TextSpace + m_iFontHeight + m_iInterThumbSpace);
         int i = 0;
         foreach (DirElement thumb in m_aDirElements)
         {
            if (thumb.thumb != null)
               g.DrawImage(thumb.thumb,
                  new Rectangle(x - m_scrollBar.Value, y,
                                m_iThumbWidth, m_iThumbHeight),
                  0, 0, thumb.thumb.Width, thumb.thumb.Height,
                  GraphicsUnit.Pixel);
            // Clears the full interspace to the right of each thumb, which also covers the next
            // slot's left half gap.
            g.FillRectangle( m_BackBrush, x+m_iThumbWidth - m_scrollBar.Value, y,
                              m_iInterThumbSpace, m_iThumbHeight);
            // Needs a bmpText for every element; GenerateNameBitmaps has already run above
            // whenever the flag was false.
            if (m_owner.FileNamesAsBmp)
            {
               g.DrawImage(m_aDirElements[i].bmpText,
                  x - m_scrollBar.Value, y + m_iThumbHeight + m_iThumb_TextSpace);
            }
            else
            {
               string strToShow;
               SizeF szSize  =  g.MeasureString(thumb.name, Font);
               // A name wider than a thumb is cut by an estimated character count, less two for
               // the ellipsis. A 20-character name measuring 120 pixels averages 6 pixels per
               // character, so 72 / 6 - 2 = 10 characters plus '...' are shown.
               if (szSize.Width > m_iThumbWidth)
               {
                  float fAvgCharWidth = szSize.Width / thumb.name.Length;
                  int iCharsThatFit   = (int)(m_iThumbWidth / fAvgCharWidth - 2);
                  strToShow = thumb.name.Substring(0, iCharsThatFit) + "...";
               }
               else strToShow = thumb.name;
               // Only entries that have a name get a caption.
               if (strToShow != null)
               {
                  szSize = g.MeasureString(strToShow, Font);
                  float fCentered = (m_iThumbWidth - szSize.Width) / 2;
                  g.DrawString(strToShow, Font,
                     Brushes.Black,
                     new RectangleF( x+fCentered-m_scrollBar.Value,
                                     y+m_iThumbHeight+m_iThumb_TextSpace,
                                     m_iThumbWidth, m_iFontHeight) );
               }
            }
            // The red view rectangle is shifted from thumb coordinates into control coordinates.
            // The blue frame spans the whole slot, including both half gaps and the text line.
            if (i == m_iSelectedDirElemIdx)
            {
               if (rectToDraw.Width != 0 && rectToDraw.Height != 0)
               {
                  Rectangle rInThumb = rectToDraw;
                  rInThumb.X += x - m_scrollBar.Value;
                  rInThumb.Y += y;
                  g.DrawRectangle(m_ViewRectPen, rInThumb);
               }
               Rectangle rSel = new Rectangle(
                                    x - (m_iInterThumbSpace>>1) - m_scrollBar.Value, 0,
                                    m_iThumbWidth + m_iInterThumbSpace,
                                    m_iThumbHeight + m_iThumb_TextSpace
                                    + m_iFontHeight + m_iInterThumbSpace);
               g.DrawRectangle(m_SelectionPen, rSel);
            }
            x += m_iThumbWidth + m_iInterThumbSpace;
            i++;
         }
         //Complete filling of the background, because the "InterThumbSpace"
         //between the last thumb and the right border wouldn't be drawn,
         //so fill the rest.
         if (x < ClientRectangle.Width)
            g.FillRectangle( m_BackBrush, x - m_scrollBar.Value, y,
                  ClientRectangle.Width - x, ClientRectangle.Height - y);
      }
      /// <summary>
      /// Paints nothing; OnPaint covers every region itself.
      /// </summary>
      protected override void OnPaintBackground(PaintEventArgs e)
      {
      }

      /// <summary>
      /// Renders a name bitmap for every entry and marks the set as current. It is called from the
      /// Directory setter and, on demand, from OnPaint.
      /// </summary>
      protected void GenerateNameBitmaps()
      {
          for (int i = 0; i < m_aDirElements.Length; i++)
              CreateNameBitmap(i);
          m_bNameBmpsGenerated = true;
      }

      /// <summary>
      /// Each bitmap is one slot wide and as tall as the control minus the thumb height, so it also
      /// blanks the area under the text. Any earlier bitmap at this index is disposed first. Names
      /// are truncated and centred with the same estimate OnPaint uses in text mode.
      /// </summary>
      protected void CreateNameBitmap(int iDirElemIdx)
      {
         if (m_aDirElements[iDirElemIdx].bmpText != null)
            m_aDirElements[iDirElemIdx].bmpText.Dispose();
         m_aDirElements[iDirElemIdx].bmpText =
            new Bitmap(m_iThumbWidth + m_iInterThumbSpace,
                       ClientRectangle.Height - m_iThumbHeight);
         Graphics g  =  Graphics.FromImage(m_aDirElements[iDirElemIdx].bmpText);
         g.Clear(BackColor);
         if (m_aDirElements[iDirElemIdx].name != null)
         {
            string strToShow;
            SizeF szSize = g.MeasureString(m_aDirElements[iDirElemIdx].name, Font);
            if (szSize.Width > m_iThumbWidth)
            {
               float fAvgCharWidth = szSize.Width / m_aDirElements[iDirElemIdx].name.Length;
               int iCharsThatFit   = (int)(m_iThumbWidth / fAvgCharWidth - 2);
               strToShow = m_aDirElements[iDirElemIdx].name.Substring(0, iCharsThatFit) + "...";
            }
            else strToShow = m_aDirElements[iDirElemIdx].name;
            szSize = g.MeasureString(strToShow, Font);
            float fCentered = (m_iThumbWidth - szSize.Width) / 2;
            g.DrawString(strToShow, Font, Brushes.Black, (int)fCentered, 0);
         }
         g.Dispose();
      }
   }
   /*
    * 
    * Start JPEG related
    * 
    */
   internal enum JpegMarkers : ushort
   {
      /// <summary>
      /// Two-byte marker codes, written with the 0xFF prefix byte as the high byte.
      /// </summary>
      JpegStart = 0xFFD8, SOFbaseline = 0xFFC0, SOFlossless = 0xFFC3,
      HuffmanTable = 0xFFC4, StartOfScan = 0xFFDA, DefRestartInterval = 0xFFDD,
      JpegEnd = 0xFFD9
   }
   /*
    * 
    * Start TIFF/CR2 related
    * 
    */
   internal enum TIFFtags : ushort
   {
      ImageWidth = 0x100, ImageHeight = 0x101, BitsPerChannel = 0x102,
      Compression = 0x103, ImageDescription = 0x010E, CamMake = 0x010F,
      CamModel = 0x0110, StripOffset = 0x0111, Orientation = 0x0112,
      ChannelsPerPixel = 0x0115, DateTime = 0x0132, Artist = 0x013B,
      Copyright = 0x8298, ShutterSpeed = 0x829A, Apperture = 0x829D,
      EXIF = 0x8769, ExposureProgram = 0x8822, ISOspeed = 0x8827,
      DateTimeOriginal = 0x9003, DateTimeDigitized = 0x9004,
      FocalLength = 0x920A, ExposureBias = 0x9204, MaxAperture = 0x9205,
      MeteringMode = 0x9207, MakersNote = 0x927C, Contrast = 0xA408,
      Saturation = 0xA409, Sharpness = 0xA40A, DNGversion = 0xC612,
      CanonSpecific = 0xC5D8, CanonCR2Slices = 0xC640,
      MkerNoteArtist = 0x0009, MkerNoteWB = 0x4001
   }
   internal enum ByteOrder { LITTLE_ENDIAN, BIG_ENDIAN };
   internal enum ExpProgram : ushort {
        Null = 0, Manual, Normal, ApperturePriority, ShutterPriority,
        CreativeProgram, ActionProgram, PortraitProgram, LandscapeProgram
   }
   internal enum MeteringMode : ushort {
        Null = 0, Average, CenterWeightedAverage, Spot, MultiSpot, Pattern, Partial, Other = 255
   }
   /// <summary>
   /// Holds one Tag per field of interest read from a single TIFF image file directory.
   /// </summary>
   internal struct TiffIFD
   {
      internal Tag width, height, bitsPerChannel, channelsPerPixel,
               compression, stripOffset, camMake, camModel,
               dateTime, artist, copyright, imageDescription, orientation,
               shutterSpeed, apperture, focalLength,
               exposureProgram, isoSpeed, meteringMode, DNGversion,
               canonSpecific, jpegRestartInterval;
   }
   internal struct Metadata
   {
        internal uint uiImageWidth, uiImageHeight, uiRealWidth, uiRealHeight,
            uiRealImgOffsetX, uiRealImgOffsetY,
            uiChannelCount, uiBitsPerChannel;
        internal DateTime dtDateTime;
        internal string strCamMake, strCamModel;
        internal Rational ratlShutterSpeed;
        internal decimal decShutterSpeed, decApperture;
        internal ExpProgram exposureProgram;
        internal decimal decFocalLength;
        internal uint uiISOspeed;
        internal MeteringMode meteringMode;
        internal string strArtist;
        internal float[] WB;
   }
   /*
    * 
    * End TIFF/CR2 related
    * 
    */
}
