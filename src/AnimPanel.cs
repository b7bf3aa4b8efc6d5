/*
 * Draws a top-down wipe from a start bitmap to an end bitmap in sixteen bands. Each NextFrame call
 * advances the frame counter and redraws at once, and OnPaint repaints the same frame. A missing
 * bitmap is filled black using the other bitmap's size.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FocusPockus
{
	internal class AnimPanel : System.Windows.Forms.Control
	{
		private const int STEP_COUNT = 16;

		protected Bitmap bmpStart;
		protected Bitmap bmpEnd;
		private int currentFrame;
		private int stepHeight;
		private Brush brushBlack;
		private bool bVGA;

		internal Bitmap StartBitmap
		{
			set
			{
				bmpStart = value;
				if(bmpStart != null)
				{
					// Integer division: a 160-pixel bitmap gives 10-pixel bands, so frame 3 shows
					// end rows 0-29 over start rows 30-159.
					stepHeight = bmpStart.Height/STEP_COUNT;
				}
			}
		}
		internal Bitmap EndBitmap
		{
			set
			{
				bmpEnd = value;
				if(bmpEnd != null)
				{
					stepHeight = bmpEnd.Height/STEP_COUNT;
				}
			}
		}
		
		internal void NextFrame()
		{
			// Frames run 0 to 16, then wrap to 0, showing the start image again.
			currentFrame = (currentFrame>=STEP_COUNT ? 0 : currentFrame+1);
			Graphics gfx = this.CreateGraphics();
			DrawCurrentFrame(gfx);
			gfx.Dispose();
		}
		
		internal void Reset()
		{
			currentFrame=0;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			DrawCurrentFrame(e.Graphics);
		}

		/// <summary>
		/// Left empty so the control isn't cleared before each frame is drawn.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e)
		{
		}

		protected void DrawCurrentFrame(Graphics gfx)
		{
			// Get how far down to copy the next partition
			int nNextStartSection = currentFrame * stepHeight;

			if (bmpStart != null)
			{
				gfx.DrawImage(bmpStart, 0, nNextStartSection,
					new Rectangle(0, nNextStartSection,
						bmpStart.Width, bmpStart.Height-nNextStartSection),
					GraphicsUnit.Pixel);
			}
			else
			{
				gfx.FillRectangle(brushBlack, 0, nNextStartSection,
					bmpEnd.Width, bmpEnd.Height-nNextStartSection);
			}

			if (bmpEnd != null)
			{
				gfx.DrawImage(bmpEnd, 0, 0,
					new Rectangle(0, 0, bmpEnd.Width, nNextStartSection),
					GraphicsUnit.Pixel);
			}
			else
			{
				gfx.FillRectangle(brushBlack, 0, 0,
					bmpStart.Width, nNextStartSection);
			}
		}

		public AnimPanel()
		{
			// initialize our vars
			bmpStart = null;
			bmpEnd = null;
			currentFrame = 0;
			stepHeight = 0;
			brushBlack = Brushes.Black;
			bVGA = (Screen.PrimaryScreen.Bounds.Width>=480);
		}
	}
}
