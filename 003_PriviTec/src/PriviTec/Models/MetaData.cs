/*
 * Models for per-object metadata and images. MetaImageKey and XmlObjectEnvEqualityComparer both
 * treat objects with the same ObjectId as equal, so either can deduplicate objects or key them by
 * id. XmlObjectEnv gathers one object's XML frame and object nodes, namespace manager, timestamp
 * and shot details. XmlObjectEnvLists splits such objects by whether they carry a meta image.
 * ObjectClassificationResult is a OneOf union over six outcome classes, each holding the object
 * along with an image key, a candidate key, a reason or an object type.
 */
using System.Collections.Generic;
using System.Xml;

namespace PriviTec.Models
{
    public class MetaImageKey
    {
        public uint ObjectId { get; set; }

        /// <summary>
        /// The hash comes only from ObjectId to match Equals, so two keys with the same ObjectId
        /// land in the same hash bucket and compare equal.
        /// </summary>
        public override int GetHashCode()
        {
            return ObjectId.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Null, and objects of any other type, are never equal to a key.
            if (obj is MetaImageKey other)
            {
                return other.ObjectId == this.ObjectId;
            }
            else
            {
                return false;
            }
        }
    }

    public class MetaImageInfo
    {
        public MetaImageKey Key { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string DateTimeStamp { get; set; }
        public byte[] MetaImage { get; set; }
    }

    public class MetaInfo
    {
        public string Meta { get; set; }
        public CameraType CameraType { get; set; }
        public string DateTimeStamp { get; set; }
    }
    
    public class XmlObjectEnv
    {
        public MetaImageKey Key { get; set; }
        public bool HasMetaImage { get; set; }
        public MetaImageType MetaImageType { get; set; }
        public DetectionShotInfo DetectionShotInfo { get; set; }
        public XmlNamespaceManager Nsmgr { get; set; }
        public XmlNode FrameNode { get; set; }
        public XmlNode ObjectNode { get; set; }
        public string DateTimeStamp { get; set; }
        public bool IsGoodShot { get; set; }
    }

    public class XmlObjectEnvEqualityComparer : IEqualityComparer<XmlObjectEnv>
    {
        /// <summary>
        /// Two nulls are equal and a single null is not, so the key comparison below never
        /// dereferences a null environment.
        /// </summary>
        public bool Equals(XmlObjectEnv x, XmlObjectEnv y)
        {
            if (x == null && y == null)
            {
                return true;
            }
            else if (x == null || y == null)
            {
                return false;
            }
            // Compares nullable ObjectIds. Two environments with null keys compare equal because
            // null == null, while a null key against ObjectId 5 gives false.
            return x.Key?.ObjectId == y.Key?.ObjectId;
        }

        public int GetHashCode(XmlObjectEnv obj)
        {
            // Null environments and null keys hash to 0, which agrees with Equals treating two
            // null-keyed environments as equal.
            if (obj == null)
                return 0;
            else if (obj.Key != null)
                return obj.Key.ObjectId.GetHashCode();
            else
                return 0;
        }
    }

    public class XmlObjectEnvLists
    {
        public List<XmlObjectEnv> NoHasMetaImageList { get; set; }
        public List<XmlObjectEnv> HasMetaImageList { get; set; }
    }

    public class ReIDWithImageRef
    {
        public XmlObjectEnv XmlObjectEnv { get; set; }
        public MetaImageKey ImageRefKey { get; set; }
        public string ObjectType { get; set; }
    }

    public class ReIDWithCandidateImageRef
    {
        public XmlObjectEnv XmlObjectEnv { get; set;}
        public MetaImageKey CandidateImageRefKey { get; set; }
        public string ObjectType { get; set; }
    }

    public class ReIDWithoutCandidateImageRef
    {
        public XmlObjectEnv XmlObjectEnv { get; set; }
        public string ObjectType { get; set; }
        public string Reason { get; set; }
    }

    public class NoReIDWithImageRef
    {
        public XmlObjectEnv XmlObjectEnv { get; set; }
        public MetaImageKey ImageRefKey { get; set; }
        public string ObjectType { get; set; }
    }

    public class NoReIDWithoutImage
    {
        public XmlObjectEnv XmlObjectEnv { get; set; }
        public string ObjectType { get; set; }
    }

    public class InvalidObject
    {
        public string Reason { get; set; }
    }

    /// <summary>
    /// Consumers read the result with the Match or Switch methods inherited from OneOfBase and
    /// handle all six types.
    /// </summary>
    public class ObjectClassificationResult : OneOf.OneOfBase<ReIDWithImageRef, ReIDWithCandidateImageRef, ReIDWithoutCandidateImageRef, NoReIDWithImageRef, NoReIDWithoutImage, InvalidObject>
    {
        /// <summary>
        /// Private, so results are created only through the implicit conversions below. A method
        /// can therefore return any of the six outcome objects directly.
        /// </summary>
        private ObjectClassificationResult(OneOf.OneOf<ReIDWithImageRef, ReIDWithCandidateImageRef, ReIDWithoutCandidateImageRef, NoReIDWithImageRef, NoReIDWithoutImage, InvalidObject> input) 
            : base(input)
        {
        }

        public static implicit operator ObjectClassificationResult(ReIDWithImageRef value)
        {
            return new ObjectClassificationResult(value);
        }

        public static implicit operator ObjectClassificationResult(ReIDWithCandidateImageRef value)
        {
            return new ObjectClassificationResult(value);
        }

        public static implicit operator ObjectClassificationResult(ReIDWithoutCandidateImageRef value)
        {
            return new ObjectClassificationResult(value);
        }

        public static implicit operator ObjectClassificationResult(NoReIDWithImageRef value)
        {
            return new ObjectClassificationResult(value);
        }

        public static implicit operator ObjectClassificationResult(NoReIDWithoutImage value)
        {
            return new ObjectClassificationResult(value);
        }

        public static implicit operator ObjectClassificationResult(InvalidObject value)
        {
            return new ObjectClassificationResult(value);
        }
    }
}
