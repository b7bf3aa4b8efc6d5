using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace FocusPockus.Tests
{
 /// <summary>
 /// Runs in a temporary current folder, where MainForm reads and writes FocusPockus.cfg.
 /// </summary>
 public class FormTestBase : IDisposable
 {
  protected readonly string m_strDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
  readonly string m_strOldDir = Environment.CurrentDirectory;

  public FormTestBase()
  {
   Directory.CreateDirectory(m_strDir);
   Environment.CurrentDirectory = m_strDir;
  }

  public void Dispose()
  {
   Environment.CurrentDirectory = m_strOldDir;
   Directory.Delete(m_strDir, true);
  }

  /// <summary>Reads a non-public field, looking in the base classes too.</summary>
  internal static object Field(object o, string strName)
  {
   for (Type t = o.GetType(); ; t = t.BaseType)
   {
    FieldInfo fi = t.GetField(strName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
    if (fi != null) return fi.GetValue(o);
   }
  }

  /// <summary>Runs act; handle gets the first modal form (a dialog or a MessageBox) it opens.</summary>
  internal static void WhenModal(Action act, Action<Form> handle)
  {
   Timer timer = new Timer();
   timer.Interval = 50;
   timer.Tick += delegate
   {
    foreach (Form f in Application.OpenForms)
     if (f.Modal) { timer.Stop(); handle(f); return; }
   };
   timer.Start();
   try { act(); }
   finally { timer.Dispose(); }
  }

  /// <summary>
  /// Handles messages until done gives true or two seconds pass. Mono's DoEvents can wait on the
  /// X server for good when no message comes; the running timer wakes it.
  /// </summary>
  internal static void PumpUntil(Func<bool> done)
  {
   using (Timer timer = new Timer())
   {
    timer.Interval = 20;
    timer.Start();
    DateTime dtEnd = DateTime.Now.AddSeconds(2);
    while (!done() && DateTime.Now < dtEnd)
     Application.DoEvents();
   }
  }

  /// <summary>Closes the MessageBox that act shows and returns its text.</summary>
  internal static string MessageOf(Action act)
  {
   string strText = null;
   WhenModal(act, f => { strText = (string)Field(f, "msgbox_text"); f.Close(); });
   return strText;
  }

  protected string CfgPath { get { return Path.Combine(m_strDir, "FocusPockus.cfg"); } }

  internal static ThumbList Strip(MainForm form) { return (ThumbList)Field(form, "ThumbList"); }
  internal static ViewBox View(MainForm form) { return (ViewBox)Field(form, "ViewBox"); }
  internal static DirElement[] Entries(MainForm form) { return (DirElement[])Field(Strip(form), "m_aDirElements"); }

  internal static void Click(Control ctl, int x, int y)
  {
   typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)
    .Invoke(ctl, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
  }

  /// <summary>Clicks the entry of that name, x and y pixels into its thumbnail.</summary>
  internal static void ClickEntry(MainForm form, string strName, int x = 10, int y = 10)
  {
   int i = Array.FindIndex(Entries(form), e => e.name == strName);
   Click(Strip(form), i*80 + 4 + x, 4 + y);
  }
 }

 public class MainWindowTests : FormTestBase
 {
  public MainWindowTests()
  {
   File.WriteAllText(CfgPath, "StartLocation=\"" + m_strDir + "\"\n");
  }

  void WriteRaw(string strName, short[,] asMosaic)
  {
   File.WriteAllBytes(Path.Combine(m_strDir, strName), Cr2Writer.Write(asMosaic, asMosaic.GetLength(1)/2));
  }

  [Fact]
  public void StartsAndListsRawFilesUpEntryAndSubfolders()
  {
   WriteRaw("a.CR2", new short[32, 96]);
   WriteRaw("b.cr2", new short[32, 96]);
   foreach (string strSub in new[] { "SD Card", "CF Card", "sub" })
    Directory.CreateDirectory(Path.Combine(m_strDir, strSub));

   using (MainForm form = new MainForm())
   {
    ThumbList strip = Strip(form);
    DirElement[] aEntries = Entries(form);

    Assert.Equal(m_strDir, strip.Directory);
    Assert.Equal(new[] { "a.CR2", "b.cr2" }, aEntries.Take(2).Select(e => e.name).OrderBy(s => s));
    Assert.All(aEntries.Take(2), e => Assert.Same(Field(strip, "m_bmpCR2"), e.thumb));
    Assert.Equal(DirElemType.UpDir, aEntries[2].type);
    Assert.Same(Field(strip, "m_FolderUp"), aEntries[2].thumb);
    Assert.Equal(new[] { "CF Card", "SD Card", "sub" }, aEntries.Skip(3).Select(e => e.name).OrderBy(s => s));
    Assert.Same(Field(strip, "m_bmpSecureDigital"), aEntries.Single(e => e.name == "SD Card").thumb);
    Assert.Same(Field(strip, "m_bmpCompactFlash"), aEntries.Single(e => e.name == "CF Card").thumb);
    Assert.Same(Field(strip, "m_bmpFolder"), aEntries.Single(e => e.name == "sub").thumb);
    // The strip paints with no entry selected: no frame at the left edge of the first entry
    Bitmap bmp = new Bitmap(strip.Width, strip.Height);
    strip.DrawToBitmap(bmp, strip.ClientRectangle);
    Assert.NotEqual(((Pen)Field(strip, "m_SelectionPen")).Color.ToArgb(), bmp.GetPixel(0, 20).ToArgb());
   }
  }

  [Fact]
  public void ClicksEnterASubfolderAndGoUp()
  {
   Directory.CreateDirectory(Path.Combine(m_strDir, "sub"));
   using (MainForm form = new MainForm())
   {
    ClickEntry(form, "sub");
    Assert.Equal(m_strDir + "/sub", Strip(form).Directory);
    Assert.Equal(DirElemType.UpDir, Entries(form).Single().type);

    ClickEntry(form, null);
    Assert.Equal(m_strDir, Strip(form).Directory);
   }
  }

  [Fact]
  public void ClickOnRawShowsThumbnailAndViewAroundTheClick()
  {
   // Real area 340 by 210, larger than the 180 by 180 view
   WriteRaw("a.CR2", Cr2Writer.Noise(224, 416));
   using (MainForm form = new MainForm())
   {
    ClickEntry(form, "a.CR2", 36, 24);

    Bitmap bmpThumb = Entries(form)[0].thumb;
    Assert.Equal(new Size(72, 48), bmpThumb.Size);
    Assert.NotSame(Field(Strip(form), "m_bmpCR2"), bmpThumb);
    Assert.Equal(new Point(170, 105), View(form).Center);
    // 180 view pixels are 38 of the 72 thumbnail pixels across and 41 of the 48 down
    Assert.Equal(new Rectangle(17, 4, 38, 41), Field(Strip(form), "rectToDraw"));

    // The same file again is not decoded again; only the centre moves
    ClickEntry(form, "a.CR2", 40, 24);
    Assert.Same(bmpThumb, Entries(form)[0].thumb);
    Assert.Equal(new Point(188, 105), View(form).Center);
   }
  }

  [Fact]
  public void StripIsRepaintedWithoutTheFrameAfterTheMessage()
  {
   WriteRaw("a.CR2", new short[224, 416]);
   File.WriteAllText(Path.Combine(m_strDir, "x.CR2"), "text");
   using (MainForm form = new MainForm())
   {
    form.Show();
    ClickEntry(form, "a.CR2");
    Rectangle? rectPainted = null;
    Strip(form).Paint += delegate { rectPainted = (Rectangle)Field(Strip(form), "rectToDraw"); };
    PumpUntil(() => rectPainted != null);
    Assert.NotEqual(Rectangle.Empty, rectPainted.GetValueOrDefault());

    // While the message is open the strip shows x.CR2 with the frame of a.CR2
    MessageOf(() => ClickEntry(form, "x.CR2"));
    rectPainted = null;
    PumpUntil(() => rectPainted != null);
    Assert.Equal(Rectangle.Empty, rectPainted);
   }
  }

  [Theory]
  [InlineData(0, "Unrecognizable byte order")]
  [InlineData(0x100 + 2 + 12 + 1, "No raw image found in this file")]
  public void FileThatIsNoRawGivesMessageAndTheProgramGoesOn(int iPos, string strMessage)
  {
   // A text file named .CR2, or a CR2 whose raw IFD lost its 0xC5D8 tag
   byte[] abFile = Cr2Writer.Write(new short[32, 96], 48);
   abFile[iPos] = (byte)'x';
   File.WriteAllBytes(Path.Combine(m_strDir, "x.CR2"), abFile);
   using (MainForm form = new MainForm())
   {
    Rectangle rect = new Rectangle(1, 1, 1, 1);
    Assert.Equal(strMessage, MessageOf(() => rect = form.RawClicked(m_strDir + "/x.CR2", 10, 10)));

    Assert.Equal(Rectangle.Empty, rect);
    Assert.False(((Control)Field(form, "aniPanel")).Visible);
   }
  }
 }
}
