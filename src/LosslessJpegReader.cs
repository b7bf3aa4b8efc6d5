using System;
using System.Windows.Forms;

namespace FocusPockus
{
 class LosslessJpegReader
 {
  // The following are hard-codings or Canons implementation of Lossless JPEG
  const int MAX_CHANNELS = 3;
  
  // width and height will be read from CanonCR2 header and must be set here
  // -> CR2Reader will take care of it
  internal uint m_uiWidth, m_uiHeight;

  // number of channels, read from SOF0 header
  protected uint m_uiChannelCount; 

  // colour depth, read from SOF0 header
  protected uint m_uiBitsPerChannel;

  /// <summary>
  /// One start value per channel, filled by InitPredictors; null until both channel count and bit
  /// depth are known and valid.
  /// </summary>
  protected Int32[] m_aiPredictors = null;

  

  // property accessors
  internal uint ChannelCount {set{
   m_uiChannelCount = value;
   // Predictors need both the channel count and the bit depth, so whichever setter runs second
   // builds them.
   if (m_uiBitsPerChannel!=0) InitPredictors();
  } get { return m_uiChannelCount; }}

  protected short[,] m_asRawBuffer = null;
  protected RawReader m_Owner = null;
  protected int m_iCallbackEveryNRows = 50;
  internal RawReader Owner { set { m_Owner = value; } }
  internal int CallBackAfter { set { m_iCallbackEveryNRows=value; } }
  internal uint BitsPerChannel{
  set {
   m_uiBitsPerChannel = value;
   if (m_uiChannelCount!=0) InitPredictors();
  }
  get { return m_uiBitsPerChannel; }}

  internal HuffmanDecoder[] m_aHuffmanDecoders = new HuffmanDecoder[MAX_CHANNELS];

  public LosslessJpegReader()
  {
  }

  public LosslessJpegReader(uint uiWidth, uint uiHeight, uint uiChanCount, uint uiBitsPerChannel)
  {
   m_uiWidth = uiWidth;
   m_uiHeight = uiHeight;
   m_uiChannelCount = uiChanCount;
   m_uiBitsPerChannel = uiBitsPerChannel;
   InitPredictors();
  }

  protected void InitPredictors()
  {
   Int32 TwoPow;
   if (m_uiChannelCount>MAX_CHANNELS || m_uiChannelCount==0 || m_uiBitsPerChannel==0)
    return;

   m_aiPredictors = new Int32[m_uiChannelCount];
   // The predictor starts at the midpoint of the sample range, e.g. 12 bits gives 1<<11 = 2048.
   TwoPow = 1<<(Int32)(m_uiBitsPerChannel-1);

   for (int i=0; i<m_uiChannelCount; i++) m_aiPredictors[i] = TwoPow;
  }

