using System;
using System.Linq;

namespace PriviTec.Models
{
	public class ObjHitmap : IDisposable
    {
		bool isDispose;

		#region Variables

		/// <summary>
		/// Hitmap is 512 bits, so that each bit is corresponding to each pixel of screen.
		/// If there is any object on the pixel, then it marks as 1.
		/// Otherwise, it marks as 0.
		/// To improve performance of hit test, it is separate to 16 uints.
		/// </summary>
		public UInt32[] lstHitmap = new UInt32[16];

		#endregion

		#region Constructor

		public ObjHitmap()
		{
			lstHitmap.Initialize();
		}

        ~ObjHitmap()
        {
            if (!isDispose)
            {
                this.Dispose();
            }
        }

		#endregion

		#region Methods

		public void Dispose()
        {
            lstHitmap = null;
            isDispose = true;
            GC.SuppressFinalize(this);
        }

        public string GetBase64()
		{
			// 16 uints become 64 bytes in BitConverter's machine byte order, so SetBase64 must
			// decode with the same order.
			byte[] lstBytes = lstHitmap.SelectMany(i => BitConverter.GetBytes(i)).ToArray();

			string strBase64 = Convert.ToBase64String(lstBytes);

			Array.Clear(lstBytes, 0, lstBytes.Length);

			return strBase64;
		}

		public void SetBase64(string strBase64)
		{
			// The decoded data must hold at least 64 bytes or BitConverter throws; extra bytes are
			// ignored.
			byte[] lstBytes = Convert.FromBase64String(strBase64);

			for (int i = 0; i < 16; i++)
			{
				lstHitmap[i] = BitConverter.ToUInt32(lstBytes, i * 4);
			}

			Array.Clear(lstBytes, 0, lstBytes.Length);
		}

		/// <summary>
		/// Mark object's left/top/right/bottom to hitmap.
		/// ArrayIndex 0, BitIndex 0 is (0,0) of screen
		/// </summary>
		/// <param name="left">object left, range is 0 ~ 1.0</param>
		/// <param name="top">object top, range is 0 ~ 1.0</param>
		/// <param name="right">object right, range is 0 ~ 1.0</param>
		/// <param name="bottom">object bottom, range is 0 ~ 1.0</param>
		public void SetBox(double left, double top, double right, double bottom)
		{
			// Columns scale by 32 and rows by 16, giving the 32x16 grid of 512 bits; for example,
			// left 0.5 maps to column 16. Edges are inclusive, and a right or bottom of 1.0 maps
			// one past the last index, which the loops clamp.
			int iLeft = (int)(left * 32);
			int iTop = (int)(top * 16);
			int iRight = (int)(right * 32);
			int iBottom = (int)(bottom * 16);

			// A box whose right or bottom comes before its left or top marks nothing.
			if ((iRight - iLeft) < 0)
			{
				return;
			}

			if ((iBottom - iTop) < 0)
			{
				return;
			}

			UInt32 llBits = 0;
			UInt32 lFirstBit = 0x8000_0000;

			// Column i is bit 31-i, so column 0 is the highest bit of each row.
			for (int i = 0; i < 32; i++)
			{
				if (i >= iLeft && i <= iRight)
				{
					llBits |= (lFirstBit >> i);
				}
			}

			for (int i = 0; i < 16; i++)
			{
				if (i >= iTop && i <= iBottom)
				{
					lstHitmap[i] |= llBits;
				}
			}
		}

		public void SetBoxForClient(double left, double top, double right, double bottom)
		{
			UInt32 llBits = 0;
			UInt32 lFirstBit = 0x8000_0000;

			for (int i = 0; i < 32; i++)
			{
				if (i >= left && i <= right)
				{
					llBits |= (lFirstBit >> i);
					break;
				}
			}

			for (int i = 0; i < 16; i++)
			{
				if (i >= top && i <= bottom)
				{
					lstHitmap[i] |= llBits;
					break;
				}
			}
		}

		/// <summary>
		/// Two hitmaps hit when any row shares a set bit.
		/// </summary>
		public bool IsHit(ObjHitmap box)
		{
			for (int i = 0; i < 16; i++)
			{
				if ((lstHitmap[i] & box.lstHitmap[i]) != 0)
				{
					return true;
				}
			}

			return false;
		}

		#endregion
	}
}
