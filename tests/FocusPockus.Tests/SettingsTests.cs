/*
 * Drives the settings of MainForm through FocusPockus.cfg in the temporary current folder that
 * FormTestBase sets up. Each test writes or leaves out the file, builds a MainForm (which reads
 * the file as it is built), and checks the strip's folder, the view size, the dialog's controls or
 * the file's text. The dialog is opened by clicking the settings button inside WhenModal, whose
 * timer hands the modal SettingsForm to a callback. Changes of culture are always undone in a
 * finally block.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FocusPockus.Tests
{
 public class SettingsTests : FormTestBase
 {
  /// <summary>Shows the form, clicks Cfg and hands the open dialog to handle.</summary>
  static void InDialog(MainForm form, Action<SettingsForm> handle)
  {
   form.Show();
   // The callback must close the dialog (OK, Cancel, Reset then Close), or PerformClick never
   // returns.
   WhenModal(((Button)Field(form, "btnSettings")).PerformClick, f => handle((SettingsForm)f));
  }

  /// <summary>
  /// Controls[string] searches only the form's direct children, so each button must sit directly on
  /// the dialog.
  /// </summary>
  static void Press(Form f, string strButton) { ((Button)f.Controls[strButton]).PerformClick(); }

  [Fact]
  public void FirstStartWritesTheDefaultsAndOpensTheProgramFolder()
  {
   // Slashes and no trailing slash, the form in which the strip reports its folder.
   string strProgramDir = AppDomain.CurrentDomain.BaseDirectory.Replace('\\', '/').TrimEnd('/');
   using (MainForm form = new MainForm())
    Assert.Equal(strProgramDir, Strip(form).Directory);

   // The folder started empty, so this file was written by the form built above.
   CfgFile cfg = new CfgFile(CfgPath);
   foreach (string strKey in new[] { "LoadAnimation", "DemosaicAnimation", "SaveStartLocation", "FileNamesAsBmp" })
    Assert.Equal("1", cfg[strKey]);
   Assert.Equal("0.1", cfg["AutoContrastTolerance"]);
   Assert.Equal("180", cfg.ReadString("ViewWidth"));
   Assert.Equal("180", cfg["ViewHeight"]);
   Assert.Equal(strProgramDir, cfg["StartLocation"]);

   // The file's 0.1 stays 0.1 where the decimal separator is a comma
   CultureInfo ciOld = Thread.CurrentThread.CurrentCulture;
   // In de-DE the decimal separator is a comma, so "0.1" must not be parsed with the current
   // culture.
   Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
   try { using (MainForm form = new MainForm()) Assert.Equal(0.1, (double)Field(form, "m_dAutoContrastTolerance")); }
   finally { Thread.CurrentThread.CurrentCulture = ciOld; }

   // An empty start folder, or one that no longer exists, opens the program folder too
   foreach (string strStart in new[] { "", m_strDir + "/gone" })
   {
    // Replaces the whole file, so every other key also falls back to its default.
    File.WriteAllText(CfgPath, "StartLocation=\"" + strStart + "\"\n");
    using (MainForm form = new MainForm())
     Assert.Equal(strProgramDir, Strip(form).Directory);
   }
  }

  [Fact]
  public void OkSavesTheValuesAndTheNextStartReadsThem()
  {
   // The '=' in the name must survive the file's key=value lines on the round trip.
   string strStart = m_strDir + "/a=b";
   Directory.CreateDirectory(strStart);
   using (MainForm form = new MainForm())
   {
    InDialog(form, dlg =>
    {
     Assert.True(dlg.cboxRememberLastLoc.Checked);
     dlg.cboxRememberLastLoc.Checked = false;
     dlg.tboxStartLoc.Text = strStart;
     dlg.cboxLoadAnim.Checked = false;
     dlg.updnAutoconTolerance.SelectedIndex = 995;
     dlg.updnViewWidth.Value = 200;
     Press(dlg, "btnOK");
    });
    // At once
    Assert.Equal(strStart, Strip(form).Directory);
    // Only the width was changed; the height keeps its default of 180.
    Assert.Equal(new Size(200, 180), View(form).ClientSize);
   }
   Assert.Equal(strStart, new CfgFile(CfgPath).ReadString("StartLocation"));
   // Kept to prove that Cancel and closing rewrite nothing.
   string strCfg = File.ReadAllText(CfgPath);

   using (MainForm form = new MainForm())
   {
    Assert.Equal(strStart, Strip(form).Directory);
    Assert.Equal(new Size(200, 180), View(form).ClientSize);
    InDialog(form, dlg =>
    {
     Assert.False(dlg.cboxRememberLastLoc.Checked);
     Assert.False(dlg.cboxLoadAnim.Checked);
     Assert.Equal("0.5", dlg.updnAutoconTolerance.Text);
     // Cancel changes nothing
     dlg.updnViewWidth.Value = 300;
     Press(dlg, "btnCancel");
    });
    Assert.Equal(new Size(200, 180), View(form).ClientSize);
   }
   Assert.Equal(strCfg, File.ReadAllText(CfgPath));

   // A key given twice, as after an edit by hand, takes its last value
   File.AppendAllText(CfgPath, "ViewWidth=150\n");
   using (MainForm form = new MainForm())
    Assert.Equal(150, View(form).ClientSize.Width);
  }

  [Theory]
  [InlineData("wide", "Invalid ViewWidth format in FocusPockus.cfg, using default")]
  [InlineData("-5", "Invalid ViewWidth value in FocusPockus.cfg, using default")]
  public void UnusableValueFallsBackToTheDefault(string strValue, string strMessage)
  {
   // StartLocation is given, so only the bad ViewWidth raises a message.
   File.WriteAllText(CfgPath, "ViewWidth=" + strValue + "\nStartLocation=" + m_strDir + "\n");
   MainForm form = null;

   // The message appears while the constructor runs; form is set once it is closed and the
   // constructor returns.
   Assert.Equal(strMessage, MessageOf(() => form = new MainForm()));
   Assert.Equal(180, View(form).ClientSize.Width);
   form.Dispose();
  }

  [Fact]
  public void ResetPutsTheDefaultsBack()
  {
   File.WriteAllText(CfgPath, "SaveStartLocation=0\nLoadAnimation=0\nDemosaicAnimation=0\nAutoContrastTolerance=2\nViewWidth=50\nViewHeight=60\nStartLocation=" + m_strDir + "\n");
   using (MainForm form = new MainForm())
    InDialog(form, dlg =>
    {
     // Every key in the file differs from its default, so each check below sees a value that Reset
     // changed.
     Press(dlg, "btnReset");
     Assert.True(dlg.cboxRememberLastLoc.Checked);
     // The start folder box is disabled while remembering the last folder is checked.
     Assert.False(dlg.tboxStartLoc.Enabled);
     Assert.True(dlg.cboxLoadAnim.Checked && dlg.cboxDemosaicAnim.Checked);
     Assert.Equal("0.1", dlg.updnAutoconTolerance.Text);
     Assert.Equal(new[] { 180m, 180m }, new[] { dlg.updnViewWidth.Value, dlg.updnViewHeight.Value });
     dlg.Close();
    });
  }

  [Theory]
  [InlineData("1", "/sub")]
  [InlineData("0", "")]
  public void ClosingWritesTheLastFolderOnlyWhenRemembering(string strRemember, string strExpected)
  {
   Directory.CreateDirectory(m_strDir + "/sub");
   File.WriteAllText(CfgPath, "SaveStartLocation=" + strRemember + "\nStartLocation=" + m_strDir + "\n");
   using (MainForm form = new MainForm())
   {
    form.Show();
    ClickEntry(form, "sub");
    // Closing the form is what writes the last folder; with "0" StartLocation stays m_strDir.
    form.Close();
   }
   Assert.Equal(m_strDir + strExpected, new CfgFile(CfgPath)["StartLocation"]);
  }
 }
}
