using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FocusPockus.Tests
{
 /// <summary>
 /// Writes a small CR2: IFD0 (Make, Model, DateTime, EXIF pointer), the EXIF IFD, the raw IFD
 /// (StripOffset, 0xC5D8, 0xC640 slices) and a lossless JPEG of the mosaic (12 bits, 2 channels,
 /// predictor 1, every difference length coded in 4 bits).
 /// </summary>
 static class Cr2Writer
 {
  internal const string DEFAULT_MODEL = "Canon EOS 20D";

  /// <summary>Slices of iTileWidth, the last one iLastTileWidth wide (0: iTileWidth).</summary>
  internal static byte[] Write(short[,] asMosaic, int iTileWidth, string strModel = DEFAULT_MODEL, int iLastTileWidth = 0)
  {
   byte[] ab = new byte[0x400];
   void U16(int iPos, uint ui) { ab[iPos] = (byte)ui; ab[iPos+1] = (byte)(ui>>8); }
   void U32(int iPos, uint ui) { U16(iPos, ui & 0xFFFF); U16(iPos+2, ui>>16); }
   void Str(int iPos, string str) { Encoding.ASCII.GetBytes(str).CopyTo(ab, iPos); }
   // Entries as tag, type, count, value or offset
   void Ifd(int iPos, uint uiNext, params uint[] aui)
   {
    U16(iPos, (uint)aui.Length/4);
    for (int i = 0; i < aui.Length/4; i++)
    {
     U16(iPos+2+12*i, aui[4*i]); U16(iPos+4+12*i, aui[4*i+1]);
     U32(iPos+6+12*i, aui[4*i+2]); U32(iPos+10+12*i, aui[4*i+3]);
    }
    U32(iPos+2+3*aui.Length, uiNext);
   }
   Str(0, "II"); U16(2, 42); U32(4, 8);
   Ifd(8, 0x100, 0x10F,2,6,0x200, 0x110,2,(uint)strModel.Length+1,0x210, 0x132,2,20,0x240, 0x8769,4,1,0x80);
   Str(0x200, "Canon"); Str(0x210, strModel); Str(0x240, "2008:05:17 14:30:05");
   Ifd(0x80, 0, 0x829A,5,1,0x260, 0x829D,5,1,0x268, 0x8827,3,1,400, 0x920A,5,1,0x270);
   U32(0x260, 1); U32(0x264, 250); U32(0x268, 56); U32(0x26C, 10); U32(0x270, 50); U32(0x274, 1);
   Ifd(0x100, 0, 0x111,4,1,0x400, 0xC5D8,4,1,1, 0xC640,3,3,0x280);
   int iH = asMosaic.GetLength(0), iW = asMosaic.GetLength(1);
   if (iLastTileWidth == 0) iLastTileWidth = iTileWidth;
   int iBefore = iTileWidth > 0 ? (iW-iLastTileWidth)/iTileWidth : 0;
   U16(0x280, (uint)iBefore); U16(0x282, (uint)iTileWidth); U16(0x284, (uint)iLastTileWidth);
   // The scan holds the slices left to right, each with all rows of its columns top to bottom
   List<short> lstScan = new List<short>();
   for (int t = 0, iLeft = 0; t <= iBefore; t++, iLeft += iTileWidth)
    for (int y = 0; y < iH; y++)
     for (int x = iLeft; x < (t < iBefore ? iLeft + iTileWidth : iW); x++)
      lstScan.Add(asMosaic[y, x]);

   List<byte> lst = new List<byte>(ab) { 0xFF, 0xD8 };
   void Seg(int iMarker, params byte[] abData)
   {
    lst.AddRange(new byte[] { 0xFF, (byte)iMarker, (byte)((abData.Length+2)>>8), (byte)(abData.Length+2) });
    lst.AddRange(abData);
   }
   Seg(0xC3, 12, (byte)(iH>>8), (byte)iH, (byte)(iW/2>>8), (byte)(iW/2), 2, 1,0x11,0, 2,0x11,0);
   // One table per channel: 13 codes of 4 bits for the lengths 0..12
   byte[] abDht = new byte[60];
   for (int t = 0; t < 2; t++)
   {
    abDht[30*t] = (byte)t; abDht[30*t+4] = 13;
    for (int s = 0; s < 13; s++) abDht[30*t+17+s] = (byte)s;
   }
   Seg(0xC4, abDht);
   Seg(0xDA, 2, 1,0x00, 2,0x11, 1,0,0);

   int iBits = 0, iBitCount = 0;
   void Put(int iVal, int iCount)
   {
    for (int b = iCount-1; b >= 0; b--)
    {
     iBits = iBits<<1 | (iVal>>b & 1);
     if (++iBitCount == 8)
     {
      lst.Add((byte)iBits);
      if (iBits == 0xFF) lst.Add(0);
      iBits = iBitCount = 0;
     }
    }
   }
   int[] aiPred = { 2048, 2048 }, aiRow = new int[iW];
   for (int y = 0; y < iH; y++)
    for (int x = 0; x < iW; x++)
    {
     aiRow[x] = lstScan[y*iW + x];
     int iDiff = aiRow[x] - (x < 2 ? aiPred[x] : aiRow[x-2]);
     if (x < 2) aiPred[x] = aiRow[x];
     int iLen = 0;
     while (Math.Abs(iDiff)>>iLen != 0) iLen++;
     Put(iLen, 4);
     if (iLen > 0) Put(iDiff < 0 ? iDiff + (1<<iLen) - 1 : iDiff, iLen);
    }
   Put(0, (8-iBitCount) % 8);
   lst.AddRange(new byte[] { 0xFF, 0xD9 });
   return lst.ToArray();
  }

  /// <summary>A mosaic of values 0..4095 that hold no pattern.</summary>
  internal static short[,] Noise(int iHeight, int iWidth)
  {
   Random rnd = new Random(1);
   short[,] as2 = new short[iHeight, iWidth];
   for (int y = 0; y < iHeight; y++)
    for (int x = 0; x < iWidth; x++)
     as2[y, x] = (short)rnd.Next(4096);
   return as2;
  }

  internal static CR2Reader Open(string strFile)
  {
   CR2Reader reader = new CR2Reader();
   reader.OpenRaw(strFile);
   return reader;
  }

  internal static string TempFile(byte[] ab)
  {
   string strFile = Path.GetTempFileName();
   File.WriteAllBytes(strFile, ab);
   return strFile;
  }
 }
}
