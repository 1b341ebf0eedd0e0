/*
 * Packs AI object attributes into a 64-bit custom tag and unpacks them again. In each class,
 * GetUInt64 shifts every attribute field into a fixed bit range under a version nibble of 1 at
 * bits 60–63 and a 12-bit Likelihood at 48–59. SetUInt64 reverses this by shifting each range down
 * and masking it. The Idx helpers map English attribute names to the small codes stored in the
 * fields. The string helpers map codes back to text from Language, with code 0 or any unknown code
 * giving an empty string. ObjBoundingBox is a plain holder of an object's box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PriviTec.Log;
using NLog;
using PriviTec.Localization;

namespace PriviTec.Models
{
    /// <summary>
    /// ObjectId and Ticks identify the box. The four lowercase sides are doubles with no unit or
    /// ordering enforced here.
    /// </summary>
    public class ObjBoundingBox
    {
        public long ObjectId { get; set; }
        public long Ticks { get; set; }
        public double left { get; set; }
        public double top { get; set; }
        public double right { get; set; }
        public double bottom { get; set; }
    }

    //++ Person
    public class person_v1
    {
        /// <summary>
        /// Each field holds one decoded attribute code. SetUInt64 fills them all, and GetUInt64
        /// reads all but Version. A value wider than its mask spills into the next field up when
        /// packed: e.g. Gender 16 (0x10) shifted left by 44 lands on bit 48, the lowest Likelihood
        /// bit.
        /// </summary>
        public UInt64 Version;
        public UInt64 Likelihood;
        public UInt64 Gender;
        public UInt64 UpColor1;
        public UInt64 UpColor2;
        public UInt64 LowColor1;
        public UInt64 LowColor2;
        public UInt64 UpLen;
        public UInt64 LowLen;
        public UInt64 Hat;
        public UInt64 Bag;

        /// <summary>
        /// Layout from the top down: Version 60–63, Likelihood 48–59, Gender 44–47, and the four
        /// colours in 4-bit steps at 40, 36, 32 and 28. The 2-bit fields follow: UpLen 26, LowLen
        /// 24, Hat 22 and Bag 20. Bits 0–19 stay zero, and each mask width equals the gap to the
        /// next higher field, so no ranges overlap.
        /// </summary>
        static UInt64 Version_bitMask = 0x0F; // 4-bit bit-mask
        static int Version_bitposition = 60;  // 4-bit bitshift number

        static UInt64 Likelihood_bitMask = 0xFFF; // 12-bit bit-mask
        static int Likelihood_bitposition = 48;   // 12-bit bitshift number

        static UInt64 Gender_bitMask = 0x0F; // 4-bit bit-mask
        static int Gender_bitposition = 44;  // 4-bit bitshift number

        static UInt64 UpColor1_bitMask = 0x0F; // 4-bit bit-mask
        static int UpColor1_bitposition = 40;  // 4-bit bitshift number

        static UInt64 UpColor2_bitMask = 0x0F; // 4-bit bit-mask
        static int UpColor2_bitposition = 36;  // 4-bit bitshift number

        static UInt64 LowColor1_bitMask = 0x0F; // 4-bit bit-mask
        static int LowColor1_bitposition = 32;  // 4-bit bitshift number

        static UInt64 LowColor2_bitMask = 0x0F; // 4-bit bit-mask
        static int LowColor2_bitposition = 28;  // 4-bit bitshift number

        static UInt64 UpLen_bitMask = 0x03; // 2-bit bit-mask
        static int UpLen_bitposition = 26;  // 2-bit bitshift number

        static UInt64 LowLen_bitMask = 0x03; // 2-bit bit-mask
        static int LowLen_bitposition = 24;  // 2-bit bitshift number

        static UInt64 Hat_bitMask = 0x03; // 2-bit bit-mask
        static int Hat_bitposition = 22;  // 2-bit bitshift number

        static UInt64 Bag_bitMask = 0x03; // 2-bit bit-mask
        static int Bag_bitposition = 20;  // 2-bit bitshift number

        /// <summary>
        /// Builds the tag by OR-ing each shifted field. E.g. Likelihood 900 (0x384) and Gender 2,
        /// with all else 0, give 0x1000000000000000 | 0x0384000000000000 | 0x0000200000000000 =
        /// 0x1384200000000000.
        /// </summary>
        public UInt64 GetUInt64()
        {
            // Extract Attributes and shift all of them out to form a custom tag
            Int64 tmpResult = 0;
            UInt64 tmp;

            // Bits 60–63 always get 1 here, whatever the Version field holds. SetUInt64 then reads
            // that 1 back into Version.
            tmp = (UInt64)1 << Version_bitposition;
            tmpResult = tmpResult | (long)tmp;

            // Likelihood is shifted without masking, so it must fit 12 bits (0–4095); otherwise
            // its excess bits land in the version nibble.
            tmp = Likelihood << Likelihood_bitposition;
            tmpResult |= (long)tmp;

            tmp = Gender << Gender_bitposition;
            tmpResult |= (long)tmp;

            tmp = UpColor1 << UpColor1_bitposition;
            tmpResult |= (long)tmp;

            tmp = UpColor2 << UpColor2_bitposition;
            tmpResult |= (long)tmp;

            tmp = LowColor1 << LowColor1_bitposition;
            tmpResult |= (long)tmp;

            tmp = LowColor2 << LowColor2_bitposition;
            tmpResult |= (long)tmp;

            tmp = UpLen << UpLen_bitposition;
            tmpResult |= (long)tmp;

            tmp = LowLen << LowLen_bitposition;
            tmpResult |= (long)tmp;

            tmp = Hat << Hat_bitposition;
            tmpResult |= (long)tmp;

            // The last field is OR-ed straight into the unsigned return value rather than into
            // tmpResult. In the default unchecked context, the Int64 and UInt64 casts keep the bit
            // pattern, so the result equals an all-unsigned OR.
            tmp = Bag << Bag_bitposition;
            return ((UInt64)tmpResult | tmp);
        }

        /// <summary>
        /// Inverse of GetUInt64: each field is shifted down to bit 0 and masked to its width, so
        /// bits 0–19 are ignored. E.g. 0x1384200000000000 decodes to Version 1, Likelihood 900,
        /// Gender 2 and zero for the rest.
        /// </summary>
        public void SetUInt64(UInt64 customTag)
        {
            // Extract Attributes with bit-shifting and bit-masking
            UInt64 tmp = 0;

            tmp = customTag >> Version_bitposition;
            Version = tmp & Version_bitMask;

            tmp = customTag >> Likelihood_bitposition;
            Likelihood = tmp & Likelihood_bitMask;

            tmp = customTag >> Gender_bitposition;
            Gender = tmp & Gender_bitMask;

            tmp = customTag >> UpColor1_bitposition;
            UpColor1 = tmp & UpColor1_bitMask;

            tmp = customTag >> UpColor2_bitposition;
            UpColor2 = tmp & UpColor2_bitMask;

            tmp = customTag >> LowColor1_bitposition;
            LowColor1 = tmp & LowColor1_bitMask;

            tmp = customTag >> LowColor2_bitposition;
            LowColor2 = tmp & LowColor2_bitMask;

            tmp = customTag >> UpLen_bitposition;
            UpLen = tmp & UpLen_bitMask;

            tmp = customTag >> LowLen_bitposition;
            LowLen = tmp & LowLen_bitMask;

            tmp = customTag >> Hat_bitposition;
            Hat = tmp & Hat_bitMask;

            tmp = customTag >> Bag_bitposition;
            Bag = tmp & Bag_bitMask;
        }

        // Convert the name to array index(Strictly depends on the protocol array filling order)
        public UInt64 GetGenderIdx(string gender)
        {
            // Matching is exact and case-sensitive. Null, "female" or any other text gives 0,
            // which GetGenderString turns back into an empty string.
            if (gender == "Female") { return (UInt64)1; }
            else if (gender == "Male") { return (UInt64)2; }
            else { return (UInt64)0; }
        }
        /// <summary>
        /// Reverses GetGenderIdx for codes 1 and 2 by returning Language's text for the key, not
        /// the English name. Any other code, including values 3–15 that the 4-bit field can hold,
        /// gives an empty string.
        /// </summary>
        public string GetGenderString(UInt64 gender) 
        {
            if (gender == (UInt64)1)
            {
                return Language.GetInstance().GetText("IDS_CMS_FEMALE"); // "Female";
            }
            else if (gender == (UInt64)2)
            {
                return Language.GetInstance().GetText("IDS_CMS_MALE"); // "Male";
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Codes 1–9 follow the if-chain order and must stay in step with GetColorTypeString. They
        /// fit the 4-bit colour fields and leave 10–15 unnamed. E.g. "Blue" gives 8, and UpColor1 8
        /// packs as 8 shifted left by 40.
        /// </summary>
        public UInt64 GetColorIdx(string color)
        {
            if (color == "Black") { return (UInt64)1; }
            else if (color == "Gray") { return (UInt64)2; }
            else if (color == "White") { return (UInt64)3; }
            else if (color == "Red") { return (UInt64)4; }
            else if (color == "Orange") { return (UInt64)5; }
            else if (color == "Yellow") { return (UInt64)6; }
            else if (color == "Green") { return (UInt64)7; }
            else if (color == "Blue") { return (UInt64)8; }
            else if (color == "Purple") { return (UInt64)9; }
            else { return (UInt64)0; }
        }
        /// <summary>
        /// Reverses GetColorIdx; codes 0 and 10–15 give an empty string.
        /// </summary>
        public string GetColorTypeString(UInt64 nType)
        {
            if (nType == (UInt64)1) { return Language.GetInstance().GetText("IDS_CMS_COLOR_BLACK"); } // "Black";
            else if (nType == (UInt64)2) { return Language.GetInstance().GetText("IDS_CMS_COLOR_GRAY"); } // "Gray";
            else if (nType == (UInt64)3) { return Language.GetInstance().GetText("IDS_CMS_COLOR_WHITE"); } // "White";
            else if (nType == (UInt64)4) { return Language.GetInstance().GetText("IDS_CMS_COLOR_RED"); } // "Red";
            else if (nType == (UInt64)5) { return Language.GetInstance().GetText("IDS_CMS_COLOR_ORANGE"); } // "Orange";
            else if (nType == (UInt64)6) { return Language.GetInstance().GetText("IDS_CMS_COLOR_YELLOW"); } // "Yellow";
            else if (nType == (UInt64)7) { return Language.GetInstance().GetText("IDS_CMS_COLOR_GREEN"); } // "Green";
            else if (nType == (UInt64)8) { return Language.GetInstance().GetText("IDS_CMS_COLOR_BLUE"); } // "Blue";
            else if (nType == (UInt64)9) { return Language.GetInstance().GetText("IDS_CMS_COLOR_PURPLE"); } // "Purple";
            else { return ""; }
        }

        /// <summary>
        /// Codes 1 and 2 fit the 2-bit UpLen and LowLen fields. Code 3, which those fields can also
        /// hold, has no name and decodes to an empty string.
        /// </summary>
        public UInt64 GetLengthIdx(string len)
        {
            if (len == "Long") { return (UInt64)1; }
            else if (len == "Short") { return (UInt64)2; }
            else { return (UInt64)0; }
        }
        /// <summary>
        /// Reverses GetLengthIdx.
        /// </summary>
        public string GetLengthTypeString(UInt64 nLen) 
        {
            if (nLen == 1) { return Language.GetInstance().GetText("IDS_CMS_CLOTH_LONG"); } // "Long";
            else if (nLen == 2) { return Language.GetInstance().GetText("IDS_CMS_CLOTH_SHORT"); } // "Short";
            else { return ""; }
        }

        /// <summary>
        /// Decodes the 2-bit Bag field: 1 and 2 map to text, 0 and 3 to an empty string.
        /// </summary>
        public string GetBagTypeString(UInt64 nWear)
        {
            if (nWear == 1) { return Language.GetInstance().GetText("IDS_CMS_BAG"); } // "Backpack";
            else if (nWear == 2) { return Language.GetInstance().GetText("IDS_CMS_NO_BAG"); } // "NotBackpack";
            else { return ""; }
        }

    }

    //++ Vehicle
    public class vehicle_v1
    {
        /// <summary>
        /// Same packing scheme as person_v1 with a shorter layout: Version 60–63, Likelihood 48–59,
        /// Type 44–47, Color1 40–43 and Color2 36–39. Bits 0–35 stay zero.
        /// </summary>
        public UInt64 Version;
        public UInt64 Likelihood;
        public UInt64 Type;
        public UInt64 Color1;
        public UInt64 Color2;

        static UInt64 Version_bitMask = 0x0F; // 4-bit bit-mask
        static int Version_bitposition = 60;  // 4-bit bitshift number

        static UInt64 Likelihood_bitMask = 0xFFF; // 12-bit bit-mask
        static int Likelihood_bitposition = 48;   // 12-bit bitshift number

        static UInt64 Type_bitMask = 0x0F; // 4-bit bit-mask
        static int Type_bitposition = 44;  // 4-bit bitshift number

        static UInt64 Color1_bitMask = 0x0F; // 4-bit bit-mask
        static int Color1_bitposition = 40;  // 4-bit bitshift number

        static UInt64 Color2_bitMask = 0x0F; // 4-bit bit-mask
        static int Color2_bitposition = 36;  // 4-bit bitshift number

        /// <summary>
        /// As in person_v1, the version nibble is written as 1 and the values are shifted unmasked.
        /// E.g. Type 3 and Color1 1, with Likelihood 0, give 0x1000310000000000.
        /// </summary>
        public UInt64 GetUInt64()
        {
            // Extract Attributes and shift all of them out to form a custom tag
            Int64 tmpResult = 0;
            UInt64 tmp;

            tmp = (UInt64)1 << Version_bitposition;
            tmpResult = tmpResult | (long)tmp;

            tmp = Likelihood << Likelihood_bitposition;
            tmpResult |= (long)tmp;

            tmp = Type << Type_bitposition;
            tmpResult |= (long)tmp;

            tmp = Color1 << Color1_bitposition;
            tmpResult |= (long)tmp;

            tmp = Color2 << Color2_bitposition;
            return ((UInt64)tmpResult | tmp);
        }

        /// <summary>
        /// Shifts and masks each range back out, ignoring bits 0–35. E.g. 0x1000310000000000 gives
        /// Version 1, Type 3, Color1 1, Color2 0.
        /// </summary>
        public void SetUInt64(UInt64 customTag)
        {
            // Extract Attributes with bit-shifting and bit-masking
            UInt64 tmp = 0;

            tmp = customTag >> Version_bitposition;
            Version = tmp & Version_bitMask;

            tmp = customTag >> Likelihood_bitposition;
            Likelihood = tmp & Likelihood_bitMask;

            tmp = customTag >> Type_bitposition;
            Type = tmp & Type_bitMask;

            tmp = customTag >> Color1_bitposition;
            Color1 = tmp & Color1_bitMask;

            tmp = customTag >> Color2_bitposition;
            Color2 = tmp & Color2_bitMask;
        }

        // Convert the name to array index(Strictly depends on the protocol array filling order)
        public UInt64 GetVehicleTypeIdx(string vehicleType)
        {
            // Car 1 through Van 7, in chain order, must match GetVehicleTypeString. Codes 8–15 of
            // the 4-bit Type field have no name, and unmatched text gives 0.
            if (vehicleType == "Car") { return (UInt64)1; }
            else if (vehicleType == "Bus") { return (UInt64)2; }
            else if (vehicleType == "Truck") { return (UInt64)3; }
            else if (vehicleType == "Motorcycle") { return (UInt64)4; }
            else if (vehicleType == "Bicycle") { return (UInt64)5; }
            else if (vehicleType == "SUV") { return (UInt64)6; }
            else if (vehicleType == "Van") { return (UInt64)7; }
            else { return (UInt64)0; }
        }

        /// <summary>
        /// Reverses GetVehicleTypeIdx; 0 and 8–15 give an empty string.
        /// </summary>
        public string GetVehicleTypeString(UInt64 nType) 
        {
            if (nType == (UInt64)1) { return Language.GetInstance().GetText("IDS_CMS_CAR"); } // "Car";
            else if (nType == (UInt64)2) { return Language.GetInstance().GetText("IDS_CMS_BUS"); } // "Bus";
            else if (nType == (UInt64)3) { return Language.GetInstance().GetText("IDS_CMS_TRUCK"); } // "Truck";
            else if (nType == (UInt64)4) { return Language.GetInstance().GetText("IDS_CMS_MOTORCYCLE"); } // "Motorcycle";
            else if (nType == (UInt64)5) { return Language.GetInstance().GetText("IDS_CMS_BICYCLE"); } // "Bicycle";
            else if (nType == (UInt64)6) { return Language.GetInstance().GetText("IDS_CMS_SUV"); } // "SUV";
            else if (nType == (UInt64)7) { return Language.GetInstance().GetText("IDS_CMS_VAN"); } // "Van";
            else { return ""; }
        }

        /// <summary>
        /// Same nine-entry table as person_v1.GetColorIdx but kept as a separate copy, so a change
        /// to one does not reach the other.
        /// </summary>
        public UInt64 GetColorIdx(string color)
        {
            if (color == "Black") { return (UInt64)1; }
            else if (color == "Gray") { return (UInt64)2; }
            else if (color == "White") { return (UInt64)3; }
            else if (color == "Red") { return (UInt64)4; }
            else if (color == "Orange") { return (UInt64)5; }
            else if (color == "Yellow") { return (UInt64)6; }
            else if (color == "Green") { return (UInt64)7; }
            else if (color == "Blue") { return (UInt64)8; }
            else if (color == "Purple") { return (UInt64)9; }
            else { return (UInt64)0; }
        }

        public string GetColorTypeString(UInt64 nType)
        {
            if (nType == (UInt64)1) { return Language.GetInstance().GetText("IDS_CMS_COLOR_BLACK"); } // "Black";
            else if (nType == (UInt64)2) { return Language.GetInstance().GetText("IDS_CMS_COLOR_GRAY"); } // "Gray";
            else if (nType == (UInt64)3) { return Language.GetInstance().GetText("IDS_CMS_COLOR_WHITE"); } // "White";
            else if (nType == (UInt64)4) { return Language.GetInstance().GetText("IDS_CMS_COLOR_RED"); } // "Red";
            else if (nType == (UInt64)5) { return Language.GetInstance().GetText("IDS_CMS_COLOR_ORANGE"); } // "Orange";
            else if (nType == (UInt64)6) { return Language.GetInstance().GetText("IDS_CMS_COLOR_YELLOW"); } // "Yellow";
            else if (nType == (UInt64)7) { return Language.GetInstance().GetText("IDS_CMS_COLOR_GREEN"); } // "Green";
            else if (nType == (UInt64)8) { return Language.GetInstance().GetText("IDS_CMS_COLOR_BLUE"); } // "Blue";
            else if (nType == (UInt64)9) { return Language.GetInstance().GetText("IDS_CMS_COLOR_PURPLE"); } // "Purple";
            else { return ""; }
        }
    }

    //++ Face
    public class face_v1
    {
        /// <summary>
        /// Layout: Version 60–63, Likelihood 48–59, Gender 44–47 and Age 40–43, then the 2-bit Hat
        /// at 38, Glass at 36 and Mask at 34. Bits 0–33 stay zero.
        /// </summary>
        public UInt64 Version;
        public UInt64 Likelihood;
        public UInt64 Gender;
        public UInt64 Age;
        public UInt64 Hat;
        public UInt64 Glass;
        public UInt64 Mask;

        static UInt64 Version_bitMask = 0x0F; // 4-bit bit-mask
        static int Version_bitposition = 60;  // 4-bit bitshift number

        static UInt64 Likelihood_bitMask = 0xFFF; // 12-bit bit-mask
        static int Likelihood_bitposition = 48;   // 12-bit bitshift number

        static UInt64 Gender_bitMask = 0x0F; // 4-bit bit-mask
        static int Gender_bitposition = 44;  // 4-bit bitshift number

        static UInt64 Age_bitMask = 0x0F; // 4-bit bit-mask
        static int Age_bitposition = 40;  // 4-bit bitshift number

        static UInt64 Hat_bitMask = 0x03; // 2-bit bit-mask
        static int Hat_bitposition = 38;  // 2-bit bitshift number

        static UInt64 Glass_bitMask = 0x03; // 2-bit bit-mask
        static int Glass_bitposition = 36;  // 2-bit bitshift number

        static UInt64 Mask_bitMask = 0x03; // 2-bit bit-mask
        static int Mask_bitposition = 34;  // 2-bit bitshift number


        /// <summary>
        /// E.g. Gender 1, Age 4 and Mask 2, with Likelihood 0, give 0x1000140800000000. Mask 2
        /// shifted by 34 sets bit 35, which shows as the 8 in the eighth hex digit.
        /// </summary>
        public UInt64 GetUInt64()
        {
            // Extract Attributes and shift all of them out to form a custom tag
            Int64 tmpResult = 0;
            UInt64 tmp;

            tmp = (UInt64)1 << Version_bitposition;
            tmpResult = tmpResult | (long)tmp;

            tmp = Likelihood << Likelihood_bitposition;
            tmpResult |= (long)tmp;

            tmp = Gender << Gender_bitposition;
            tmpResult |= (long)tmp;

            tmp = Age << Age_bitposition;
            tmpResult |= (long)tmp;

            tmp = Hat << Hat_bitposition;
            tmpResult |= (long)tmp;

            tmp = Glass << Glass_bitposition;
            tmpResult |= (long)tmp;

            tmp = Mask << Mask_bitposition;
            return ((UInt64)tmpResult | tmp);
        }

        /// <summary>
        /// Shifts and masks each range back out, ignoring bits 0–33. The example value
        /// 0x1000140800000000 decodes to Gender 1, Age 4, Mask 2.
        /// </summary>
        public void SetUInt64(UInt64 customTag)
        {
            // Extract Attributes with bit-shifting and bit-masking
            UInt64 tmp = 0;

            tmp = customTag >> Version_bitposition;
            Version = tmp & Version_bitMask;

            tmp = customTag >> Likelihood_bitposition;
            Likelihood = tmp & Likelihood_bitMask;

            tmp = customTag >> Gender_bitposition;
            Gender = tmp & Gender_bitMask;

            tmp = customTag >> Age_bitposition;
            Age = tmp & Age_bitMask;

            tmp = customTag >> Hat_bitposition;
            Hat = tmp & Hat_bitMask;

            tmp = customTag >> Glass_bitposition;
            Glass = tmp & Glass_bitMask;

            tmp = customTag >> Mask_bitposition;
            Mask = tmp & Mask_bitMask;
        }

        // Convert the name to array index(Strictly depends on the protocol array filling order)
        public UInt64 GetGenderIdx(string gender)
        {
            // Same codes and exact, case-sensitive matching as person_v1.GetGenderIdx; unknown
            // text gives 0.
            if (gender == "Female") { return (UInt64)1; }
            else if (gender == "Male") { return (UInt64)2; }
            else { return (UInt64)0; }
        }
        /// <summary>
        /// Codes 1 and 2 map to text; 0 and 3–15 give an empty string.
        /// </summary>
        public string GetGenderString(UInt64 gender)
        {
            if (gender == (UInt64)1)
            {
                return Language.GetInstance().GetText("IDS_CMS_FEMALE"); // "Female";
            }
            else if (gender == (UInt64)2)
            {
                return Language.GetInstance().GetText("IDS_CMS_MALE"); // "Male";
            }
            else
            {
                return "";
            }
        }


        /// <summary>
        /// Young 1 to Senior 4 in chain order, matching GetAgeString. Codes 5–15 of the 4-bit Age
        /// field stay unnamed.
        /// </summary>
        public UInt64 GetAgeIdx(string age)
        {
            if (age == "Young") { return (UInt64)1; }
            else if (age == "Adult") { return (UInt64)2; }
            else if (age == "Middle") { return (UInt64)3; }
            else if (age == "Senior") { return (UInt64)4; }
            else { return (UInt64)0; }
        }

        public string GetAgeString(UInt64 nAge)
        {
            if (nAge == (UInt64)1) { return Language.GetInstance().GetText("IDS_CMS_YOUNG"); } // "Young";
            else if (nAge == (UInt64)2) { return Language.GetInstance().GetText("IDS_CMS_ADULT"); } // "Adult";
            else if (nAge == (UInt64)3) { return Language.GetInstance().GetText("IDS_CMS_MIDDLE"); } // "Middle";
            else if (nAge == (UInt64)4) { return Language.GetInstance().GetText("IDS_CMS_SENIOR"); } // "Senior";
            else { return ""; }
        }

        /// <summary>
        /// Decodes the 2-bit Hat field: 1 and 2 map to text, 0 and 3 to an empty string.
        /// </summary>
        public string GetHatTypeString(UInt64 nWear)
        {
            if (nWear == (UInt64)1) { return Language.GetInstance().GetText("IDS_CMS_HAT"); } // "is a hat"
            else if (nWear == (UInt64)2) { return Language.GetInstance().GetText("IDS_CMS_NO_HAT"); } // "not a hat"
            else { return ""; }
        }

        /// <summary>
        /// Same 1/2 mapping for the 2-bit Glass field; 0 and 3 give an empty string.
        /// </summary>
        public string GetGlassTypeString(UInt64 nWear)
        {
            if (nWear == (UInt64)1) { return Language.GetInstance().GetText("IDS_CMS_GLASSES"); } // "is glasses"
            else if (nWear == (UInt64)2) { return Language.GetInstance().GetText("IDS_CMS_NO_GLASSES"); } // "not glasses"
            else { return ""; }
        }

        /// <summary>
        /// Same 1/2 mapping for the 2-bit Mask field; 0 and 3 give an empty string.
        /// </summary>
        public string GetMaskTypeString(UInt64 nWear)
        {
            if (nWear == (UInt64)1) { return Language.GetInstance().GetText("IDS_CMS_MASK"); } // "is a mask"
            else if (nWear == (UInt64)2) { return Language.GetInstance().GetText("IDS_CMS_NO_MASK"); } // "not a mask"
            else { return ""; }
        }

    }

    //++ LicensePlate
    public class licenseplate_v1
    {
        /// <summary>
        /// Only the version nibble and the 12-bit Likelihood are packed; bits 0–47 stay zero.
        /// </summary>
        public UInt64 Version;
        public UInt64 Likelihood;

        static UInt64 Version_bitMask = 0x0F; // 4-bit bit-mask
        static int Version_bitposition = 60;  // 4-bit bitshift number

        static UInt64 Likelihood_bitMask = 0xFFF; // 12-bit bit-mask
        static int Likelihood_bitposition = 48;   // 12-bit bitshift number

        /// <summary>
        /// E.g. Likelihood 4095 (0xFFF) gives 0x1FFF000000000000, the largest tag this class can
        /// produce without Likelihood spilling into the version nibble.
        /// </summary>
        public UInt64 GetUInt64()
        {
            // Extract Attributes and shift all of them out to form a custom tag
            Int64 tmpResult = 0;
            UInt64 tmp;

            tmp = (UInt64)1 << Version_bitposition;
            tmpResult = tmpResult | (long)tmp;

            tmp = Likelihood << Likelihood_bitposition;
            return ((UInt64)tmpResult | tmp);
        }

        /// <summary>
        /// Reads only bits 48–63, so any lower bits in the tag are ignored.
        /// </summary>
        public void SetUInt64(UInt64 customTag)
        {
            // Extract Attributes with bit-shifting and bit-masking
            UInt64 tmp = 0;

            tmp = customTag >> Version_bitposition;
            Version = tmp & Version_bitMask;

            tmp = customTag >> Likelihood_bitposition;
            Likelihood = tmp & Likelihood_bitMask;
        }
    }
}
