/*
 * Holds one typed value decoded from a binary tag record and offers numeric conversions of it.
 * Read takes a type code and a count from a RawBinReader, then fills the one field that matches
 * the type, seeking to an offset first when the value is too large to sit inline. The type field
 * tells which value field is meaningful. IsNumeric, AsDecimal and AsUInt branch on it, and both
 * conversions return 0 for any type they don't handle.
 */
using System;
using System.Text;

namespace FocusPockus
{
	internal class Tag
	{
	    /// <summary>
	    /// Codes 1–5, 11 and 12 match the TIFF field type numbers, and Read interprets them that
	    /// way.
	    /// </summary>
	    internal enum ValueType : ushort
	    {
	        Null		= 0,
	        Byte		= 1,
	        String		= 2,
	        UShort		= 3,
	        UInt		= 4,
	        Rational	= 5,
	        Float		= 11,
	        Double		= 12,
	        DateTime    = 30000
	    };
	    
	    /* NB: at present these are never used, except when values are
	       embedded in the LLT tag records. */
	    internal byte btVal;
	    internal ushort usVal;
	    internal uint uiVal;
	    internal string strVal;
	    internal Rational ratlVal;
	    internal float fVal;
	    internal double dVal;
	    /* Because conversion of dates to/from ASCII is time-consuming,
	       we store even dateTime strings as DateTime objects: */
	    internal DateTime dateTime;
	    /// <summary>
	    /// Selects which of the value fields above holds the current value; the other fields keep
	    /// whatever they held before.
	    /// </summary>
	    internal ValueType type;
	    // there is no need in IsString since strVal is public and fast
	    
	    internal bool IsNumeric()
	    {
	        // Byte, String, DateTime and Null count as non-numeric here, although AsDecimal and
	        // AsUInt still convert Byte.
	        if (this.type == Tag.ValueType.UShort
	            || this.type == Tag.ValueType.UInt
	            || this.type == Tag.ValueType.Rational
	            || this.type == Tag.ValueType.Float
	            || this.type == Tag.ValueType.Double) {
	            return true;
	        } else {
	            return false;
	        }
	    }
	
	    /// <summary>
	    /// A 0 return can mean either a real zero or a type that isn't converted (String, DateTime,
	    /// Null), so check type or IsNumeric first when the difference matters.
	    /// </summary>
	    internal decimal AsDecimal()
	    {
	        if (this.type == Tag.ValueType.UShort) {
	            return (decimal)this.usVal;
	        } else if (this.type == Tag.ValueType.UInt) {
	            return (decimal)this.uiVal;
	        } else if (this.type == Tag.ValueType.Byte) {
	            return (decimal)this.btVal;
	        } else if (this.type == Tag.ValueType.Rational) {
	            return this.ratlVal.GetDecimal();
	        } else if (this.type == Tag.ValueType.Float) {
	            return (decimal)this.fVal;
	        } else if (this.type == Tag.ValueType.Double) {
	            return (decimal)this.dVal;
	        } else {
	            return 0;
	        }
	    }
	
	    /// <summary>
	    /// Rounds fractional types half up by adding 0.5 and then truncating in the cast, so 2.5
	    /// becomes 3 and 2.49 becomes 2.
	    /// </summary>
	    internal uint AsUInt()
	    {
	        if (this.type == Tag.ValueType.UShort) {
	            return (uint)this.usVal;
	        } else if (this.type == Tag.ValueType.UInt) {
	            return this.uiVal;
	        } else if (this.type == Tag.ValueType.Byte) {
	            return (uint)this.btVal;
	        } else if (this.type == Tag.ValueType.Rational) {
	            return (uint)(this.ratlVal.GetDecimal() + 0.5M);
	        } else if (this.type == Tag.ValueType.Float) {
	            return (uint)(this.fVal + 0.5D);
	        } else if (this.type == Tag.ValueType.Double) {
	            return (uint)(this.dVal + 0.5D);
	        } else {
	            return 0;
	        }
	    }
	
	    /// <summary>
	    /// Reads the type code and count, then the value or its offset. When the value cannot fit
	    /// in the four-byte value field (more than 4 bytes or characters, more than 2 ushorts, more
	    /// than 1 uint, or any Rational), that field holds an absolute offset and the reader seeks
	    /// there. Only the first element is read. The stream is left just after the value, wherever
	    /// that is, so callers walking records must restore their position. Types without a case,
	    /// Float, Double and DateTime among them, read nothing past the count.
	    /// </summary>
	    internal void Read(RawBinReader binReader)
	    {
	        this.type = (Tag.ValueType)binReader.ReadShort();
	        uint count = binReader.ReadLong();
	        switch(this.type)
	        {
	            case (Tag.ValueType.Byte):
	                if (count > 4) {
	                    uint loc = binReader.ReadLong();
	                    binReader.stream.Seek(loc, System.IO.SeekOrigin.Begin);
	                }
	                this.btVal = binReader.ReadByte();
	                break;
	            case Tag.ValueType.UShort:
	                if (count > 2) {
	                    uint loc = binReader.ReadLong();
	                    binReader.stream.Seek(loc, System.IO.SeekOrigin.Begin);
	                }
	                this.usVal = binReader.ReadShort();
	                break;
	            case (Tag.ValueType.UInt):
	                if (count > 1) {
	                    uint loc = binReader.ReadLong();
	                    binReader.stream.Seek(loc, System.IO.SeekOrigin.Begin);
	                }
	                this.uiVal = binReader.ReadLong();
	                break;
	            case (Tag.ValueType.String):
	                if (count > 4) {
	                    uint loc = binReader.ReadLong();
	                    binReader.stream.Seek(loc, System.IO.SeekOrigin.Begin);
	                }
	                // The count includes the terminating NUL, so count − 1 bytes are read, capped
	                // at what remains in the stream. For example, count 6 with 100 bytes left
	                // reads 5 bytes, and count 0 yields an empty string. Math.Max guards against a
	                // position past the end.
	                long strRemaining = binReader.stream.Length - binReader.stream.Position;
	                int strLen = (count > 0)
	                    ? (int)Math.Min((long)count - 1, Math.Max(strRemaining, 0L))
	                    : 0;
	                byte[] strBytes = binReader.ReadBytes(strLen);
				    this.strVal = Encoding.ASCII.GetString(strBytes, 0, strBytes.Length);
	                break;
	            case (Tag.ValueType.Rational):
	                // A rational is two uints, eight bytes, so it never fits inline and the value
	                // field is always an offset.
	                uint loc2 = binReader.ReadLong();
	                binReader.stream.Seek(loc2, System.IO.SeekOrigin.Begin);
	                this.ratlVal.uiNumerator = binReader.ReadLong();
	                this.ratlVal.uiDenominator = binReader.ReadLong();
	                break;
	        }
	    }
	}
}
