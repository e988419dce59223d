/*
 * Rebuilds the standing ledges from the current monitors and top-level windows. Scan records
 * screen and work-area bounds, adds one floor per work area, filters visible windows, then clips
 * each window top by the windows above it. Find and Landing search the resulting Platforms list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MakerFriends
{
	// What the mouse can push around and what pets can stand on.
	sealed class Desktop
	{
		internal List<Platform> Platforms = new List<Platform>();
		internal Dictionary<IntPtr, Native.RECT> Rects = new Dictionary<IntPtr, Native.RECT>();
		internal Rectangle[] Screens = new Rectangle[0];
		internal Rectangle[] WorkAreas = new Rectangle[0];
		internal bool[] Fullscreen = new bool[0];
		readonly uint myPid = (uint)Process.GetCurrentProcess().Id;

		// windows that are part of the shell, not something a pet should climb
		static readonly HashSet<string> SkipClasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd", "NotifyIconOverflowWindow",
			"Windows.UI.Core.CoreWindow", "ForegroundStaging", "MultitaskingViewFrame",
			"XamlExplorerHostIslandWindow", "TopLevelWindowForOverflowXamlIsland", "Xaml_WindowedPopupClass"
		};

		// ---- enumeration -----------------------------------------------------

		// one floor platform per monitor plus every stretch of a window top that isn't occluded
		internal void Scan()
		{
			var scr = Screen.AllScreens;
			Screens = scr.Select(s => s.Bounds).ToArray();
			WorkAreas = scr.Select(s => s.WorkingArea).ToArray();
			Fullscreen = new bool[scr.Length];
			var plats = new List<Platform>();
			for (int i = 0; i < WorkAreas.Length; i++)
				plats.Add(new Platform { Monitor = i, X1 = WorkAreas[i].Left, X2 = WorkAreas[i].Right, Y = WorkAreas[i].Bottom });

			var wins = new List<(IntPtr h, Native.RECT r)>();
			// EnumWindows reports top-level windows from the top of the Z-order down, so every
			// earlier entry in wins lies above the later ones.
			Native.EnumWindows((h, l) =>
			{
				if (!Native.IsWindowVisible(h) || Native.IsIconic(h)) return true;
				uint pid; Native.GetWindowThreadProcessId(h, out pid);
				if (pid == myPid) return true;
				long ex = Native.GetWindowLong(h, -20);
				if ((ex & Native.TOOLWINDOW) != 0 || (ex & 0x20) != 0) return true;   // tool windows and click-through overlays
				// Attribute 14 is DWMWA_CLOAKED; attribute 9 below gives the extended frame
				// bounds, falling back to GetWindowRect.
				int cloaked; if (Native.DwmGetWindowAttribute(h, 14, out cloaked, 4) == 0 && cloaked != 0) return true;
				if (SkipClasses.Contains(Native.ClassOf(h))) return true;
				if (Native.GetWindowTextLength(h) == 0) return true;
				Native.RECT r;
				if (Native.DwmGetWindowAttribute(h, 9, out r, 16) != 0)
					if (!Native.GetWindowRect(h, out r)) return true;
				if (r.Width < 100 || r.Height < 50) return true;
				wins.Add((h, r)); return true;
			}, IntPtr.Zero);

			var rects = new Dictionary<IntPtr, Native.RECT>();
			for (int i = 0; i < wins.Count; i++)
			{
				var w = wins[i]; rects[w.h] = w.r;
				// The monitor is picked by the point one pixel below the middle of the top edge. A
				// top off every screen gives -1 and no ledge, though its rect is still recorded.
				int mon = MonitorAt(w.r.Left + w.r.Width / 2, w.r.Top + 1);
				if (mon < 0) continue;
				var sb = Screens[mon];
				// A window covering its whole screen adds no ledge, and it marks that monitor
				// fullscreen only when it is the foreground window.
				if (w.r.Left <= sb.Left && w.r.Top <= sb.Top && w.r.Right >= sb.Right && w.r.Bottom >= sb.Bottom)
				{
					if (w.h == Native.GetForegroundWindow()) Fullscreen[mon] = true;
					continue;
				}
				if (w.r.Top <= WorkAreas[mon].Top + 2 || Native.IsZoomed(w.h)) continue;
				// visible span of this window's top edge = its span minus everything above it
				var segs = new List<(double a, double b)>();
				segs.Add((Math.Max(w.r.Left, WorkAreas[mon].Left), Math.Min(w.r.Right, WorkAreas[mon].Right)));
				double ty = w.r.Top;
				for (int j = 0; j < i && segs.Count > 0; j++)
				{
					var o = wins[j].r;
					// A higher window hides this edge only if its vertical span includes the row 2
					// px above the top, and then its horizontal span is cut out. For example,
					// (100, 500) minus 200..300 leaves (100, 200) and (300, 500).
					if (o.Top > ty - 2 || o.Bottom < ty - 2) continue;
					var next = new List<(double a, double b)>();
					foreach (var s in segs)
					{
						if (o.Right <= s.a || o.Left >= s.b) { next.Add(s); continue; }
						if (o.Left > s.a) next.Add((s.a, o.Left));
						if (o.Right < s.b) next.Add((o.Right, s.b));
					}
					segs = next;
				}
				foreach (var s in segs)
					if (s.b - s.a >= 40) plats.Add(new Platform { Window = w.h, X1 = s.a, X2 = s.b, Y = ty, Monitor = mon });
			}
			// Both collections are replaced by new objects rather than edited, so lists obtained
			// earlier keep the previous scan.
			Platforms = plats; Rects = rects;
		}

		internal int MonitorAt(double x, double y)
		{
			for (int i = 0; i < Screens.Length; i++)
				if (x >= Screens[i].Left && x < Screens[i].Right && y >= Screens[i].Top && y < Screens[i].Bottom) return i;
			return -1;
		}
		// of the monitors whose columns contain x, the one vertically nearest to y
		internal int MonitorForColumn(double x, double y)
		{
			int best = -1; double bd = double.MaxValue;
			for (int i = 0; i < Screens.Length; i++)
			{
				Rectangle s = Screens[i];
				if (x < s.Left || x >= s.Right) continue;
				// Distance is zero inside the screen's vertical range; on ties the lower index
				// wins because only a strictly smaller distance replaces it.
				double d = y < s.Top ? s.Top - y : y > s.Bottom ? y - s.Bottom : 0;
				if (d < bd) { bd = d; best = i; }
			}
			return best;
		}

		// ---- queries ---------------------------------------------------------

		// nearest platform whose span contains x within tol of y
		internal Platform Find(double x, double y, double tol, Platform prefer = null)
		{
			Platform best = null;
			foreach (var p in Platforms)
			{
				if (x < p.X1 || x > p.X2 || Math.Abs(p.Y - y) > tol) continue;
				// A platform matching prefer wins as soon as it is reached, even if another one is
				// closer in y.
				if (prefer != null && p.Same(prefer)) return p;
				if (best == null || Math.Abs(p.Y - y) < Math.Abs(best.Y - y)) best = p;
			}
			return best;
		}

		// topmost platform the feet cross while falling from y0 to y1
		internal Platform Landing(double x, double y0, double y1)
		{
			Platform best = null;
			foreach (var p in Platforms)
				if (x >= p.X1 && x <= p.X2 && p.Y >= y0 && p.Y <= y1 && (best == null || p.Y < best.Y)) best = p;
			return best;
		}
	}
}
