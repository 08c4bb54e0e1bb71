/*
 * Draws a two-band scrolling ticker, with news links on a red top band and ad links on a dark blue
 * bottom band, and passes a tapped link's Id to App.Response. Three off-screen strips, each one
 * control wide, sit side by side. Every timer tick shifts them left by distance, and a strip that
 * has fully left the view is moved behind the others and repainted with the next run of links.
 * Each strip keeps its own list of the links drawn on it, in strip coordinates, which the mouse
 * handler uses for hit-testing. Load or Reload restarts the run after the link arrays are set, and
 * SetSpeed sets the tick rate.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

namespace WellaTec
{
    public class Ticker : Control
    {
        /// <summary>
        /// When false, ticks still repaint but the strips stay in place.
        /// </summary>
        private bool scroll = false;
        private Rectangle drawArea;
        private Timer timer;

        private Bitmap bmp;
        private Brush fgBrush;
        private Brush nBrush;
        private Brush aBrush;

        /// <summary>
        /// Source links for the top (n) and bottom (a) bands; nIndex and aIndex hold the link each
        /// band continues from when the next strip is filled.
        /// </summary>
        private Link[] nLinks;
        private Link[] aLinks;

        /// <summary>
        /// Scratch lists refilled by CalculateN and CalculateA for the strip being painted.
        /// </summary>
        private ArrayList nDrawLinks;
        private ArrayList aDrawLinks;

        private int nIndex = 0;
        private int aIndex = 0;
        private int iWidth = 0;
        private int iHeight = 0;

        /// <summary>
        /// Pixels the strips move per tick, and pixels left between consecutive links in a band.
        /// </summary>
        private int distance = 1;
        private int gap = 30;
        /// <summary>
        /// Height of one band; AdjustSize and Load set it to half the client height, so the bottom
        /// band starts at this y.
        /// </summary>
        private int tickerHeight = 18;
        private float linkTop = 2;

        private Image img1;
        private Image img2;
        private Image img3;

        /// <summary>
        /// Links painted on each strip, in that strip's coordinates, kept only for hit-testing
        /// clicks.
        /// </summary>
        private ArrayList nImgLinks1;
        private ArrayList aImgLinks1;
        private ArrayList nImgLinks2;
        private ArrayList aImgLinks2;
        private ArrayList nImgLinks3;
        private ArrayList aImgLinks3;
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        public Ticker()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
            nBrush = new SolidBrush(Color.Red);
            aBrush = new SolidBrush(Color.DarkBlue);
            fgBrush = new SolidBrush(this.ForeColor);
            nDrawLinks = new ArrayList();
            aDrawLinks = new ArrayList();

            nImgLinks1 = new ArrayList();
            aImgLinks1 = new ArrayList();
            nImgLinks2 = new ArrayList();
            aImgLinks2 = new ArrayList();
            nImgLinks3 = new ArrayList();
            aImgLinks3 = new ArrayList();

            this.AdjustSize();

            timer = new Timer();
            // One-minute interval until SetSpeed sets a faster one.
            timer.Interval = 60000;
            timer.Enabled = true;
            timer.Tick += new EventHandler(this.Tick);
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Releases the timer, back buffer, brushes and strips this control created.
            if (disposing)
            {
                if (timer != null)
                {
                    timer.Dispose();
                }
                if (bmp != null)
                {
                    bmp.Dispose();
                }
                if (nBrush != null)
                {
                    nBrush.Dispose();
                }
                if (aBrush != null)
                {
                    aBrush.Dispose();
                }
                if (fgBrush != null)
                {
                    fgBrush.Dispose();
                }
                if (img1 != null)
                {
                    img1.Dispose();
                }
                if (img2 != null)
                {
                    img2.Dispose();
                }
                if (img3 != null)
                {
                    img3.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void Tick(object sender, EventArgs e)
        {
            // Pausing the timer while painting keeps ticks from piling up; Update paints the
            // invalidated area now instead of waiting for the message queue.
            timer.Enabled = false;
            Invalidate(drawArea);
            this.Update();
            timer.Enabled = true;
        }

        /// <summary>
        /// Left empty so the background is not erased before each paint; OnPaint covers the whole
        /// area from the back buffer.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Draw(e.Graphics);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.SuspendLayout();
            // 
            // Ticker
            // 
            this.BackColor = System.Drawing.Color.Red;
            this.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
            this.ForeColor = System.Drawing.Color.White;
            this.Size = new System.Drawing.Size(240, 36);
            this.TabStop = false;
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.Ticker_MouseDown);
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Composes the visible strips into bmp and copies it to the screen in one DrawImage.
        /// Example with width 240 and distance 1: strips start at 0, 240 and 480; after 240 ticks
        /// they sit at -240, 0 and 240, so img1 moves to 240+240=480 and is refilled with the next
        /// links.
        /// </summary>
        private void Draw(Graphics graphic)
        {
            using(Graphics g = Graphics.FromImage(this.bmp))
            {
                if (this.scroll)
                {
                    this.img1.MoveLeft(distance);
                    this.img2.MoveLeft(distance);
                    this.img3.MoveLeft(distance);

                    // Each strip re-enters right after the strip before it in the loop (3 before
                    // 1, 1 before 2, 2 before 3), keeping the three contiguous.
                    if (this.img1.Left <= -iWidth)
                    {
                        this.img1.Left = img3.Left + iWidth;
                        this.RedrawImage(img1, ref nImgLinks1, ref aImgLinks1);
                    }

                    if (this.img2.Left <= -iWidth)
                    {
                        this.img2.Left = img1.Left + iWidth;
                        this.RedrawImage(this.img2, ref this.nImgLinks2, ref this.aImgLinks2);
                    }

                    if (this.img3.Left <= -iWidth)
                    {
                        this.img3.Left = img2.Left + iWidth;
                        this.RedrawImage(this.img3, ref this.nImgLinks3, ref this.aImgLinks3);
                    }
                }

                // Only strips whose Left lies strictly between -iWidth and iWidth overlap the view
                // and are drawn.
                if (this.img1.Left > -iWidth && this.img1.Left < iWidth)
                {
                    g.DrawImage(this.img1.Bmp, this.img1.Left, 0);
                }
                if (this.img2.Left > -iWidth && this.img2.Left < iWidth)
                {
                    g.DrawImage(this.img2.Bmp, this.img2.Left, 0);
                }
                if (this.img3.Left > -iWidth && this.img3.Left < iWidth )
                {
                    g.DrawImage(this.img3.Bmp, this.img3.Left, 0);
                }

                graphic.DrawImage(bmp, 0, 0);
            }
        }

        /// <summary>
        /// Paints both bands without text and empties the strip's link lists so clicks on it hit
        /// nothing.
        /// </summary>
        private void RedrawBlankImage(Image img, ref ArrayList nImgLinks, ref ArrayList aImgLinks)
        {
            nImgLinks.Clear();
            aImgLinks.Clear();

            using(Graphics g = Graphics.FromImage(img.Bmp))
            {
                g.FillRectangle(nBrush, 0, 0, iWidth, tickerHeight);
                g.FillRectangle(aBrush, 0, tickerHeight, iWidth, tickerHeight);
            }
        }

        /// <summary>
        /// Fills both band backgrounds, lays out the next run of links, then paints their text. The
        /// ref parameters let it swap the strip's list fields for clones, because nDrawLinks and
        /// aDrawLinks are cleared on the next call.
        /// </summary>
        private void RedrawImage(Image img, ref ArrayList nImgLinks, ref ArrayList aImgLinks)
        {
            using(Graphics g = Graphics.FromImage(img.Bmp))
            {
                g.FillRectangle(nBrush, 0, 0, iWidth, tickerHeight);
                g.FillRectangle(aBrush, 0, tickerHeight, iWidth, tickerHeight);
                
                this.CalculateN();
                this.CalculateA();

                nImgLinks = (ArrayList)nDrawLinks.Clone();
                aImgLinks = (ArrayList)aDrawLinks.Clone();

                for (int i = 0; i < nDrawLinks.Count; i++)
                {
                    Link link = (Link)nDrawLinks[i];
                    g.DrawString(link.Text, this.Font, this.fgBrush, link.Rectangle);
                }
                for (int i = 0; i < aDrawLinks.Count; i++)
                {
                    Link link = (Link)aDrawLinks[i];
                    g.DrawString(link.Text, this.Font, this.fgBrush, link.Rectangle);
                }
            }
        }

        /// <summary>
        /// Lays out news links for one strip. The current link is placed at its stored x minus one
        /// strip width, then links follow gap pixels apart, wrapping nIndex to 0, until one reaches
        /// or passes the right edge; nIndex stays on that link for the next strip. Example, width
        /// 240 and gap 30: first link at 0 with width 100, next at 130 with width 80 (right 210),
        /// next at 240, and the loop ends.
        /// </summary>
        private void CalculateN()
        {
            nDrawLinks.Clear();
            if (this.nLinks != null && this.nLinks.Length > 0)
            {
                Link link = this.nLinks[nIndex];
                link.SetX(link.Rectangle.Left - iWidth);
                link.SetY(this.linkTop);

                nDrawLinks.Add(new Link(link.Text, link.Id, link.Rectangle));
                float right = link.Rectangle.Right;
		        
                while (right < iWidth)
                {
                    nIndex++;
                    if (nIndex == this.nLinks.Length)
                    {
                        nIndex = 0;
                    }
			
                    link = this.nLinks[nIndex];
                    link.SetX(right + gap);
                    link.SetY(this.linkTop);
			
                    nDrawLinks.Add(new Link(link.Text, link.Id, link.Rectangle));
                    right = link.Rectangle.Right;
                }
            }
        }
        
        /// <summary>
        /// Same layout as CalculateN for the ad links, moved down by one band height.
        /// </summary>
        private void CalculateA()
        {
            aDrawLinks.Clear();
            if (this.aLinks != null && this.aLinks.Length > 0)
            {
                Link link = this.aLinks[aIndex];
                link.SetX(link.Rectangle.Left - iWidth);
                link.SetY(tickerHeight + this.linkTop);

                aDrawLinks.Add(new Link(link.Text, link.Id, link.Rectangle));
                float right = link.Rectangle.Right;
		        
                while (right < iWidth)
                {
                    aIndex++;
                    if (aIndex == this.aLinks.Length)
                    {
                        aIndex = 0;
                    }
			
                    link = this.aLinks[aIndex];
                    link.SetX(right + gap);
                    link.SetY(tickerHeight + this.linkTop);
			
                    aDrawLinks.Add(new Link(link.Text, link.Id, link.Rectangle));
                    right = link.Rectangle.Right;
                }
            }
        }

        public Link[] NewsLinks
        {
            get { return nLinks;  }
            set { nLinks = value; }
        }
        public Link[] AdLinks
        {
            get { return aLinks;  }
            set { aLinks = value; }
        }
        public int Gap
        {
            get { return gap;  }
            set { gap = value; }
        }
        public bool Scroll
        {
            get { return scroll;  }
            set { scroll = value; }
        }

        /// <summary>
        /// Rebuilds the back buffer and all three strips at the current client size and fills each
        /// with links, continuing from the current indices.
        /// </summary>
        public void AdjustSize()
        {
            iWidth = this.ClientSize.Width;
            iHeight = this.ClientSize.Height;

            tickerHeight = iHeight / 2;
            linkTop = App.Offset(2);
            drawArea = new Rectangle(0, 0, iWidth, iHeight);

            if (bmp != null)
            {
                bmp.Dispose();
            }
            if (img1 != null)
            {
                img1.Dispose();
            }
            if (img2 != null)
            {
                img2.Dispose();
            }
            if (img3 != null)
            {
                img3.Dispose();
            }
            
            bmp = new Bitmap(iWidth, iHeight);
            img1 = new Image(iWidth, iHeight, 0);
            img2 = new Image(iWidth, iHeight, iWidth);
            img3 = new Image(iWidth, iHeight, iWidth * 2);

            this.RedrawImage(img1, ref nImgLinks1, ref aImgLinks1);
            this.RedrawImage(img2, ref nImgLinks2, ref aImgLinks2);
            this.RedrawImage(img3, ref nImgLinks3, ref aImgLinks3);
        }

        /// <summary>
        /// Speeds 1 to 5 give tick intervals of 20, 15, 10, 5 and 1 ms; any other value keeps the
        /// current interval, though distance is still set from App.Offset(1).
        /// </summary>
        public void SetSpeed(int value)
        {
            distance = App.Offset(1);
            switch (value)
            {
                case 1:
                    timer.Interval = 20;
                    break;
                case 2:
                    timer.Interval = 15;
                    break;
                case 3:
                    timer.Interval = 10;
                    break;
                case 4:
                    timer.Interval = 5;
                    break;
                case 5:
                    timer.Interval = 1;
                    break;
            }
        }

        /// <summary>
        /// Restarts from the beginning: both indices go to 0 and each band's first link to x =
        /// width, so CalculateN and CalculateA place it at 0 on img2. img1 is blank, so the bands
        /// start empty and links scroll in from the right.
        /// </summary>
        public void Load()
        {
            iWidth = this.ClientSize.Width;
            iHeight = this.ClientSize.Height;
            
            tickerHeight = iHeight / 2;
            linkTop = App.Offset(2);

            if (nLinks != null && nLinks.Length > 0)
            {
                nLinks[0].SetX(iWidth);
            }
            if (aLinks != null && aLinks.Length > 0)
            {
                aLinks[0].SetX(iWidth);
            }

            nIndex = 0;
            aIndex = 0;
            drawArea = new Rectangle(0, 0, iWidth, iHeight);
            
            if (bmp != null)
            {
                bmp.Dispose();
            }
            if (img1 != null)
            {
                img1.Dispose();
            }
            if (img2 != null)
            {
                img2.Dispose();
            }
            if (img3 != null)
            {
                img3.Dispose();
            }
            
            bmp = new Bitmap(iWidth, iHeight);
            img1 = new Image(iWidth, iHeight, 0);
            img2 = new Image(iWidth, iHeight, iWidth);
            img3 = new Image(iWidth, iHeight, iWidth * 2);

            this.RedrawBlankImage(img1, ref nImgLinks1, ref aImgLinks1);
            this.RedrawImage(img2, ref nImgLinks2, ref aImgLinks2);
            this.RedrawImage(img3, ref nImgLinks3, ref aImgLinks3);
        }

        /// <summary>
        /// Like Load but keeps the existing buffer and strips, only moving them back to 0, width
        /// and twice the width.
        /// </summary>
        public void Reload()
        {
            if (nLinks != null && nLinks.Length > 0)
            {
                nLinks[0].SetX(iWidth);
            }
            if (aLinks != null && aLinks.Length > 0)
            {
                aLinks[0].SetX(iWidth);
            }

            nIndex = 0;
            aIndex = 0;
            img1.Left = 0;
            img2.Left = iWidth;
            img3.Left = iWidth * 2;

            this.RedrawBlankImage(img1, ref nImgLinks1, ref aImgLinks1);
            this.RedrawImage(img2, ref nImgLinks2, ref aImgLinks2);
            this.RedrawImage(img3, ref nImgLinks3, ref aImgLinks3);
        }

        /// <summary>
        /// Picks the strip under the click from the three Left values, converts X to that strip's
        /// coordinates, and tests news links, then ad links. The first link hit ends the search and
        /// is sent to App.Response if its Id is not empty. Example: strips at -100, 140 and 380, a
        /// click at X 200 falls in img2 at pos 60.
        /// </summary>
        private void Ticker_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            int l1 = img1.Left;
            int l2 = img2.Left;
            int l3 = img3.Left;

            if (e.X > l1 && e.X < l2) {
                int pos = e.X - l1;
                for (int i = 0; i < nImgLinks1.Count; i++)
                {
                    Link link = (Link)nImgLinks1[i];
                    RectangleF rect = link.Rectangle;
                    if (pos > rect.Left && pos < rect.Right &&
                        e.Y > rect.Top && e.Y < rect.Bottom)
                    {
                        if (link.Id != "")
                        {
                            App.Response(link.Id);
                        }
                        return;
                    }
                }
                for (int i = 0; i < aImgLinks1.Count; i++)
                {
                    Link link = (Link)aImgLinks1[i];
                    RectangleF rect = link.Rectangle;
                    if (pos > rect.Left && pos < rect.Right &&
                        e.Y > rect.Top && e.Y < rect.Bottom)
                    {
                        if (link.Id != "")
                        {
                            App.Response(link.Id);
                        }
                        return;
                    }
                }
            }
            else if (e.X > l2 && e.X < l3)
            {
                int pos = e.X - l2;
                for (int i = 0; i < nImgLinks2.Count; i++)
                {
                    Link link = (Link)nImgLinks2[i];
                    RectangleF rect = link.Rectangle;
                    if (pos > rect.Left && pos < rect.Right &&
                        e.Y > rect.Top && e.Y < rect.Bottom)
                    {
                        if (link.Id != "")
                        {
                            App.Response(link.Id);
                        }
                        return;
                    }
                }
                for (int i = 0; i < aImgLinks2.Count; i++)
                {
                    Link link = (Link)aImgLinks2[i];
                    RectangleF rect = link.Rectangle;
                    if (pos > rect.Left && pos < rect.Right &&
                        e.Y > rect.Top && e.Y < rect.Bottom)
                    {
                        if (link.Id != "")
                        {
                            App.Response(link.Id);
                        }
                        return;
                    }
                }
            }
            else if (e.X > l3 && e.X < l1)
            {
                int pos = e.X - l3;
                for (int i = 0; i < nImgLinks3.Count; i++)
                {
                    Link link = (Link)nImgLinks3[i];
                    RectangleF rect = link.Rectangle;
                    if (pos > rect.Left && pos < rect.Right &&
                        e.Y > rect.Top && e.Y < rect.Bottom)
                    {
                        if (link.Id != "")
                        {
                            App.Response(link.Id);
                        }
                        return;
                    }
                }
                for (int i = 0; i < aImgLinks3.Count; i++)
                {
                    Link link = (Link)aImgLinks3[i];
                    RectangleF rect = link.Rectangle;
                    if (pos > rect.Left && pos < rect.Right &&
                        e.Y > rect.Top && e.Y < rect.Bottom)
                    {
                        if (link.Id != "")
                        {
                            App.Response(link.Id);
                        }
                        return;
                    }
                }
            }
        }
        
    }
}
