/*
 * Immutable bundle of the inputs for producing one AI camera metadata record. It holds the XML
 * object environment and image info, two GUIDs, type and custom tag strings, the object and parent
 * object ids, a ReID vector with its version, and a frontal score.
 */
using PriviTec.Models;
using System;

namespace PriviTec.MetadataModule
{
    public class GenerateAICameraMetadataParam
    {
        public XmlObjectEnv XmlObjectEnv { get; }
        public MetaImageInfo MetaImageInfo { get; }
        public Guid Guid { get; }
        public Guid ChildGuid { get; }
        public string Type { get; }
        public long ObjId { get; }
        public string CustomTag { get; }
        public long ParentObjId { get; }
        public float[] ReIdVector { get; }
        public int FrontalScore { get; }
        public string VectorVersion { get; }

        /// <summary>
        /// Arguments are stored as given, with no checks, so null references pass through. The
        /// ReIdVector array is shared with the caller, so later changes to its elements show
        /// through this object.
        /// </summary>
        public GenerateAICameraMetadataParam(
            XmlObjectEnv xmlObjectEnv,
            MetaImageInfo metaImageInfo,
            Guid guid,
            Guid childGuid,
            string type,
            long objId,
            string customTag,
            long parentObjId,
            float[] reIdVector,
            int frontalScore,
            string vectorVersion)
        {
            XmlObjectEnv = xmlObjectEnv;
            MetaImageInfo = metaImageInfo;
            Guid = guid;
            ChildGuid = childGuid;
            Type = type;
            ObjId = objId;
            CustomTag = customTag;
            ParentObjId = parentObjId;
            ReIdVector = reIdVector;
            FrontalScore = frontalScore;
            VectorVersion = vectorVersion;
        }
    }
}
