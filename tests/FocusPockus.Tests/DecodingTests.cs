using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using Xunit;

namespace FocusPockus.Tests
{
 public class DecodingTests
 {
  // 96 samples a row, 32 rows: the real area starts at 75,13 and is 20 by 18 for the default model
  static short[,] Mosaic()
  {
   short[,] as2 = Cr2Writer.Noise(32, 96);
   as2[13, 75] = 0;
   as2[30, 94] = 4095;
   return as2;
  }

  static CR2Reader Decode(byte[] abFile, double dTolerance)
  {
   CR2Reader reader = Cr2Writer.Open(Cr2Writer.TempFile(abFile));
   reader.AutoContrastTolerance = dTolerance;
   Assert.True(reader.ReadMetadata());
   reader.ReadRaw();
   return reader;
  }

  [Fact]
  public void SlicedScanDecodesToTheMosaicEncoded()
  {
   short[,] asMosaic = Mosaic();
   // Slices 30, 30 and 36 over 32 rows, which three does not divide
   CR2Reader reader = Decode(Cr2Writer.Write(asMosaic, 30, iLastTileWidth: 36), 0);

   Assert.Equal(asMosaic, reader.RawData);
   Assert.Equal(72, reader.Thumbnail.Width);
   Assert.Equal(48, reader.Thumbnail.Height);
  }

  [Fact]
  public void FlatFourteenBitPictureGivesAGreyThumbnail()
  {
   // At 14 bits the reader starts its predictors at 8192, not the writer's 2048, so every 4000
   // decodes as 10144. A flat picture is not stretched; 10144 is 2536 at 12 bits, grey 157.
   short[,] asFlat = new short[32, 96];
   for (int k = 0; k < asFlat.Length; k++) asFlat[k/96, k%96] = 4000;
   byte[] abFile = Cr2Writer.Write(asFlat, 0);
   abFile[0x406] = 14;
   CR2Reader reader = Decode(abFile, 0.1);

   Assert.Equal(Color.FromArgb(157, 157, 157).ToArgb(), reader.Thumbnail.GetPixel(0, 0).ToArgb());
  }

  [Fact]
  public void SlicesThatDoNotMakeUpTheRowAreRejected()
  {
   // The last slice 0 wide: 30, 30 and 30 leave 6 of the 96 columns
   byte[] abFile = Cr2Writer.Write(Mosaic(), 30, iLastTileWidth: 36);
   abFile[0x284] = 0;
   CR2Reader reader = Cr2Writer.Open(Cr2Writer.TempFile(abFile));
   Assert.True(reader.ReadMetadata());

   Assert.Equal("Invalid Canon tile layout", Assert.Throws<InvalidFileContentException>(() => reader.ReadRaw()).Message);
  }

  [Fact]
  public void AutoContrastStretchesBetweenTheTolerancePercentiles()
  {
   // Distinct values 500, 505, ... over the 360 samples of the real area; 10 % cuts 36 a side
   short[,] asMosaic = new short[32, 96];
   for (int k = 0; k < 360; k++)
    asMosaic[13 + k/20, 75 + k%20] = (short)(500 + 5*k);
   CR2Reader reader = Decode(Cr2Writer.Write(asMosaic, 0), 10);

   short[] asReal = Enumerable.Range(0, 360).Select(k => reader.RawData[13 + k/20, 75 + k%20]).ToArray();
   Assert.Equal(37, asReal.Count(s => s == 0));
   Assert.Equal(37, asReal.Count(s => s == 4095));
   // 1400 lies between 680 and 2115
   Assert.Equal((1400-680)*4095/(2115-680), asReal[180]);
  }

  [Theory]
  [InlineData(Cr2Writer.DEFAULT_MODEL, 74, 12)]
  [InlineData("Canon EOS 400D DIGITAL", 42, 18)]
  [InlineData("Canon EOS 350D DIGITAL", 42, 14)]
  [InlineData("Canon EOS 5D", 90, 34)]
  // Thai counts years from another era; the file's date is Gregorian whatever the culture
  [InlineData(Cr2Writer.DEFAULT_MODEL, 74, 12, "th-TH")]
  public void MetadataAndBlackBordersOfTheModel(string strModel, int iLeft, int iTop, string strCulture = "")
  {
   CR2Reader reader = Cr2Writer.Open(Cr2Writer.TempFile(Cr2Writer.Write(Mosaic(), 48, strModel)));
   CultureInfo ciOld = Thread.CurrentThread.CurrentCulture;
   Thread.CurrentThread.CurrentCulture = new CultureInfo(strCulture);
   try { Assert.True(reader.ReadMetadata()); }
   finally { Thread.CurrentThread.CurrentCulture = ciOld; }
   Metadata meta = reader.Meta;

   Assert.Equal("Canon", meta.strCamMake);
   Assert.Equal(strModel, meta.strCamModel);
   Assert.Equal(new DateTime(2008, 5, 17, 14, 30, 5), meta.dtDateTime);
   Assert.Equal(250u, meta.ratlShutterSpeed.uiDenominator);
   Assert.Equal(5.6m, meta.decApperture);
   Assert.Equal(400u, meta.uiISOspeed);
   Assert.Equal(50m, meta.decFocalLength);
   Assert.Equal(new uint[] { 48, 32, 2, 12 }, new[] { meta.uiImageWidth, meta.uiImageHeight, meta.uiChannelCount, meta.uiBitsPerChannel });
   Assert.Equal(new uint[] { (uint)iLeft+1, (uint)iTop+1, (uint)(96-iLeft-2), (uint)(32-iTop-2) },
    new[] { meta.uiRealImgOffsetX, meta.uiRealImgOffsetY, meta.uiRealWidth, meta.uiRealHeight });
  }

  [Theory]
  [InlineData(0, (byte)'X', "Unrecognizable byte order")]
  [InlineData(2, (byte)43, "Cannot read this raw format!")]
  [InlineData(0x400, (byte)0, "Invalid JPEG block start")]
  public void FilesThatAreNoCanonRawAreRejected(int iPos, byte bt, string strMessage)
  {
   byte[] abFile = Cr2Writer.Write(Mosaic(), 48);
   abFile[iPos] = bt;
   string strFile = Cr2Writer.TempFile(abFile);

   InvalidFileContentException ex = Assert.Throws<InvalidFileContentException>(() => Cr2Writer.Open(strFile).ReadMetadata());
   Assert.Equal(strMessage, ex.Message);
  }
 }
}
