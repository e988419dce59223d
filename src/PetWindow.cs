/*
 * Shows a floating character image by pushing a prepared bitmap to the screen at a given position
 * and opacity through UpdateLayeredWindow. The extended styles, ShowWithoutActivation and the
 * mouse-activate handling together keep showing and clicking from taking focus away from other
 * windows. KeepOnTop can be called again later to restore the topmost z-order. Present does
 * nothing until the window handle exists, so the form has to be shown first.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace MakerFriends
{
    /// <summary>A borderless, topmost window that composites a per-pixel-alpha
    /// bitmap onto the screen with UpdateLayeredWindow. Not activatable and not a
    /// taskbar button.</summary>
    internal sealed class PetWindow : Form
    {
        public PetWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual; // placed by Present; don't default to CenterScreen
            Text = "Maker Friend";
            Cursor = Cursors.Hand;
        }
        const int WS_EX_TOPMOST = 0x8;
        protected override CreateParams CreateParams
        {
            // These extended styles are read when the handle is created, so they apply from the
            // first time the window is shown.
            get { var p = base.CreateParams; p.ExStyle |= Native.LAYERED | Native.TOOLWINDOW | Native.NOACTIVATE | WS_EX_TOPMOST; return p; }
        }
        protected override bool ShowWithoutActivation { get { return true; } }
        const int WM_MOUSEACTIVATE = 0x21, MA_NOACTIVATE = 3;
        protected override void WndProc(ref Message m)
        {
            // Answering mouse activation with no-activate lets the user click the character
            // without focus leaving the window they were working in.
            if (m.Msg == WM_MOUSEACTIVATE) { m.Result = (IntPtr)MA_NOACTIVATE; return; }
            base.WndProc(ref m);
        }

        public void Present(Bitmap canvas, int left, int top, byte opacity = 255)
        {
            // Reading Handle would create the window, so this returns until the handle already
            // exists.
            if (!IsHandleCreated) return;
            IntPtr screen = Native.GetDC(IntPtr.Zero);
            IntPtr dc = Native.CreateCompatibleDC(screen);
            IntPtr hbmp = IntPtr.Zero, old = IntPtr.Zero;
            try
            {
                hbmp = canvas.GetHbitmap(Color.FromArgb(0));
                old = Native.SelectObject(dc, hbmp);
                var size = new Native.SIZE(canvas.Width, canvas.Height);
                var src = new Native.POINT(0, 0);
                var pos = new Native.POINT(left, top);
                var blend = new Native.BLENDFUNCTION
                {
                    BlendOp = Native.AC_SRC_OVER,
                    SourceConstantAlpha = opacity,
                    AlphaFormat = Native.AC_SRC_ALPHA
                };
                Native.UpdateLayeredWindow(Handle, screen, ref pos, ref size, dc, ref src, 0, ref blend, Native.ULW_ALPHA);
            }
            finally
            {
                // The old bitmap is selected back before DeleteObject, because a bitmap still
                // selected into a DC is not deleted. The memory DC and the screen DC are released
                // on every call, even when UpdateLayeredWindow throws.
                if (old != IntPtr.Zero) Native.SelectObject(dc, old);
                if (hbmp != IntPtr.Zero) Native.DeleteObject(hbmp);
                Native.DeleteDC(dc);
                Native.ReleaseDC(IntPtr.Zero, screen);
            }
        }

        public void KeepOnTop()
        {
            // The zero position and size are ignored because of NOMOVE and NOSIZE; only the
            // z-order changes.
            Native.SetWindowPos(Handle, Native.HWND_TOPMOST, 0, 0, 0, 0,
                Native.SWP_NOACTIVATE | Native.SWP_NOMOVE | Native.SWP_NOSIZE);
        }
    }
}
