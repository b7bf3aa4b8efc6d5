/*
 * Base for readers of raw image files. OpenRaw opens the file and wraps it in a RawBinReader, then
 * throws InvalidFileContentException unless the subclass's IsCorrectFormat accepts it.
 * ReadMetadata and ReadRaw then fill the metadata, raw sample grid and thumbnail exposed as
 * properties. Owner must be set before UpdateAnimCallback, which forwards to AdvanceAnimation.
 */
using System.IO;
using System.Drawing;

namespace FocusPockus
{
	internal abstract class RawReader
	{
		protected const int CALL_UPDATEANIM_AFTER=50;
		protected Metadata m_Metadata;
		protected short[,] m_asRawBuffer;
		protected Bitmap m_bmpThumb;

		internal Metadata Meta {get{return m_Metadata;}}
		internal short[,] RawData {get{return m_asRawBuffer;}}
		internal Bitmap Thumbnail {get{return m_bmpThumb;}}

		protected abstract bool IsCorrectFormat();
		internal abstract bool ReadMetadata();
		internal abstract void ReadRaw();

		protected MainForm m_Owner = null;
		protected FileStream m_strmIn = null;
		protected RawBinReader m_binReader = null;
		protected double m_dAutoContrastTolerance=0.1;

		internal MainForm Owner	{set{m_Owner=value;}}
		internal double AutoContrastTolerance { set{m_dAutoContrastTolerance=value;}}
	
		internal RawReader()
		{
		}

		internal void OpenRaw(string strFileName)
		{
			m_strmIn = File.OpenRead(strFileName);
			m_binReader = new RawBinReader(m_strmIn);

			if (!IsCorrectFormat())
			{
				throw new InvalidFileContentException("Cannot read this raw format!");
			}
		}

		internal void UpdateAnimCallback()
		{
			m_Owner.AdvanceAnimation();
		}
	}
}
