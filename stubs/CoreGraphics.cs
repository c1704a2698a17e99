// Stand-in for iOS's CoreGraphics: the rectangle that UIScreen.Bounds gives.
using System.Runtime.InteropServices;

namespace CoreGraphics
{
	public struct CGRect
	{
		public CGRect(NFloat x, NFloat y, NFloat width, NFloat height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}

		public NFloat X { get; private set; }
		public NFloat Y { get; private set; }
		public NFloat Width { get; private set; }
		public NFloat Height { get; private set; }
	}
}
