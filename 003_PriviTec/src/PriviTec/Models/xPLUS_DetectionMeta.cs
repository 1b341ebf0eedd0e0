/*
 * Holds geometry for a detection shot: the X/Y scale and translation, the object rectangle's edges
 * as integers, and a cropped rectangle flagged by UseCroppedOrigin.
 */
using System.Xml.Linq;

namespace PriviTec.Models
{
    public class DetectionShotInfo
    {
        public Float2 Scale { get; set; }
        public Float2 Translation { get; set; }
        public int ObjectRectLeft { get; set; }
        public int ObjectRectTop { get; set; }
        public int ObjectRectRight { get; set; }
        public int ObjectRectBottom { get; set; }
        public bool UseCroppedOrigin { get; set; }
        public int CroppedLeft { get; set; }
        public int CroppedTop { get; set; }
        public int CroppedRight { get; set; }
        public int CroppedBottom { get; set; }
    }

    public class Float2
    {
        public float X { get; set; }
        public float Y { get; set; }
    }
}
