/*
 * Holds two process-wide settings, an image size starting at 400 and a resize flag starting true,
 * behind one shared lock so threads read and write consistent values.
 */
namespace AICameraServer
{
    public static class DebugLog
    {
        /// <summary>
        /// One lock serves both fields, so a getter of one waits on a setter of the other.
        /// </summary>
        private static readonly object writeLock = new object();
        static int nImageSize = 400;
        static bool bUseResize = true;

        public static int GetImageSize()
        {
            lock (writeLock)
            {
                return nImageSize;
            }
        }

        public static void SetImageSize(int size)
        {
            lock (writeLock)
            {
                nImageSize = size;
            }
        }

        public static bool GetUseResize()
        {
            lock (writeLock)
            {
                return bUseResize;
            }
        }

        public static void SetUseResize(bool bUse)
        {
            lock (writeLock)
            {
                bUseResize = bUse;
            }
        }
    }
}
