/*
 * Switches the screen between a fixed 480 by 272 full-screen work area and a restored layout,
 * using the task bar window and the system work area through Utilities. InitFullScreen must run
 * first: it stores the task bar handle, saves its rectangle in rtTaskBar and builds rtNewDesktop,
 * all of which DoFullScreen then reads. DoFullScreen(true) applies rtNewDesktop and hides the bar,
 * while DoFullScreen(false) applies rtDesktop, moves the bar back to its saved rectangle and shows
 * it. Both methods return 0 on success and 1 if anything throws.
 */
using System;

namespace DorviNor
{
    public class FSEngine : IDisposable
    {
        private IntPtr hWndTaskBar;
        public RECT rtDesktop;
        public RECT rtNewDesktop;
        public RECT rtInputPanel;
        public RECT rtSipButton;
        public RECT rtTaskBar;

        public int InitFullScreen()
        {
            int i = 0;
            try
            {
                hWndTaskBar = Utilities.FindWindowW("HHTaskBar", null);
                // A zero handle means no window of that class was found, so every later task bar
                // call is skipped while the work area is still changed.
                if (hWndTaskBar.ToInt64() != 0)
                {
                    Utilities.GetWindowRect(hWndTaskBar, ref rtTaskBar);
                }
                Utilities.Width = 480;
                Utilities.Height = 272;
                Utilities.SetRect(ref rtNewDesktop, 0, 0, Utilities.Width, Utilities.Height);
            }
            catch
            {
                i = 1;
            }
            return i;
        }

        public int DoFullScreen(bool mode)
        {
            int i = 0;
            try
            {
                if (mode)
                {
                    Utilities.SystemParametersInfo(Utilities.SPI_SETWORKAREA, 0, ref rtNewDesktop, Utilities.SPIF_SENDCHANGE);
                    if (hWndTaskBar.ToInt64() != 0)
                    {
                        Utilities.ShowWindow(hWndTaskBar, Utilities.SW_HIDE);
                    }
                }
                else
                {
                    Utilities.SystemParametersInfo(Utilities.SPI_SETWORKAREA, 0, ref rtDesktop, Utilities.SPIF_SENDCHANGE);
                    if (hWndTaskBar.ToInt64() != 0)
                    {
                        // MoveWindow takes a width and a height, so they are derived from the
                        // saved edges: for example, Left 0 and Right 480 give a width of 480.
                        Utilities.MoveWindow(hWndTaskBar, rtTaskBar.Left, rtTaskBar.Top, rtTaskBar.Right - rtTaskBar.Left, rtTaskBar.Bottom - rtTaskBar.Top, 0);
                        Utilities.ShowWindow(hWndTaskBar, Utilities.SW_SHOW);
                    }
                }
            }
            catch
            {
                i = 1;
            }
            return i;
        }

        #region IDisposable Members
        private bool disposed = false;
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (hWndTaskBar != IntPtr.Zero)
                {
                    Utilities.CloseHandle(hWndTaskBar);
                    hWndTaskBar = IntPtr.Zero;
                }
            }
            disposed = true;
        }
        #endregion
    }
}
