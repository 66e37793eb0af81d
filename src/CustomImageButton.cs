/*
 * Implements an owner-drawn button that paints one of two embedded bitmaps stretched over its
 * bounds, with optional text drawn on top at a fixed offset. Mouse down and mouse up flip the
 * shared up flag and repaint at once through draw. OnPaint uses the same draw method, so the
 * pressed image shows for as long as the button is held. OnClick times each click against the
 * system double-click interval and raises the class's own DoubleClick event.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Reflection;
using System.Net.NetworkInformation;

using System.Windows.Forms;



namespace DorviNor
{
    public class CustomImageButton : Control
    {
        /// <summary>
        /// Both images are read from manifest resources of the executing assembly, and either may
        /// stay null. When the image for the current state is null, draw paints no image.
        /// </summary>
        private Bitmap bmpUp = null;
        private Bitmap bmpDown = null;
        /// <summary>
        /// True while the button is released; draw uses it to pick bmpUp over bmpDown.
        /// </summary>
        bool up = true;

        /// <summary>
        /// Pixel offset of the text from the control's top-left corner; setTextDetail clamps it to
        /// zero or more.
        /// </summary>
        private float text_xstart;
        private float text_ystart;

        private Color text_color;
        public Color TextColor
        {
            set
            {
                text_color = value;
                this.Invalidate();
            }
            get { return text_color; }
        }

        public new Size Size
        {
            set
            {
                base.Size = value;
            }
            get { return base.Size; }
        }
        public new Point Location
        {
            get { return base.Location; }
            set { base.Location = value; }
        }

        /// <summary>
        /// Tick count of the last click. It starts at the double-click interval, so a first click
        /// counts as a double click only if Environment.TickCount is at most twice that interval.
        /// </summary>
        int previousClick = SystemInformation.DoubleClickTime;

        public CustomImageButton(int x, int y, int width, int height, string bmpDownAddr, string bmpUpAddr)
        {
            // Location and size are set only when both resource names are non-blank; otherwise the
            // button keeps its default bounds and has no images.
            if (stringNotEmpty(bmpUpAddr) && stringNotEmpty(bmpDownAddr))
            {
                this.bmpUp = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream(bmpUpAddr));
                this.bmpDown = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream(bmpDownAddr));
                this.Location = new Point(x, y);
                this.Size = new Size(width, height);
            }
        }

        /// <summary>
        /// Loads only the released image, so while the button is pressed it paints just its text.
        /// </summary>
        public CustomImageButton(string bmp)
        {
            if (stringNotEmpty(bmp))
            {
                this.bmpUp = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream(bmp));
            }
        }
        public void setTextDetail(string msg, float x, float y, Font font, Color color)
        {
            // Negative offsets become 0, and a null or blank message becomes an empty string,
            // which draw then skips.
            this.text_xstart = ( x > 0 ? x : 0 );
            this.text_ystart = ( y > 0 ? y : 0 );
            this.Text = ( stringNotEmpty(msg) ? msg : "" );
            this.Font = font;
            this.TextColor = color;
        }

        private bool stringNotEmpty(string str)
        {
            // A string of only whitespace counts as empty.
            return (str != null && !str.Trim().Equals(""));
        }

        //保存のメモリ開放
        protected override void Dispose(bool disposing)
        {
            if (bmpUp != null)
                bmpUp.Dispose();
            if (bmpDown != null)
                bmpDown.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Stretches the whole bitmap over the client area, then draws the text over it in
        /// TextColor. OnPaint and both mouse handlers all route through here.
        /// </summary>
        private void draw(Graphics gr)
        {
            Bitmap bmp;
            if (up) bmp = bmpUp;
            else bmp = bmpDown;
            
            if (bmp != null)
            {
                gr.DrawImage(bmp, new Rectangle(0, 0, this.Width, this.Height),
                    new Rectangle(0, 0, bmp.Width, bmp.Height),
                    GraphicsUnit.Pixel);
            }

            if (this.Text != "")
            {
                using (SolidBrush brush = new SolidBrush(this.TextColor))
                    gr.DrawString(this.Text, this.Font,
                                  brush,
                                  this.text_xstart, this.text_ystart);
            }
        }


        //描画処理
        protected override void OnPaint(PaintEventArgs pe)
        {
            Graphics g = pe.Graphics;

            //渡されたGraphicsを使って描画する
            draw(g);
        }

        //マウスが押された時の処理
        protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e)
        {
            // Flips the state before drawing so the pressed image appears at once instead of
            // waiting for a paint message. Drawing failures are ignored so the event still reaches
            // the base class.
            up = false;
            try
            {
                Graphics g = this.CreateGraphics();
                draw(g);
                g.Dispose();
            }
            catch { }
            base.OnMouseDown(e);
        }

        //マウスが上げられた時の処理
        protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e)
        {
            up = true;
            try
            {
                Graphics g = this.CreateGraphics();
                draw(g);
                g.Dispose();
            }
            catch { }
            base.OnMouseUp(e);
        }

        protected override void OnClick(System.EventArgs e)
        {
            int currentClick = Environment.TickCount;
            // Example: with a 500 ms interval, clicks at ticks 10000 and 10300 differ by 300, so
            // DoubleClick fires on the second click. previousClick then becomes 10300 for the next
            // comparison.
            if ((currentClick - previousClick) <= SystemInformation.DoubleClickTime)
            {
                if (DoubleClick != null)
                {
                    DoubleClick(this, System.EventArgs.Empty);
                }
            }
            previousClick = currentClick;
            base.OnClick(e);
        }

        /// <summary>
        /// Declared on this class, apart from the inherited event; OnClick raises it directly
        /// rather than going through OnDoubleClick.
        /// </summary>
        public event EventHandler DoubleClick;
        protected virtual void OnDoubleClick(EventArgs e)
        {
            if (this.DoubleClick != null)
            {
                this.DoubleClick(this, e);
            }
        }
    }
}
