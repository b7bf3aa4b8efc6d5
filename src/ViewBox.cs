/*
 * Shows a window of a raw sensor array as an RGB bitmap, colouring each pixel from its neighbours
 * in a two-by-two red, green and blue mosaic. SetRawData installs the array and its usable bounds
 * and makes sure a bitmap matching the client size exists. Setting Center clamps the window's
 * upper-left corner into those bounds; if data is loaded, it also refills the bitmap and repaints.
 * While FillBitmap runs, it advances the owner's animation every ten rows. OnPaint only copies the
 * prepared bitmap, or draws a border while no bitmap exists.
 */
using System.Windows.Forms;
using System.Drawing;

namespace FocusPockus
{
  internal class ViewBox : Control
  {
    /// <summary>
    /// Rows between owner callbacks in FillBitmap; a 200-row view calls AdvanceAnimation 20 times.
    /// </summary>
    protected const int CALLBACK_HOW_OFTEN = 10;
    protected Pen m_BorderPen = new Pen(Color.SlateBlue);
    protected Bitmap m_Bitmap = null;
    protected short[,] m_asRaw = null;
    protected Point m_pntULCorner = new Point();
    /// <summary>
    /// Usable region in array coordinates: X runs from m_uiRealImgOffsetX up to but excluding
    /// m_uiRealWidth, and Y likewise.
    /// </summary>
    protected uint m_uiRealImgOffsetX = 0, m_uiRealImgOffsetY = 0;
    protected uint m_uiRealWidth = 0, m_uiRealHeight = 0;
    protected MainForm m_Owner = null;

