/*
 * Mutable holder for one ReID feature result: a success flag, the vector as text, and its sample
 * count, sample width, byte order, version and type.
 */
using System;

namespace PriviTec.MetadataModule
{
    public class ReIDInfoResult
    {
        public bool Success { get; set; }
        public string ReIdFeatureVector { get; set; }
        public int Samples { get; set; }
        public int BytesPerSample { get; set; }
        public string Endianness { get; set; }
        public string Version { get; set; }
        public string Type { get; set; }
    }
}
