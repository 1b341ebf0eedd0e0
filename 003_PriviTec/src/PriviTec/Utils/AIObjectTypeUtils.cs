/*
 * Reads or rewrites the gender field packed into a hexadecimal custom tag, handling person tags
 * through person_v1 and face tags through face_v1. Each method parses the tag as a hex UInt64 and
 * loads it into a fresh model with SetUInt64. It then either reads Gender, or sets Gender and
 * serializes the model back with GetUInt64 as uppercase hex. Empty input and any exception, such
 * as bad hex or overflow, give 0 for reads and null for rewrites, and the exception is logged.
 */
using PriviTec.Log;
using PriviTec.Models;
using System;
using System.Globalization;

namespace PriviTec.Utils
{
    public static class AIObjectTypeUtils
    {
        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A return of 0 means any of three things: the tag was null or empty, parsing failed, or
        /// the tag really encodes gender 0.
        /// </summary>
        public static int GetGenderFromPersonCustomTag(String customTag)
        {
            if (string.IsNullOrEmpty(customTag))
                return 0;

            person_v1 person = new person_v1();
            try
            {
                // NumberStyles.HexNumber accepts hex digits with surrounding whitespace but no
                // "0x" prefix, so "1A" parses to 26. More than 16 digits overflows UInt64 and
                // falls into the catch.
                person.SetUInt64((UInt64)UInt64.Parse(customTag, NumberStyles.HexNumber));
                return (int)person.Gender;
            }
            catch (Exception e) 
            {
                m_logger.WriteError($"Exception {e}");
                return 0;
            }
             
        }

        public static int GetGenderFromFaceCustomTag(String customTag)
        {
            if (string.IsNullOrEmpty(customTag))
                return 0;
           
            face_v1 face = new face_v1();
            try
            {
                face.SetUInt64((UInt64)UInt64.Parse(customTag, NumberStyles.HexNumber));
                return (int)face.Gender;
            }          
            catch (Exception e)
            {                
                m_logger.WriteError($"Exception {e}");
                return 0;
            }
            
        }

        /// <summary>
        /// This is a round trip: parse, overwrite only the gender bits via the model, then re-emit.
        /// ToString("X") drops leading zeros, so a tag given as "00FF" comes back without them, as
        /// "FF" plus any gender change.
        /// </summary>
        public static string GetCustomtagWithGenderFromPersonCustomTag(String customTag, GENDER gender)
        {
            if (string.IsNullOrEmpty(customTag))
                return null;
            
            person_v1 person = new person_v1();
            try
            {
                person.SetUInt64((UInt64)UInt64.Parse(customTag, NumberStyles.HexNumber));
                person.Gender = (UInt64)gender;
                var val = person.GetUInt64();
                return val.ToString("X");
            }
            catch (Exception e) 
            {
                m_logger.WriteError($"Exception {e}");
                return null;
            }
             
        }

        public static string GetCustomtagWithGenderFromFaceCustomTag(String customTag, GENDER gender)
        {
            if (string.IsNullOrEmpty(customTag))
                return null;

            face_v1 face = new face_v1();
            try
            {
                face.SetUInt64((UInt64)UInt64.Parse(customTag, NumberStyles.HexNumber));
                face.Gender = (UInt64)gender;
                var val = face.GetUInt64();
                return val.ToString("X");
            }
            catch (Exception e) 
            {
                m_logger.WriteError($"Exception {e}");
                return null;
            }
             
        }
    }
}
