/*
 * Keeps a 32-by-16 grid as 16 uint rows, one bit per column, with the most significant bit
 * standing for column 0. Boxes are ORed into the grid. The grid round-trips through a Base64
 * string of its 64 raw bytes, and IsHit reports whether two grids share any set cell. Dispose sets
 * the array to null, so no other member can be used afterwards.
 */
using System;
using System.Linq;

namespace AICameraCommon.Models
{
    public class ObjHitmap : IDisposable
    {
        private bool isDispose;

        /// <summary>
        /// Row i holds the columns of grid row i. The field is public and becomes null after
        /// Dispose.
        /// </summary>
        public uint[] lstHitmap = new uint[16];
        public ObjHitmap()
        {
            lstHitmap.Initialize();
        }

        ~ObjHitmap()
        {
            // The finalizer only calls Dispose if it has not already run.
            if (!isDispose)
            {
                Dispose();
            }
        }

        public void Dispose()
        {
            lstHitmap = null;
            isDispose = true;
            // Stops the finalizer from running again once Dispose has been called explicitly.
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Returns 64 byte length String
        /// </summary>
        /// <returns></returns>
        public string GetBase64()
        {
            // Sixteen rows of 4 bytes each give 64 bytes, which encode to 88 Base64 characters.
            // BitConverter uses the machine's byte order.
            byte[] byteArray = lstHitmap.SelectMany(BitConverter.GetBytes).ToArray();
            var strHitmap = Convert.ToBase64String(byteArray);
            Array.Clear(byteArray, 0, byteArray.Length);
            return strHitmap;
        }

        /// <summary>
        /// Required 64 byte length String
        /// </summary>
        /// <param name="strBase64"></param>
        public void SetBase64(string strBase64)
        {
            // The decoded data needs at least 64 bytes, or ToUInt32 throws; any bytes beyond 64
            // are ignored. The byte order must match the machine that produced the string.
            byte[] byteArray = Convert.FromBase64String(strBase64);
            for (int i = 0; i < 16; i++)
            {
                lstHitmap[i] = BitConverter.ToUInt32(byteArray, i * 4);
            }
            Array.Clear(byteArray, 0, byteArray.Length);
        }

        /// <summary>
        /// Required 0.0 to 1.0
        /// </summary>
        /// <param name="left"></param>
        /// <param name="top"></param>
        /// <param name="right"></param>
        /// <param name="bottom"></param>
        public void SetBox(double left, double top, double right, double bottom)
        {
            // Fractions are scaled to 32 columns and 16 rows and truncated. For example, left 0.25
            // and right 0.5 give columns 8 and 16, and top 0.5 gives row 8.
            int x = (int)(left * 32.0);
            int y = (int)(top * 16.0);
            int z = (int)(right * 32.0);
            int w = (int)(bottom * 16.0);

            // An empty or inverted box returns early and leaves the grid unchanged.
            if (z - x <= 0)
            {
                return;
            }
            if (w - y <= 0)
            {
                return;
            }

            uint nullNumber = 0x00000000;
            uint SignedOne = 0x1u << 31;

            // The range is inclusive, so x=8 and z=16 set 9 column bits. A right edge of 1.0 gives
            // z=32, which the loop never reaches, so column 31 is the last one set.
            for (int i = 0; i < 32; i++)
            {
                if (i >= x && i <= z)
                {
                    nullNumber |= SignedOne >> i;
                }
            }
            // Rows y through w are ORed, so bits set by earlier boxes are kept.
            for (int i = 0; i < 16; i++)
            {
                if (i >= y && i <= w)
                {
                    lstHitmap[i] |= nullNumber;
                }
            }
        }
        /// <summary>
        /// Required 0.00 to 100.00
        /// </summary>
        /// <param name="left"></param>
        /// <param name="top"></param>
        /// <param name="right"></param>
        /// <param name="bottom"></param>
        public void SetBoxForClient(double left, double top, double right, double bottom)
        {
            // The coordinates are compared with the loop index directly, without scaling. Both
            // loops stop at their first match, so at most one column bit and one row are set. For
            // example, left 3.5 and right 10 set only column 4.
            uint nullNumber = 0x00000000;
            uint SignedOne = 0x1u << 31;

            for (int i = 0; i < 32; i++)
            {
                if ((i >= left && i <= right))
                {
                    nullNumber |= SignedOne >> i;
                    break;
                }
            }
            for (int i = 0; i < 16; i++)
            {
                if ((i >= top && i <= bottom))
                {
                    lstHitmap[i] |= nullNumber;
                    break;
                }
            }
        }

        public bool IsHit(ObjHitmap box)
        {
            // Compares the two grids row by row and returns at the first row where the AND is
            // nonzero. The box argument must be neither null nor disposed.
            for (int i = 0; i < 16; i++)
            {
                if ((lstHitmap[i] & box.lstHitmap[i]) != (uint)0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