  internal short[,] ReadJpeg(RawBinReader binReader, ushort usCanonTileWidth, ushort usCanonLastTileWidth)
  {
   // Inside entropy-coded data a 0xFF byte is followed by a stuffed 0x00 that is not part of the
   // bitstream.
   binReader.SkipByteAfterFF = true; // lossless jpeg reader expects to be able to read FF00 as a byte FF, while not acutally reading the byte 00

   Int32 iX, iY, iMaxOutX;
   short[] asCurrentRow;

   if (m_uiWidth==0 || m_uiHeight==0 || m_uiChannelCount==0 || m_uiChannelCount>MAX_CHANNELS)
    throw new InvalidFileContentException("Invalid lossless JPEG dimensions");

   long lMaxOutX = (long)m_uiWidth*m_uiChannelCount;
   // Both the row length and the whole buffer must fit in an int, because the arrays are indexed
   // with int.
   if (lMaxOutX>int.MaxValue || lMaxOutX*m_uiHeight>int.MaxValue)
    throw new InvalidFileContentException("Invalid lossless JPEG dimensions");

   iMaxOutX = (int)lMaxOutX;

                 // The raw buffer can be several megabytes, so memory from the previous image is
                 // reclaimed before allocating.
                 System.GC.Collect();
                 System.GC.WaitForPendingFinalizers(); // Free memory NOW!
   // The existing buffer is reused only when its shape matches exactly; otherwise a new one is
   // allocated.
   if (m_asRawBuffer==null || m_asRawBuffer.Rank!=2 || m_asRawBuffer.GetLength(0)!=m_uiHeight || m_asRawBuffer.GetLength(1)!=iMaxOutX)

    m_asRawBuffer = new short[m_uiHeight, iMaxOutX];
   
   // row buffer for completely reducing predictors and rectangleizing tiles
   asCurrentRow = new short[iMaxOutX];

   // Tile count is the number of slices before the last one, e.g. 5592 samples a row in slices of
   // 1848, 1848 and 1896 give 2. Slice widths must add up to the row. Zero width means no tiling.
   int iCanonTileCount = usCanonTileWidth>0 ? (iMaxOutX-usCanonLastTileWidth)/usCanonTileWidth : 0;
   if (usCanonTileWidth>0 && (iCanonTileCount<0 || (long)iCanonTileCount*usCanonTileWidth+usCanonLastTileWidth!=iMaxOutX))
    throw new InvalidFileContentException("Invalid Canon tile layout");
   // Each slice before the last holds all rows of its columns, e.g. 1728 by 3456 samples.
   long lCanonTileSize = (long)usCanonTileWidth*m_uiHeight;
	
   for (iY=0; iY<m_uiHeight; iY++)
   { 
    // The progress animation advances every N decoded rows, and only when an owner is set.
    if (m_Owner!=null && iY % m_iCallbackEveryNRows == 0)
     m_Owner.UpdateAnimCallback();

    LoadRow(binReader, asCurrentRow);

    // asCurrentRow now contains the decoded values of the current row

    for (iX=0; iX<iMaxOutX; iX++)
    {   
     Int32 iRealX = iX, iRealY = iY; // for canon tiles...
     // if this is a tile'd type, move it back to original pixel...

     if (iCanonTileCount>0)
     {
      // A Canon CR2 contains a single JPEG file whose scan holds the slices one after another,
      // left to right; each slice holds all rows of its columns, top to bottom, so the sample's
      // place in the scan gives its slice, and its place in the slice its row and column.
      long lN = (long)iY*iMaxOutX + iX;
      long lTile = Math.Min(lN/lCanonTileSize, iCanonTileCount);
      long lTileWidth = lTile<iCanonTileCount ? usCanonTileWidth : usCanonLastTileWidth;
      lN -= lTile*lCanonTileSize;
      iRealX = (Int32)(lTile*usCanonTileWidth + lN%lTileWidth);
      iRealY = (Int32)(lN/lTileWidth);
     }
     m_asRawBuffer[iRealY,iRealX] = asCurrentRow[iX];
    }
   }

   // Reset so later header reads are not affected by the byte stuffing rule.
   binReader.SkipByteAfterFF = false;

   return m_asRawBuffer;
  }

  /// <summary>
  /// Decodes one row of the scan (predictor 1). Sample x belongs to channel x % channel count; the
  /// first sample of each channel is predicted from the first one of the row above, every other
  /// one from the previous sample of its channel.
  /// </summary>
  protected void LoadRow(RawBinReader binReader, short[] asRow)
  {
   int iChannels = (int)m_uiChannelCount;
   for (int iX=0; iX<asRow.Length; iX++)
   {
    int iChan = iX % iChannels;
    // The Huffman code gives the bit length of the difference; 16 means 32768 with no bits.
    short sBitLen = (short)m_aHuffmanDecoders[iChan].Decode(binReader);
    int iDiff = sBitLen==0 ? 0 : sBitLen==16 ? 32768 : binReader.ReadBitsCompTo2(sBitLen);
    if (iX<iChannels)
    {
     m_aiPredictors[iChan] += iDiff;
     asRow[iX] = (short)m_aiPredictors[iChan];
    }
    else
     asRow[iX] = (short)(asRow[iX-iChannels] + iDiff);
   }
  }

 }
}
