/*
 * Parses a Canon CR2 file as a TIFF container, decodes its lossless-JPEG raw scan into a 12-bit
 * sample buffer and builds a thumbnail from it. ReadMetadata walks the chain of IFDs through
 * ReadIFD. ReadIFD also follows EXIF and maker-note sub-IFDs and sets border sizes and
 * coefficients by camera model. ReadMetadata then takes the first IFD with the Canon-specific tag
 * as the raw one, and ReadJpegMarkers loads its frame header and Huffman tables into a
 * LosslessJpegReader. ReadRaw relies on a successful ReadMetadata having left the stream at the
 * scan data: it decodes the scan, stretches it by an auto-contrast histogram and calls
 * GenerateThumbnail.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Drawing;
using System.Windows.Forms;

namespace FocusPockus
{
    /// <summary>
    /// Класс для чтения из CR2 файла
    /// </summary>
    class CR2Reader : RawReader
    {
	    protected readonly double[,] XYZ_RGB = new double [,]
	    {
		    {0.412456,  0.35758,  0.180423},
		    {0.212671,  0.71516,  0.072169}, 	
		    {0.019334, 0.119193,  0.950227}  
	    };
	    /// <summary>
	    /// Twelve entries, laid out as three rows of three plus a zero row. ReadIFD overwrites the
	    /// first nine when the camera model string matches one of four model checks, and the new
	    /// values stay for the rest of this instance.
	    /// </summary>
	    protected short[] ADB_COEFFS = new short[]
	    {
		    6599,  -537,  -891,
		   -8071, 15783,  2424,
		   -1983,  2234,  7462,
		       0,     0,     0
	    };
        protected float [] m_afColorCoeffs;
        /// <summary>
        /// Created in ReadMetadata and filled by ReadJpegMarkers with frame size, bit depth,
        /// channel count and Huffman decoders. ReadRaw then decodes with it, so it is null until
        /// ReadMetadata gets that far.
        /// </summary>
        protected LosslessJpegReader m_LJpegReader;

        /// <summary>
        /// Count of border columns at the left of each decoded line. ReadIFD may replace the
        /// default for some models, and the real image starts one column after it. It also bounds
        /// the thumbnail's column sampling.
        /// </summary>
        protected uint LEFT_BLACK_SPACE = 74;
        /// <summary>
        /// Count of border rows at the top, handled like LEFT_BLACK_SPACE: the real image starts
        /// one row after it, and it bounds the thumbnail's row sampling.
        /// </summary>
        protected uint TOP_BLACK_SPACE = 12;

        /// <summary>
        /// One entry per top-level IFD, filled in order by ReadMetadata. It starts with room for
        /// four and is doubled when full, so m_uiIFDcount, not Length, tells how many entries are
        /// valid.
        /// </summary>
        protected TiffIFD [] m_Ifds = new TiffIFD [4];
        /// <summary>
        /// Number of IFDs read so far; ReadIFD uses it as the index of the slot it fills.
        /// </summary>
        protected uint m_uiIFDcount = 0;
        /// <summary>
        /// Index into m_Ifds of the IFD holding the raw image. It stays -1 when no IFD has the
        /// Canon-specific tag, and ReadMetadata then returns false before anything indexes with it.
        /// </summary>
        protected int m_iRawIFDindex = -1;
        /// <summary>
        /// Every IFD offset already visited, top-level or nested. A repeated offset stops the chain
        /// walk or skips a sub-IFD, so a link cycle cannot loop forever.
        /// </summary>
        private HashSet<uint> m_IfdOffsets = new HashSet<uint>();

        protected ushort m_usBlackLevel = 128;
        /// <summary>
        /// These start at the opposite ends of the short range; ReadRaw overwrites both with the
        /// auto-contrast limits.
        /// </summary>
        protected short m_sMinValue = 32767;
        protected short m_sMaxValue = -32768;

        /// <summary>
        /// Filled from the CR2 slices tag in ReadIFD and passed unchanged to ReadJpeg; both stay 0
        /// when the file has no such tag.
        /// </summary>
        protected ushort m_usCanonTileWidth = 0;
        protected ushort m_usCanonLastTileWidth = 0;

        internal CR2Reader()
        {
        }

        /// <summary>
        /// Проверка формата файла
        /// </summary>
        /// <returns>true если формат правильный</returns>
        protected override bool IsCorrectFormat()
        {
            // Without a stream and a reader nothing can be checked, so the format is reported as
            // wrong rather than throwing.
            if ((m_strmIn == null) || (m_binReader==null))
                return false;

            // Проверяем сигнатуру
            m_strmIn.Seek(2, SeekOrigin.Begin);
            // Bytes 2 and 3 of a TIFF header hold the magic number 42, read here in whatever byte
            // order m_binReader is set to.
            UInt16 usMagic = m_binReader.ReadShort();
            if (usMagic == 42)
                return true;

            return false;                  
        }

        /// <summary>
        /// Чтение метаданных из файла
        /// </summary>
        internal override bool ReadMetadata()
        {
            if ((m_strmIn == null) || (m_binReader == null))
                return false;
            
            // Читаем смещение первого IFD
            m_strmIn.Seek(4, SeekOrigin.Begin);
            // In a TIFF header the first IFD offset is the 32-bit value at byte 4.
            UInt32 uiIFDOffset = m_binReader.ReadLong();
            // Cleared so that offsets left from an earlier call do not end this walk early.
            m_IfdOffsets.Clear();
            // The walk ends on a zero link, or when Add returns false for an offset already
            // visited. The next link is read right after ReadIFD because ReadIFD leaves the stream
            // just past its last 12-byte entry, which in TIFF is where the next-IFD offset sits.
            while ((uiIFDOffset != 0) && m_IfdOffsets.Add(uiIFDOffset))
            {
                // Переходим к следующему IFD
                m_strmIn.Seek(uiIFDOffset, SeekOrigin.Begin);
                // Если превышение по количеству доступных IFD, увеличиваем их кол-во в 2 раза
                if (m_uiIFDcount >= m_Ifds.Length)
                    m_Ifds = (TiffIFD[])MainForm.ResizeArray(m_Ifds, (uint)(m_Ifds.Length<<1));
                // Читаем IFD
                ReadIFD();
                // Увеличиваем количество IFD в файле на 1
                m_uiIFDcount++;
                // Смещение на следующий IFD
                uiIFDOffset = m_binReader.ReadLong();
            }
            // Set only after all IFDs are read, since the model tag may have changed the border
            // sizes. The +1 skips one more column and row past the border: with the defaults 74
            // and 12, the real image starts at column 75, row 13.
            m_Metadata.uiRealImgOffsetX = LEFT_BLACK_SPACE + 1;
            m_Metadata.uiRealImgOffsetY = TOP_BLACK_SPACE + 1;
   			// Get pixels offset
            for (uint i = 0; i < m_uiIFDcount; i++)
            {
                // The first IFD that holds the Canon-specific tag is taken as the raw one; any
                // later ones are ignored.
                if (m_Ifds[i].canonSpecific != null)
                {
                    m_iRawIFDindex = (int)i;
                    break;
                }
            }
            
            // Without a raw IFD there is nothing to decode, so reading metadata fails.
            if (m_iRawIFDindex == -1)
                return false;


            // Without a numeric strip offset there is no position to seek to for the JPEG data.
            if (!m_Ifds[m_iRawIFDindex].stripOffset.IsNumeric())
                return false;
            
            // Total pixels in line = width * channels
            if ((m_Ifds[m_iRawIFDindex].channelsPerPixel != null) &&
                m_Ifds[m_iRawIFDindex].channelsPerPixel.IsNumeric() &&
                (m_Ifds[m_iRawIFDindex].width != null) &&
                m_Ifds[m_iRawIFDindex].width.IsNumeric())
            {
                // Width here counts samples across all channels, minus the left border and two
                // more columns. With the default border, width 1728 and 2 channels give 3456 - 74
                // - 2 = 3380. ReadJpegMarkers later recomputes this from the JPEG frame header.
                m_Metadata.uiRealWidth = m_Ifds[m_iRawIFDindex].width.AsUInt() *
                    m_Ifds[m_iRawIFDindex].channelsPerPixel.AsUInt() -
                    LEFT_BLACK_SPACE - 2;
            }

            if ((m_Ifds[m_iRawIFDindex].height != null) && m_Ifds[m_iRawIFDindex].height.IsNumeric())
            {
                // With the default border, a height of 2328 gives 2328 - 12 - 2 = 2314 rows.
                m_Metadata.uiRealHeight = m_Ifds[m_iRawIFDindex].height.AsUInt() - TOP_BLACK_SPACE - 2;
            }

            // A fresh decoder on each call, so tables from an earlier file are not reused.
            m_LJpegReader=new LosslessJpegReader();
            // The progress callback is wired only when this reader has an owner.
            if (m_Owner != null)
            {
                m_LJpegReader.Owner = this;
                m_LJpegReader.CallBackAfter = CALL_UPDATEANIM_AFTER;
            }
            // Go to raw data offset
            m_strmIn.Seek(m_Ifds[m_iRawIFDindex].stripOffset.AsUInt(), SeekOrigin.Begin);
            // Parse Huff Tables and other Jpeg markers
            ReadJpegMarkers();

            // On success the stream sits at the scan data that ReadRaw decodes, so nothing may
            // move it between the two calls.
            return true;
        }

        /// <summary>
        /// Чтение IFD
        /// </summary>
        protected void ReadIFD()
        {
            long lCurPos;
            // A TIFF IFD starts with a 16-bit entry count followed by that many 12-byte entries.
            ushort usTagNum = m_binReader.ReadShort();
            for (ushort i = 0; i < usTagNum; i++)
            {
                // Start of the next entry: the tag id has not been read yet, so adding 12 passes
                // this whole entry whatever a case below reads or seeks to.
                lCurPos = m_strmIn.Position + 12;
                // Each case reads the rest of the entry itself. Tags with no case are skipped by
                // the seek at the end of the loop.
                TIFFtags tag = (TIFFtags)m_binReader.ReadShort();
                switch (tag)
                {                   
                    case TIFFtags.ImageWidth:
                        // Every case writes into the slot m_Ifds[m_uiIFDcount], the same slot used
                        // while recursing into EXIF or maker-note sub-IFDs. Their tags therefore
                        // merge into the current top-level IFD, and a later tag of the same kind
                        // overwrites an earlier one.
                        if (m_Ifds[m_uiIFDcount].width == null)
                            m_Ifds[m_uiIFDcount].width = new Tag();
                        m_Ifds[m_uiIFDcount].width.Read(m_binReader);
                        break;
                    case TIFFtags.ImageHeight:
                        if (m_Ifds[m_uiIFDcount].height == null)
                            m_Ifds[m_uiIFDcount].height = new Tag();
                        m_Ifds[m_uiIFDcount].height.Read(m_binReader);
                        break;
                    case TIFFtags.StripOffset:
                        if (m_Ifds[m_uiIFDcount].stripOffset == null)
                            m_Ifds[m_uiIFDcount].stripOffset = new Tag();
                        m_Ifds[m_uiIFDcount].stripOffset.Read(m_binReader);
                        break;
                    case TIFFtags.Orientation:
                        if (m_Ifds[m_uiIFDcount].orientation == null)
                            m_Ifds[m_uiIFDcount].orientation = new Tag();
                        m_Ifds[m_uiIFDcount].orientation.Read(m_binReader);
                        break;
                    case TIFFtags.ImageDescription:
                        if (m_Ifds[m_uiIFDcount].imageDescription == null)
                            m_Ifds[m_uiIFDcount].imageDescription = new Tag();
                        m_Ifds[m_uiIFDcount].imageDescription.Read(m_binReader);
                        break;
                    case TIFFtags.CamMake:
                        if (m_Ifds[m_uiIFDcount].camMake == null)
                            m_Ifds[m_uiIFDcount].camMake = new Tag();
                        m_Ifds[m_uiIFDcount].camMake.Read(m_binReader);
                        // Only string values are copied into the shared metadata; other types stay
                        // in the IFD's Tag.
                        if (m_Ifds[m_uiIFDcount].camMake.type == Tag.ValueType.String)
                            m_Metadata.strCamMake = m_Ifds[m_uiIFDcount].camMake.strVal;
                        break;
                    case TIFFtags.CamModel:
                        if (m_Ifds[m_uiIFDcount].camModel == null)
                            m_Ifds[m_uiIFDcount].camModel = new Tag();
                        m_Ifds[m_uiIFDcount].camModel.Read(m_binReader);
                        if (m_Ifds[m_uiIFDcount].camModel.type == Tag.ValueType.String)
                            m_Metadata.strCamModel = m_Ifds[m_uiIFDcount].camModel.strVal;
                        // The model string is matched by substring. A matching branch sets
                        // model-specific border sizes, coefficients or both.
                        if (m_Metadata.strCamModel.IndexOf("400D") > 0 || m_Metadata.strCamModel.IndexOf("Rebel XTi") > 0)
                        {
                            LEFT_BLACK_SPACE = 42;
                            TOP_BLACK_SPACE = 18;
                            ADB_COEFFS[0] = 7054;
                            ADB_COEFFS[1] = -1501;
                            ADB_COEFFS[2] = -990;
                            ADB_COEFFS[3] = -8156;
                            ADB_COEFFS[4] = 15544;
                            ADB_COEFFS[5] = 2812;
                            ADB_COEFFS[6] = -1278;
                            ADB_COEFFS[7] = 1414;
                            ADB_COEFFS[8] = 7796;
                        }
                        else if (m_Metadata.strCamModel.IndexOf("350D") > 0 || m_Metadata.strCamModel.IndexOf("Rebel XT") > 0)
                        {
                            LEFT_BLACK_SPACE = 42;
                            TOP_BLACK_SPACE = 14;
                            ADB_COEFFS[0] = 6018;
                            ADB_COEFFS[1] = -617;
                            ADB_COEFFS[2] = -965;
                            ADB_COEFFS[3] = -8645;
                            ADB_COEFFS[4] = 15881;
                            ADB_COEFFS[5] = 2975;
                            ADB_COEFFS[6] = -1530;
                            ADB_COEFFS[7] = 1719;
                            ADB_COEFFS[8] = 7642;
                        }
                        else if (m_Metadata.strCamModel.IndexOf("30D") > 0)
                        {
                            ADB_COEFFS[0] = 6257;
                            ADB_COEFFS[1] = -303;
                            ADB_COEFFS[2] = -1000;
                            ADB_COEFFS[3] = -7880;
                            ADB_COEFFS[4] = 15621;
                            ADB_COEFFS[5] = 2396;
                            ADB_COEFFS[6] = -1714;
                            ADB_COEFFS[7] = 1904;
                            ADB_COEFFS[8] = 7046;
                        }
                        else if (m_Metadata.strCamModel.IndexOf("EOS 5D") > 0)
                        {
                            LEFT_BLACK_SPACE = 90;
                            TOP_BLACK_SPACE = 34;
                            ADB_COEFFS[0] = 6357;
                            ADB_COEFFS[1] = -479;
                            ADB_COEFFS[2] = -972;
                            ADB_COEFFS[3] = -8297;
                            ADB_COEFFS[4] = 15954;
                            ADB_COEFFS[5] = 2480;
                            ADB_COEFFS[6] = -1968;
                            ADB_COEFFS[7] = 2131;
                            ADB_COEFFS[8] = 7649;
                        }
                        break;
                    // All three date tags share one Tag, so whichever of them is read last sets
                    // dtDateTime.
                    case TIFFtags.DateTime:
                    case TIFFtags.DateTimeOriginal:
                    case TIFFtags.DateTimeDigitized:
                        if (m_Ifds[m_uiIFDcount].dateTime == null)
                            m_Ifds[m_uiIFDcount].dateTime = new Tag();
                        m_Ifds[m_uiIFDcount].dateTime.Read(m_binReader);
                        if (m_Ifds[m_uiIFDcount].dateTime.type == Tag.ValueType.String)
                        {
                            // DateTime.ParseExact throws FormatException on any string not in this
                            // colon-separated form, and the exception leaves ReadMetadata.
                            m_Ifds[m_uiIFDcount].dateTime.dateTime =
                                DateTime.ParseExact(m_Ifds[m_uiIFDcount].dateTime.strVal, "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture);
                            // The type is switched so that later users of the Tag see a parsed
                            // value rather than the string.
                            m_Ifds[m_uiIFDcount].dateTime.type = Tag.ValueType.DateTime;
                            m_Metadata.dtDateTime = m_Ifds[m_uiIFDcount].dateTime.dateTime;
                        }
                        break;
                    case TIFFtags.Artist:
                        if (m_Ifds[m_uiIFDcount].artist == null)
                            m_Ifds[m_uiIFDcount].artist = new Tag();
                        m_Ifds[m_uiIFDcount].artist.Read(m_binReader);
                        break;
                    case TIFFtags.Copyright:
                        if (m_Ifds[m_uiIFDcount].copyright == null)
                            m_Ifds[m_uiIFDcount].copyright = new Tag();
                        m_Ifds[m_uiIFDcount].copyright.Read(m_binReader);
                        break;
                    case TIFFtags.ShutterSpeed:
                        if (m_Ifds[m_uiIFDcount].shutterSpeed == null)
                            m_Ifds[m_uiIFDcount].shutterSpeed = new Tag();
                        m_Ifds[m_uiIFDcount].shutterSpeed.Read(m_binReader);
                        if (m_Ifds[m_uiIFDcount].shutterSpeed.IsNumeric())
                        {
                            // A shutter speed of the form 1/n, such as 1/250, is kept as the
                            // fraction. Anything else, such as 10/1 or a non-rational value, goes
                            // to decShutterSpeed, and the fraction is set to 0/0 so the two cases
                            // can be told apart.
                            if (m_Ifds[m_uiIFDcount].shutterSpeed.type == Tag.ValueType.Rational &&
                                m_Ifds[m_uiIFDcount].shutterSpeed.ratlVal.uiNumerator == 1)
                                m_Metadata.ratlShutterSpeed = m_Ifds[m_uiIFDcount].shutterSpeed.ratlVal;
                            else
                            {
                                m_Metadata.decShutterSpeed = m_Ifds[m_uiIFDcount].shutterSpeed.AsDecimal();
                                m_Metadata.ratlShutterSpeed.uiNumerator = 0;
                                m_Metadata.ratlShutterSpeed.uiDenominator = 0;
                            }
                        }
                        break;
                    case TIFFtags.Apperture:
                        if (m_Ifds[m_uiIFDcount].apperture == null)
                            m_Ifds[m_uiIFDcount].apperture = new Tag();
                        m_Ifds[m_uiIFDcount].apperture.Read(m_binReader);
                        if (m_Ifds[m_uiIFDcount].apperture.IsNumeric())
                            m_Metadata.decApperture = m_Ifds[m_uiIFDcount].apperture.AsDecimal();
                        break;
                    case TIFFtags.ChannelsPerPixel:
                        if (m_Ifds[m_uiIFDcount].channelsPerPixel == null)
                            m_Ifds[m_uiIFDcount].channelsPerPixel = new Tag();
                        m_Ifds[m_uiIFDcount].channelsPerPixel.Read(m_binReader);
                        // For the raw IFD, ReadJpegMarkers later overwrites this with the
                        // component count from the JPEG frame.
                        if (m_Ifds[m_uiIFDcount].channelsPerPixel.IsNumeric())
                            m_Metadata.uiChannelCount = m_Ifds[m_uiIFDcount].channelsPerPixel.AsUInt();
                        break;
                    case TIFFtags.BitsPerChannel:
                        if (m_Ifds[m_uiIFDcount].bitsPerChannel == null)
                            m_Ifds[m_uiIFDcount].bitsPerChannel = new Tag();
                        m_Ifds[m_uiIFDcount].bitsPerChannel.Read(m_binReader);
                        // ReadJpegMarkers only ever raises this value, so the larger of this tag
                        // and the frame's precision wins.
                        if (m_Ifds[m_uiIFDcount].bitsPerChannel.IsNumeric())
                            m_Metadata.uiBitsPerChannel = m_Ifds[m_uiIFDcount].bitsPerChannel.AsUInt();
                        break;
                    case TIFFtags.ExposureProgram:
                        if (m_Ifds[m_uiIFDcount].exposureProgram == null)
                            m_Ifds[m_uiIFDcount].exposureProgram = new Tag();
                        m_Ifds[m_uiIFDcount].exposureProgram.Read(m_binReader);
                        if (m_Ifds[m_uiIFDcount].exposureProgram.IsNumeric())
                            m_Metadata.exposureProgram = (ExpProgram)m_Ifds[m_uiIFDcount].exposureProgram.AsUInt();
                        break;
                    case TIFFtags.ISOspeed:
                        if (m_Ifds[m_uiIFDcount].isoSpeed == null)
                            m_Ifds[m_uiIFDcount].isoSpeed = new Tag();
                        m_Ifds[m_uiIFDcount].isoSpeed.Read(m_binReader);
                        if (m_Ifds[m_uiIFDcount].isoSpeed.IsNumeric())
                            m_Metadata.uiISOspeed = m_Ifds[m_uiIFDcount].isoSpeed.AsUInt();
                        break;
                    case TIFFtags.MeteringMode:
                        if (m_Ifds[m_uiIFDcount].meteringMode == null)
                            m_Ifds[m_uiIFDcount].meteringMode = new Tag();
                        m_Ifds[m_uiIFDcount].meteringMode.Read(m_binReader);
                        if (m_Ifds[m_uiIFDcount].meteringMode.IsNumeric())
                            m_Metadata.meteringMode = (MeteringMode)m_Ifds[m_uiIFDcount].meteringMode.AsUInt();
                        break;
                    case TIFFtags.FocalLength:
                        if (m_Ifds[m_uiIFDcount].focalLength == null)
                            m_Ifds[m_uiIFDcount].focalLength = new Tag();
                        m_Ifds[m_uiIFDcount].focalLength.Read(m_binReader);
                        if (m_Ifds[m_uiIFDcount].focalLength.IsNumeric())
                            m_Metadata.decFocalLength = m_Ifds[m_uiIFDcount].focalLength.AsDecimal();
                        break;
                    case TIFFtags.DNGversion:
                        if (m_Ifds[m_uiIFDcount].DNGversion == null)
                            m_Ifds[m_uiIFDcount].DNGversion = new Tag();
                        m_Ifds[m_uiIFDcount].DNGversion.Read(m_binReader);
                        break;
                    case TIFFtags.CanonSpecific:
                        if (m_Ifds[m_uiIFDcount].canonSpecific == null)
                            m_Ifds[m_uiIFDcount].canonSpecific = new Tag();
                        m_Ifds[m_uiIFDcount].canonSpecific.Read(m_binReader);
                        break;
                    case TIFFtags.EXIF:
                        {
                            // The entry is read by hand: type and count are consumed only to reach
                            // the 32-bit offset of the EXIF sub-IFD.
                            UInt16 usType = m_binReader.ReadShort();
                            UInt32 uiCount = m_binReader.ReadLong();
                            UInt32 uiOffset = m_binReader.ReadLong();

                            // A sub-IFD is visited only once, which stops endless recursion on a
                            // self-referencing offset. The recursion moves the stream, and the
                            // outer loop undoes that by seeking to lCurPos.
                            if (m_IfdOffsets.Add(uiOffset))
                            {
                                m_strmIn.Seek(uiOffset, SeekOrigin.Begin);
                                ReadIFD();
                            }
                        }
                        break;
                    // Reads into the same artist Tag as the TIFF Artist case, but only this case
                    // copies the string into strArtist.
                    case TIFFtags.MkerNoteArtist:
                        if (m_Ifds[m_uiIFDcount].artist == null)
                            m_Ifds[m_uiIFDcount].artist = new Tag();
                        m_Ifds[m_uiIFDcount].artist.Read(m_binReader);
                        if (m_Ifds[m_uiIFDcount].artist.type == Tag.ValueType.String)
                            m_Metadata.strArtist = m_Ifds[m_uiIFDcount].artist.strVal;
                        break;
                    case TIFFtags.MkerNoteWB:
                        {
                            UInt16 usType = m_binReader.ReadShort();
                            // Only a UShort-typed entry is read. For any other type the rest of
                            // the entry is left to the end-of-loop seek.
                            if (usType == (ushort)Tag.ValueType.UShort)
                            {
                                UInt32 uiCount = m_binReader.ReadLong();
                                // The element count picks where the four values start inside the
                                // pointed-to block: a count of 582 adds 50 bytes, 653 adds 68, and
                                // any other count adds 126.
                                UInt32 uiOffset = m_binReader.ReadLong();

                                // Are we 350D - add 50 to offset
                                if (uiCount == 582)
                                    uiOffset += 50;
                                    // Else 30D - add 68
                                else if (uiCount == 653)
                                    uiOffset += 68;
                                else
                                    uiOffset += 126;

                                m_strmIn.Seek(uiOffset, SeekOrigin.Begin);

                                // The array is reallocated only when it is missing or has another
                                // size, so an existing four-element array is filled in place.
                                if ((m_Metadata.WB == null) || (m_Metadata.WB.Length != 4))
                                    m_Metadata.WB = new float[4];
                                m_Metadata.WB[0] = m_binReader.ReadShort();
                                m_Metadata.WB[1] = m_binReader.ReadShort();
                                // The third and fourth shorts are stored swapped: the third goes
                                // into WB[3] and the fourth into WB[2].
                                m_Metadata.WB[3] = m_binReader.ReadShort();
                                m_Metadata.WB[2] = m_binReader.ReadShort();
                            }
                        }
                        break;
                    
                    case TIFFtags.CanonCR2Slices:
                        {
                            UInt16 usType = m_binReader.ReadShort();
                            UInt32 uiCount = m_binReader.ReadLong();
                            UInt32 uiOffset = m_binReader.ReadLong();

                            // The slices tag points to three shorts. The first is skipped, and the
                            // next two become the tile widths later passed to ReadJpeg.
                            m_strmIn.Seek(uiOffset, SeekOrigin.Begin);
                            // Skip first field of tag
                            m_binReader.ReadShort();
                            m_usCanonTileWidth = m_binReader.ReadShort();       // CR2Slice[1]
                            m_usCanonLastTileWidth = m_binReader.ReadShort();   // CR2Slice[2]
                        }
                        break;

                    case TIFFtags.MakersNote:
                        {
	                        /* A few tags are stored in MakersNote only */
                            UInt16 usType = m_binReader.ReadShort();
                            UInt32 uiCount = m_binReader.ReadLong();
                            UInt32 uiOffset = m_binReader.ReadLong();

                            // Parsed as a nested IFD and guarded by m_IfdOffsets, like the EXIF
                            // case, so its tags also land in the current IFD slot.
                            if (m_IfdOffsets.Add(uiOffset))
                            {
                                // Go to IFD
                                m_strmIn.Seek(uiOffset, SeekOrigin.Begin);
                                // Parse it
                                ReadIFD();
                            }
                        }
                        break;
                }
                
                // Returning to the next entry after every tag lets a case seek elsewhere or read
                // only part of its entry.
                m_strmIn.Seek(lCurPos, SeekOrigin.Begin);
            }

        }

        /// <summary>
        /// Чтение меток JPEG
        /// </summary>
        protected void ReadJpegMarkers()
        {
            // Remember byte order
            ByteOrder boPrevByteOrder = m_binReader.ByteOrder;
            // Read in BE
            m_binReader.ByteOrder = ByteOrder.BIG_ENDIAN;

            // Read marker, It should be a 0xFFD8
            ushort usMarker = m_binReader.ReadShort();
            // JPEG marker segments are big-endian whatever the TIFF byte order, hence the switch
            // above, which is undone after the loop. A block that does not begin with the
            // start-of-image marker is rejected before anything else is read.
            if (usMarker != (ushort)JpegMarkers.JpegStart)
                throw (new InvalidFileContentException("Invalid JPEG block start"));

            // Parse data
            do
            {
                // Read two bytes marker
                usMarker = m_binReader.ReadShort();
                // If first byte is not 0xFF - we got something wrong
                if (usMarker <= 0xFF00)
                    throw (new InvalidFileContentException("Bad jpeg marker"));
                // Get data size
                ushort usLength = (ushort)(m_binReader.ReadShort()-2);
                // Every case below consumes exactly usLength bytes, either by reading or by
                // seeking, so the next iteration starts on a marker.
                byte [] abtData;

                // For each jpeg markers
                switch ((JpegMarkers)usMarker)
                {
                    // Start Of Frame (lossless)
                    // Has info about raw data
                    case JpegMarkers.SOFlossless:
                        // A start-of-frame body holds the sample precision in byte 0, the line
                        // count in bytes 1–2, samples per line in bytes 3–4 and the component
                        // count in byte 5, each big-endian; fewer than 6 bytes cannot hold these.
                        abtData = m_binReader.ReadBytes(usLength);
                        if (abtData.Length < 6)
                            throw (new InvalidFileContentException("Bad SOF marker"));

                        // Read bits per channel
                        if (m_Ifds[m_iRawIFDindex].bitsPerChannel == null)
                            m_Ifds[m_iRawIFDindex].bitsPerChannel = new Tag();
                        m_Ifds[m_iRawIFDindex].bitsPerChannel.btVal = abtData[0];
                        m_Ifds[m_iRawIFDindex].bitsPerChannel.type = Tag.ValueType.Byte;
                        // The bit depth is only raised, so a larger value from a TIFF tag
                        // survives.
                        if (m_Metadata.uiBitsPerChannel < m_Ifds[m_iRawIFDindex].bitsPerChannel.btVal)
                            m_Metadata.uiBitsPerChannel = m_Ifds[m_iRawIFDindex].bitsPerChannel.btVal;
                        m_LJpegReader.BitsPerChannel = m_Ifds[m_iRawIFDindex].bitsPerChannel.btVal;

                        // Read image lines count (height)
                        if (m_Ifds[m_iRawIFDindex].height == null)
                            m_Ifds[m_iRawIFDindex].height = new Tag();
                        // Bytes 0x09 and 0x18, for example, give (9 << 8) | 24 = 2328 lines.
                        m_Ifds[m_iRawIFDindex].height.usVal = (ushort)((abtData[1] << 8) | abtData[2]);
                        m_Ifds[m_iRawIFDindex].height.type = Tag.ValueType.UShort;
                        m_LJpegReader.m_uiHeight = m_Ifds[m_iRawIFDindex].height.usVal;
                        m_Metadata.uiImageHeight = m_Ifds[m_iRawIFDindex].height.usVal;

                        // Read pixels per line
                        if (m_Ifds[m_iRawIFDindex].width == null)
                            m_Ifds[m_iRawIFDindex].width = new Tag();
                        m_Ifds[m_iRawIFDindex].width.usVal = (ushort)((abtData[3] << 8) | abtData[4]);
                        m_Ifds[m_iRawIFDindex].width.type = Tag.ValueType.UShort;
                        m_LJpegReader.m_uiWidth = m_Ifds[m_iRawIFDindex].width.usVal;
                        // These frame dimensions overwrite any width and height tags of the raw
                        // IFD, so the real size below comes from the JPEG frame.
                        m_Metadata.uiImageWidth = m_Ifds[m_iRawIFDindex].width.usVal;

                        // Read channels per pixel
                        if (m_Ifds[m_iRawIFDindex].channelsPerPixel == null)
                            m_Ifds[m_iRawIFDindex].channelsPerPixel = new Tag();
                        m_Ifds[m_iRawIFDindex].channelsPerPixel.btVal = abtData[5];
                        m_Ifds[m_iRawIFDindex].channelsPerPixel.type = Tag.ValueType.Byte;
                        m_Metadata.uiChannelCount = m_Ifds[m_iRawIFDindex].channelsPerPixel.btVal;
                        m_LJpegReader.ChannelCount = m_Ifds[m_iRawIFDindex].channelsPerPixel.btVal;

                        // Real width is a width per all channels minus black pixels space
                        m_Metadata.uiRealWidth = (uint)m_Ifds[m_iRawIFDindex].width.usVal*m_Metadata.uiChannelCount - LEFT_BLACK_SPACE - 2;
                        m_Metadata.uiRealHeight = (uint)m_Ifds[m_iRawIFDindex].height.usVal - TOP_BLACK_SPACE - 2;
                        break;

                    // Huffman table
                    case JpegMarkers.HuffmanTable:
                        // A table segment may hold several tables back to back. Each one is an id
                        // byte, 16 code-count bytes, and then as many values as those counts add
                        // up to.
                        abtData = m_binReader.ReadBytes(usLength);
                        int iMarkerPos = 0;
                        while (iMarkerPos < abtData.Length)
                        {
                            // An id byte of 4 or more ends the parse, since the id is used
                            // directly as an index into the decoder array.
                            if (abtData [iMarkerPos] >= 4)
                                break;

                            byte btTableNumber = abtData[iMarkerPos++];
                            // Starts at 16 for the count bytes, and the loop adds the value count.
                            // For example, counts summing to 12 make the table 28 bytes, so
                            // iMarkerPos moves 28 past the id byte.
                            int iDataLength = 16;

                            // This check and the next keep Initialize from reading past the
                            // segment: the first covers the counts, the second the values.
                            if (iMarkerPos + 16 > abtData.Length)
                                throw (new InvalidFileContentException("Bad Huffman table"));

                            for (int i = iMarkerPos; i < iMarkerPos+16; i++)
                                iDataLength += abtData[i];

                            if (iMarkerPos + iDataLength > abtData.Length)
                                throw (new InvalidFileContentException("Bad Huffman table"));

                             m_LJpegReader.m_aHuffmanDecoders[btTableNumber] = new HuffmanDecoder();
                             // The decoder is given the offset of the count bytes and reads the
                             // values that follow them.
                             m_LJpegReader.m_aHuffmanDecoders[btTableNumber].Initialize(abtData, (uint)iMarkerPos);

                            iMarkerPos += iDataLength;
                        }
                        break;

                    // Start of scan
                    case JpegMarkers.StartOfScan:
                        // The scan header is read but not used. Reaching it ends the loop with the
                        // stream at the entropy-coded data.
                        abtData = m_binReader.ReadBytes(usLength);
                        break;

                    // Define restart interval
                    case JpegMarkers.DefRestartInterval:
                        abtData = m_binReader.ReadBytes(usLength);
                        if (abtData.Length < 2)
                            throw (new InvalidFileContentException("Bad restart interval marker"));

                        // Two ushorts
                        // First is restart interval, second is count of pixels
                        if (m_Ifds[m_iRawIFDindex].jpegRestartInterval == null)
                            m_Ifds[m_iRawIFDindex].jpegRestartInterval = new Tag();
                        // Only the first big-endian ushort, the restart interval, is kept.
                        m_Ifds[m_iRawIFDindex].jpegRestartInterval.usVal = (ushort)((abtData[0] << 8) | abtData[1]);
                        m_Ifds[m_iRawIFDindex].jpegRestartInterval.type = Tag.ValueType.UShort;
                        break;
                    default:
                        // Skip this marker content
                        m_strmIn.Seek(usLength, SeekOrigin.Current);
                        break;
                }
            }
            // The loop ends after the start-of-scan segment, whose coded data follow at once, or
            // at the end-of-image marker.
            while ((usMarker != (ushort)JpegMarkers.JpegEnd) &&
                (usMarker != (ushort)JpegMarkers.StartOfScan));
            // Restore current byte order
            m_binReader.ByteOrder = boPrevByteOrder;
        }

        /// <summary>
        /// Decodes the scan that ReadMetadata left the stream at, stretches it by the auto contrast
        /// to 12 bits and makes the thumbnail.
        /// </summary>
        internal override void ReadRaw()
        {
            // Decoding starts at the current stream position, right after the scan header that
            // ReadMetadata left behind. The tile widths from the slices tag are passed along.
            m_asRawBuffer = m_LJpegReader.ReadJpeg(m_binReader, m_usCanonTileWidth, m_usCanonLastTileWidth);

            // Histogram of the real image area, indexed by value + 32768
            int[] aiHistogram = new int[65536];
            // Only the real area past the borders is counted, so border samples do not pull the
            // contrast limits.
            for (uint y = m_Metadata.uiRealImgOffsetY; y < m_Metadata.uiRealImgOffsetY + m_Metadata.uiRealHeight; y++)
                for (uint x = m_Metadata.uiRealImgOffsetX; x < m_Metadata.uiRealImgOffsetX + m_Metadata.uiRealWidth; x++)
                    aiHistogram[m_asRawBuffer[y, x] + 32768]++;

            // The tolerance is a percentage: that many samples may lie below the minimum, and as
            // many above the maximum
            long lCut = (long)((double)m_Metadata.uiRealWidth * m_Metadata.uiRealHeight * m_dAutoContrastTolerance / 100);
            // For example, 3380 × 2314 = 7,821,320 samples at a tolerance of 0.5 give lCut =
            // 39,106 samples allowed on each side.
            long lSum = 0;
            // iMin stops at the first bin where the running count from below exceeds lCut, and
            // iMax likewise from above. With lCut 0 they are the lowest and highest values
            // present, and the bounds 65535 and 0 keep both in range on an empty histogram.
            int iMin = 0, iMax = 65535;
            while (iMin < 65535 && (lSum += aiHistogram[iMin]) <= lCut) iMin++;
            lSum = 0;
            while (iMax > 0 && (lSum += aiHistogram[iMax]) <= lCut) iMax--;
            // Subtracting 32768 turns the bins back into sample values.
            m_sMinValue = (short)(iMin - 32768);
            m_sMaxValue = (short)(iMax - 32768);

            // A maximum that is not above the minimum, as in a flat image, leaves nothing to
            // stretch and would divide by zero below.
            if (m_sMaxValue > m_sMinValue)
            {
                // The whole buffer, borders included, is mapped so the minimum goes to 0 and the
                // maximum to 4095, and results are passed through ClipTo12Bits. For example, min
                // 128, max 4000 and sample 2064 give 1936 × 4095 / 3872 = 2047.
                for (int y = 0; y < m_asRawBuffer.GetLength(0); y++)
                    for (int x = 0; x < m_asRawBuffer.GetLength(1); x++)
                        m_asRawBuffer[y, x] = (short)RawBinReader.ClipTo12Bits(
                            (m_asRawBuffer[y, x] - m_sMinValue) * 4095 / (m_sMaxValue - m_sMinValue));
            }
            // With nothing to stretch, samples deeper than 12 bits are shifted down to 12
            else if (m_Metadata.uiBitsPerChannel > 12)
            {
                // At 14 bits, for example, each sample is shifted right by 2.
                for (int y = 0; y < m_asRawBuffer.GetLength(0); y++)
                    for (int x = 0; x < m_asRawBuffer.GetLength(1); x++)
                        m_asRawBuffer[y, x] = (short)(m_asRawBuffer[y, x] >> (int)(m_Metadata.uiBitsPerChannel - 12));
            }

            // The thumbnail scales samples as 12-bit values, so it is built after the buffer is
            // rescaled.
            GenerateThumbnail();
        }

        /// <summary>
        /// Создание миниатюры
        /// </summary>
        protected void GenerateThumbnail()
        {
            // Nothing is drawn when either real dimension is zero; m_bmpThumb then keeps whatever
            // it held.
            if ((m_Metadata.uiRealWidth != 0) && (m_Metadata.uiRealHeight != 0))
            {
                // Pixels are set one at a time. The ×255/4095 scaling maps 12-bit samples 0..4095
                // onto the 0..255 range that Color.FromArgb accepts.
                m_bmpThumb = new Bitmap(ThumbList.m_iThumbWidth,ThumbList.m_iThumbHeight);
                // Each step is the integer ratio of real size to thumbnail size. If the real area
                // is smaller than the thumbnail, the step is 0 and every pixel along that axis
                // samples the same position.
                int i, j = (int)m_Metadata.uiRealImgOffsetY, iSkipWidth = (int)m_Metadata.uiRealWidth/ThumbList.m_iThumbWidth,
                    iSkipHeight = (int)m_Metadata.uiRealHeight/ThumbList.m_iThumbHeight;
                for (int iY=0; iY<ThumbList.m_iThumbHeight; iY++)
                {
                    // Even row
                    if ((j & 1) == 0)
                    {
                        i=(int)m_Metadata.uiRealImgOffsetX;
                        for (int iX=0; iX<ThumbList.m_iThumbWidth; iX++)
                        {
                            // Each thumbnail pixel is built from a 2×2 block of raw samples, and
                            // the parity of row j and column i decides which sample feeds red,
                            // green and blue. On an even row with an even column, red is (j,i),
                            // green is (j,i+1) and blue is (j+1,i+1).
                            if ((i & 1) == 0)
                                m_bmpThumb.SetPixel(iX,iY,Color.FromArgb(m_asRawBuffer[j,i]*255/4095, 
                                    m_asRawBuffer[j,i+1]*255/4095, m_asRawBuffer[j+1,i+1]*255/4095));
                            else
                                m_bmpThumb.SetPixel(iX,iY,Color.FromArgb(m_asRawBuffer[j,i+1]*255/4095,
                                    m_asRawBuffer[j,i]*255/4095, m_asRawBuffer[j+1,i]*255/4095));
                            i += iSkipWidth;
                            // The column is held at one before LEFT_BLACK_SPACE + uiRealWidth, so
                            // the i+1 reads stay within the real area. With 74 and 3380, i stops
                            // at 3453.
                            if (i>=m_Metadata.uiRealWidth+LEFT_BLACK_SPACE)
                                i = (int)(m_Metadata.uiRealWidth+LEFT_BLACK_SPACE)-1;
                        }
                    }
                    else
                    {
                        i=(int)m_Metadata.uiRealImgOffsetX;
                        for (int iX=0; iX<ThumbList.m_iThumbWidth; iX++)
                        {
                            // On odd rows the roles change: with an even column, red comes from
                            // (j+1,i), green from (j,i) and blue from (j,i+1).
                            if ((i & 1) == 0)
                                m_bmpThumb.SetPixel(iX,iY,Color.FromArgb(m_asRawBuffer[j+1,i]*255/4095,
                                    m_asRawBuffer[j,i]*255/4095, m_asRawBuffer[j,i+1]*255/4095));
                            else
                                m_bmpThumb.SetPixel(iX,iY,Color.FromArgb(m_asRawBuffer[j+1,i+1]*255/4095,
                                    m_asRawBuffer[j,i+1]*255/4095, m_asRawBuffer[j,i]*255/4095));
                            i += iSkipWidth;
                            if (i>=m_Metadata.uiRealWidth+LEFT_BLACK_SPACE)
                                i = (int)(m_Metadata.uiRealWidth+LEFT_BLACK_SPACE)-1;
                        }
                    }

                    // Rows advance by the vertical step and are held at one before TOP_BLACK_SPACE
                    // + uiRealHeight, which keeps the j+1 reads within the real area.
                    j += iSkipHeight;
                    if (j>=m_Metadata.uiRealHeight+TOP_BLACK_SPACE)
                        j = (int)(m_Metadata.uiRealHeight+TOP_BLACK_SPACE)-1;
                }
            }
        }
    }
}