    internal MainForm Owner { set { m_Owner = value; } }
    internal Point Center
    {
        // Clamps in two passes. The first always runs and stops the window one pixel short of the
        // right and bottom bounds. The second, run only when data is loaded, keeps the corner
        // inside the offsets and real size. With a 100-wide view, offset 40 and real width 1000, a
        // centre of 30 gives corner -20, clamped to 40. A centre of 990 gives corner 940, clamped
        // to 899. Without data only the corner is stored.
        set
        {
            m_pntULCorner.X = value.X - (ClientRectangle.Width >> 1);
            m_pntULCorner.Y = value.Y - (ClientRectangle.Height >> 1);
            if (m_pntULCorner.X < m_uiRealImgOffsetX)
                m_pntULCorner.X = (int)m_uiRealImgOffsetX;
            else if (m_pntULCorner.X + ClientRectangle.Width >= m_uiRealWidth)
                m_pntULCorner.X = (int)(m_uiRealWidth - 1) - ClientRectangle.Width;
            if (m_pntULCorner.Y < m_uiRealImgOffsetY)
                m_pntULCorner.Y = (int)m_uiRealImgOffsetY;
            else if (m_pntULCorner.Y + ClientRectangle.Height >= m_uiRealHeight)
                m_pntULCorner.Y = (int)(m_uiRealHeight - 1) - ClientRectangle.Height;

            if (m_asRaw != null)
            {
                if (m_pntULCorner.X < m_uiRealImgOffsetX)
                    m_pntULCorner.X = (int)m_uiRealImgOffsetX;
                if (m_pntULCorner.Y < m_uiRealImgOffsetY)
                    m_pntULCorner.Y = (int)m_uiRealImgOffsetY;
                if (m_pntULCorner.X + ClientRectangle.Width > m_uiRealWidth)
                    m_pntULCorner.X = (int)m_uiRealWidth - ClientRectangle.Width;
                if (m_pntULCorner.Y + ClientRectangle.Height > m_uiRealHeight)
                    m_pntULCorner.Y = (int)m_uiRealHeight - ClientRectangle.Height;
                // FillBitmap reads one row and column beyond every window pixel, so the offsets
                // and real size given to SetRawData must leave that margin inside the array.
                FillBitmap();
                Invalidate();
            }
        }
        get
        {
            return new Point(m_pntULCorner.X + (ClientRectangle.Width >> 1),
                             m_pntULCorner.Y + (ClientRectangle.Height >> 1));
        }
    }
    /// <summary>
    /// Stores the array reference and bounds and pulls the corner back so the window ends within
    /// the right and bottom bounds. It recreates the bitmap when the client size has changed.
    /// Pixels are produced only later, when Center is set.
    /// </summary>
    internal void SetRawData(short[,] asRawData,
                             uint uiRealImgOffsetX, uint uiRealImgOffsetY,
                             uint uiRealWidth, uint uiRealHeight)
    {
        m_asRaw           = asRawData;
        m_uiRealImgOffsetX = uiRealImgOffsetX;
        m_uiRealImgOffsetY = uiRealImgOffsetY;
        m_uiRealWidth     = uiRealWidth;
        m_uiRealHeight    = uiRealHeight;
        if (m_pntULCorner.X + ClientRectangle.Width > uiRealWidth)
            m_pntULCorner.X = (int)uiRealWidth - ClientRectangle.Width;
        if (m_pntULCorner.Y + ClientRectangle.Height > uiRealHeight)
            m_pntULCorner.Y = (int)uiRealHeight - ClientRectangle.Height;
        if (m_Bitmap != null)
            if (m_Bitmap.Height != ClientRectangle.Height
                || m_Bitmap.Width != ClientRectangle.Width)
            {
                    m_Bitmap.Dispose();
                    m_Bitmap = null;
            }
        if (m_Bitmap == null) CreateBitmap();
    }
    /// <summary>
    /// After this, Center only moves the corner; the last filled bitmap stays on screen.
    /// </summary>
    internal void NullRawData()
    {
        m_asRaw = null;
    }
    /// <summary>
    /// Sized to the current client area; SetRawData calls it whenever no bitmap of that size is
    /// held.
    /// </summary>
    internal void CreateBitmap()
    {
        m_Bitmap = new Bitmap(ClientRectangle.Width, ClientRectangle.Height);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (m_Bitmap != null)
            e.Graphics.DrawImage(m_Bitmap, 0, 0);
        else
        {
            Rectangle rBorder  =  ClientRectangle;
            rBorder.Inflate(-1, -1);
            e.Graphics.DrawRectangle(m_BorderPen, rBorder);
        }
    }
    /// <summary>
    /// Array row i and column l walk the window, while j and k count bitmap rows and columns from
    /// zero. Values are scaled from 0..4095 to 0..255, so 2048 * 255 / 4095 = 127. At an even row
    /// and even column, the pixel is red, its four orthogonal neighbours give green and the
    /// diagonals give blue. At an odd row and odd column, red and blue swap. The other sites are
    /// green; on even rows red comes from the horizontal pair, and on odd rows from the vertical
    /// pair.
    /// </summary>
    protected void FillBitmap()
    {
        int iYMax = m_pntULCorner.Y + ClientRectangle.Height;
        int iXMax = m_pntULCorner.X + ClientRectangle.Width;
        int j = 0;
        for (int i = m_pntULCorner.Y; i < iYMax; i++)
        {
            if (m_Owner != null
                && ((i - m_pntULCorner.Y) % CALLBACK_HOW_OFTEN == 0))
                m_Owner.AdvanceAnimation();
            int k = 0;
            Color cRGB;
            for (int l = m_pntULCorner.X; l < iXMax; l++)
            {
                //Row is even
                if ((i & 1) == 0)
                {
                    //Column is even
                    if ((l & 1) == 0)
                    {
                        // Averages are truncated by integer division before scaling.
                        // Color.FromArgb rejects components outside 0..255, so raw values must lie
                        // within 0..4095.
                        cRGB = Color.FromArgb(
                                      m_asRaw[i, l] * 255 / 4095,
                                      (m_asRaw[i - 1, l] + m_asRaw[i + 1, l] + m_asRaw[i, l - 1] + m_asRaw[i, l + 1]) / 4 * 255 / 4095,
                                      (m_asRaw[i - 1, l - 1] + m_asRaw[i - 1, l + 1] + m_asRaw[i + 1, l - 1] + m_asRaw[i + 1, l + 1]) / 4 * 255 / 4095);
                    }
                    else
                    {
                        //Column is odd
                        cRGB = Color.FromArgb(
                                      ((m_asRaw[i, l - 1] + m_asRaw[i, l + 1]) >> 1) * 255 / 4095,
                                      m_asRaw[i, l] * 255 / 4095,
                                      ((m_asRaw[i - 1, l] + m_asRaw[i + 1, l]) >> 1) * 255 / 4095);
                    }
                }
                else
                {
                    //Row is odd, column is even
                    if ((l & 1) == 0)
                    {
                        cRGB = Color.FromArgb(
                                      ((m_asRaw[i - 1, l] + m_asRaw[i + 1, l]) >> 1) * 255 / 4095,
                                      m_asRaw[i, l] * 255 / 4095,
                                      ((m_asRaw[i, l - 1] + m_asRaw[i, l + 1]) >> 1) * 255 / 4095);
                    }
                    else
                    {
                        //Row and column are odd
                        cRGB = Color.FromArgb(
                                      (m_asRaw[i - 1, l - 1] + m_asRaw[i - 1, l + 1] + m_asRaw[i + 1, l - 1] + m_asRaw[i + 1, l + 1]) / 4 * 255 / 4095,
                                      (m_asRaw[i - 1, l] + m_asRaw[i + 1, l] + m_asRaw[i, l - 1] + m_asRaw[i, l + 1]) / 4 * 255 / 4095,
                                      m_asRaw[i, l] * 255 / 4095);
                    }
                }
                // k and j address the bitmap, which must match the client size that the window
                // spans.
                m_Bitmap.SetPixel(k++, j, cRGB);
            }
            j++;
        }
    }
  }
}
