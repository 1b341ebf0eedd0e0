/*
 * Shrinks a report thumbnail so it fits a box of m_maxSaveWidth by m_maxSaveHeight, keeping its
 * aspect ratio. If the image is already within the box on its limiting side, the original bytes
 * come back untouched. Otherwise the image is re-encoded as JPEG, and any exception yields null.
 */
using PriviTec.Log;
using System;
using System.Drawing;
using System.IO;

namespace AICameraServer.Reports
{
    public partial class AICameraReportProcessor
    {
        // the size report thumbnails are resized to (as the metadata module resized the best shots it saved)
        private readonly float m_maxSaveWidth = DebugLog.GetImageSize();
        private readonly float m_maxSaveHeight = DebugLog.GetImageSize();

        private byte[] ResizeBestshot(int imageWidth, int imageHeight, byte[] imgArray, Guid queryId)
        {
            // The box's own aspect ratio decides which side limits the scaling.
            float ratio = m_maxSaveWidth / m_maxSaveHeight;

            try
            {
                float originWidth= imageWidth;
                float originHeight = imageHeight;

                float originRatio = originWidth / originHeight;

                int newWidth = 0;
                int newHeight = 0;

                // The image is wider than the box, so width limits. With a 320 by 320 box, a 1280
                // by 720 image (ratio 1.78) becomes 320 by 180.
                if (originRatio > ratio)
                {
                    // Only the limiting side is compared: a wide image narrower than the box is
                    // returned as it is, in its original format.
                    if (m_maxSaveWidth > originWidth)
                    {
                        return imgArray;
                    }

                    newWidth = (int)m_maxSaveWidth;
                    newHeight = (int)(m_maxSaveWidth / originRatio);
                }
                else if (originRatio < ratio)
                {
                    if (m_maxSaveHeight > originHeight)
                    {
                        return imgArray;
                    }

                    newHeight = (int)m_maxSaveHeight;
                    newWidth = (int)(m_maxSaveHeight * originRatio);
                }
                else
                {
                    newWidth = (int)m_maxSaveWidth;
                    newHeight = (int)m_maxSaveHeight;

                    if (m_maxSaveWidth > originWidth)
                    {
                        newWidth = imageWidth;
                    }

                    if (m_maxSaveHeight > originHeight)
                    {
                        newHeight = imageHeight;
                    }
                }

                using (MemoryStream originStream = new MemoryStream(imgArray))
                {
                    using (Image originImg = Image.FromStream(originStream))
                    {
                        // The output is always JPEG, whatever the input format was.
                        using (Image newImg = originImg.GetThumbnailImage(newWidth, newHeight, null, IntPtr.Zero))
                        {
                            using (MemoryStream newStream = new MemoryStream())
                            {
                                newImg.Save(newStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                                return newStream.ToArray();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The failure is only logged at debug level, and the caller receives null.
                m_logger.WriteDebug($"id: {queryId} ResizeBestshot exception " + e);
            }

            return null;
        }
    }
}
