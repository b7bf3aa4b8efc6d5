/*
 * Binary reader for raw files: the constructor takes the byte order from the first two bytes and
 * rejects any other pair, and later 16 and 32 bit reads follow it. ReadBits reads entropy-coded
 * data most significant bit first, keeping the current byte and its used bit count between calls.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace FocusPockus
{
 class RawBinReader : BinaryReader
 {
  protected ByteOrder m_ByteOrder = ByteOrder.LITTLE_ENDIAN;
  internal ByteOrder ByteOrder { set{m_ByteOrder=value;} get{return m_ByteOrder;} }

  protected FileStream m_FStream;
  internal FileStream stream { get { return m_FStream; } }

  protected bool m_bSkipByteAfterFF = false;
  internal bool SkipByteAfterFF {
   set { m_bSkipByteAfterFF = value; }
   get { return m_bSkipByteAfterFF; } }

  protected byte m_bBitBuffer = 0;
  /// <summary>
  /// Bits of m_bBitBuffer already used; 8 or more makes ReadBits fetch a new byte.
  /// </summary>
  protected short m_sCurrentBit = 8; // 8/9 = uninitialized

  internal RawBinReader(FileStream stream) : base(stream)
  {
   byte bByte1 = ReadByte();
   byte bByte2 = ReadByte();

   if (bByte1 == 0x49 && bByte2 == 0x49)
    m_ByteOrder = ByteOrder.LITTLE_ENDIAN;
   else if (bByte1 == 0x4d && bByte2 == 0x4d)
    m_ByteOrder = ByteOrder.BIG_ENDIAN;
   else
   {
    throw new InvalidFileContentException("Unrecognizable byte order");
   }
   m_FStream = stream;
  }

  internal ushort ReadShort()
  {
   byte bByte1, bByte2;
   if (m_ByteOrder == ByteOrder.LITTLE_ENDIAN)
    return ReadUInt16();
   else
   {
    // First byte is the high one, e.g. 0x12 0x34 gives 0x1234.
    bByte1 = ReadByte();
    bByte2 = ReadByte();
    return (ushort)(bByte1<<8 | bByte2);
   }
  }
  internal uint ReadLong()
  {
   byte bByte1, bByte2, bByte3, bByte4;
   if (m_ByteOrder == ByteOrder.LITTLE_ENDIAN)
    return ReadUInt32();
   else
   {
    bByte1 = ReadByte();
    bByte2 = ReadByte();
    bByte3 = ReadByte();
    bByte4 = ReadByte();
    return (uint)(bByte1<<24 | bByte2<<16 | bByte3<<8 | bByte4);
   }
  }
  internal Rational ReadRational()
  {
   Rational r;
   r.uiNumerator = ReadLong();
   r.uiDenominator = ReadLong();
   return r;
  }

  /// <summary>
  /// Whole bytes are appended to iRet, then the unread low bits of the last byte are shifted off
  /// and the rest masked, e.g. 6 bits from bit 5 take 3 bits of two bytes, shift by 5 and mask with
  /// 63.
  /// </summary>
  internal int ReadBits(short sBitCount)
  {
   short s = sBitCount;
   Int32 iRet = 0;

   while (s > 0)
   {
    if (m_sCurrentBit > 7)
    {
     // The previous byte is still in m_bBitBuffer here, so a byte following an 0xFF is dropped.
     if (m_bSkipByteAfterFF && m_bBitBuffer == 0xFF)
      ReadByte();
     m_bBitBuffer = ReadByte();
     m_sCurrentBit = 0;
    }

    iRet = iRet<<8 | m_bBitBuffer;
    Int16 sSkip = (Int16)(s>8-m_sCurrentBit ? 8-m_sCurrentBit : s);
    s -= sSkip;
    m_sCurrentBit += sSkip;
   }

// keep only the lower sBitCount bits
   iRet = (iRet>>(8-m_sCurrentBit)) & ((1 << sBitCount)-1);
   return iRet;
  }

  /// <summary>
  /// A clear top bit means a negative value: 3 bits 010 give 2 - 7 = -5, while 110 stays 6.
  /// </summary>
  internal int ReadBitsCompTo2(short sBitCount)
  {
   int iRes = ReadBits(sBitCount);
   if ((iRes & 1 << (sBitCount-1)) == 0)
    iRes -= (1 << sBitCount)-1;
   return iRes;
  }

  static internal int ClipTo12Bits(int iVal)
  {
   if (iVal>4095) return 4095;
   if (iVal<0) return 0;
   return iVal;
  }
 }
}
