/*
 * Holds the selections for an AI camera report filter, with check flags for person, face, vehicle,
 * licence plate, FF group, WD event, WisePack, sound and barcode categories, numeric colour
 * selections, and string lists of values. Every bool flag starts false and every numeric colour
 * starts at 0. The list properties and the barcode text have no initializer, so a new instance
 * carries null in them until a caller assigns them.
 */
namespace ObmeLia.Persistence.Models
{
    using System;
    using System.Collections.Generic;
    using System.Security.Cryptography;

    public class AICameraReportFilterBase
    {
        public bool IsCheckedPerson { get; set; } = false;

        public bool IsCheckedPersonMale { get; set; } = false;

        public bool IsCheckedPersonFemale { get; set; } = false;

        /// <summary>
        /// A 64-bit unsigned value, unlike the 32-bit uint used for the vehicle colour; it starts
        /// at 0.
        /// </summary>
        public ulong IsCheckedPersonUpperColor { get; set; } = 0;

        /// <summary>
        /// Same 64-bit type and zero default as the upper colour selection.
        /// </summary>
        public ulong IsCheckedPersonLowerColor { get; set; } = 0;

        public bool IsCheckedPersonBag { get; set; } = false;

        public bool IsCheckedPersonNoBag { get; set; } = false;

        public bool IsCheckedFace { get; set; } = false;

        public bool IsCheckedFaceMale { get; set; } = false;

        public bool IsCheckedFaceFemale { get; set; } = false;

        public bool IsCheckedFaceYoung { get; set; } = false;

        public bool IsCheckedFaceAdult { get; set; } = false;

        public bool IsCheckedFaceMiddle { get; set; } = false;

        public bool IsCheckedFaceSenior { get; set; } = false;

        public bool IsCheckedFaceGlasses { get; set; } = false;

        public bool IsCheckedFaceNoGlasses { get; set; } = false;

        public bool IsCheckedFaceMask { get; set; } = false;

        public bool IsCheckedFaceNoMask { get; set; } = false;

        public bool IsCheckedVehicle { get; set; } = false;

        public bool IsCheckedVehicleCar { get; set; } = false;

        public bool IsCheckedVehicleSUV { get; set; } = false;

        public bool IsCheckedVehicleVan { get; set; } = false;

        public bool IsCheckedVehicleBus { get; set; } = false;

        public bool IsCheckedVehicleTruck { get; set; } = false;

        public bool IsCheckedVehicleMotorcycle { get; set; } = false;

        public bool IsCheckedVehicleBicycle { get; set; } = false;

        /// <summary>
        /// A 32-bit uint, so it cannot hold values above uint.MaxValue the way the 64-bit person
        /// colour properties can.
        /// </summary>
        public uint IsCheckedVehicleColor { get; set; } = 0;

        public bool IsCheckedLicensePlate { get; set; } = false;

        public bool IsCheckedFFGroup { get; set; } = false;

        public bool IsCheckedFFWhiteList { get; set; } = false;

        public bool IsCheckedFFBlackList { get; set; } = false;

        public bool IsCheckedFFUndefined { get; set; } = false;

        /// <summary>
        /// None of the lst lists is created by this class, so readers must handle null as well as
        /// an empty list.
        /// </summary>
        public List<String> lstFFPlate { get; set; }

        public List<String> lstFFCountry { get; set; }

        public List<String> lstFFState { get; set; }

        public List<String> lstFFType { get; set; }

        public List<String> lstFFColor { get; set; }

        public List<String> lstFFManufacturer { get; set; }

        public List<String> lstFFModel { get; set; }

        public bool IsCheckedWDEvent { get; set; } = false;

        public bool IsCheckedWisePack { get; set; } = false;

        public bool IsCheckedWisePackShoppingCart { get; set; } = false;

        public bool IsCheckedWisePackForklift { get; set; } = false;

        public bool IsCheckedSoundClassification { get; set; } = false;

        /// <summary>
        /// Null until assigned, like the other lists.
        /// </summary>
        public List<String> lstSoundType { get; set; }

        public bool IsCheckedBarcode { get; set; } = false;

        /// <summary>
        /// No default value, so this is null rather than an empty string until it is set.
        /// </summary>
        public String StrBarcodeSearchText { get; set; }

        /// <summary>
        /// Null until assigned; paired with the hitmap list below, which is also null by default.
        /// </summary>
        public List<String> lstCamGuidForHitmap { get; set; }

        public List<String> lstHitmap { get; set; }

        /// <summary>
        /// Starts false like the other flags, so a new filter has this off until a caller sets it
        /// true.
        /// </summary>
        public bool HasPrivilegePlaybackVideo { get; set; } = false;
    }
}
