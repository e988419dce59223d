/*
 * A ledge record: a monitor floor when Window is zero, otherwise a visible span of a window's top.
 */
using System;

namespace MakerFriends
{
	// A ledge to stand on: a monitor's floor or the visible part of a window's top edge.
	sealed class Platform
	{
		public IntPtr Window;
		public int Monitor;
		public double X1, X2, Y;

		public bool IsFloor { get { return Window == IntPtr.Zero; } }

		public bool Same(Platform o)
		{
			return o != null && Window == o.Window && (Window != IntPtr.Zero || Monitor == o.Monitor);
		}
	}
}
