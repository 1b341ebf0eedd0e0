/*
 * Parses a vehicle event's custom tag as a hexadecimal number into a vehicle_v1 and tests its type
 * and colors against the report's vehicle filters. For kept records it writes a short summary into
 * the caller's StringBuilder. ProcessSearchResult calls parse, then IsFiltered, then
 * AppendCustomTagInfo in that order. A tag that fails to parse is logged with the query, event and
 * object ids, and the record is dropped with nothing appended.
 */
using AICameraCommon.Filters;
using ObmeLia.Persistence.Models;
using PriviTec.Localization;
using PriviTec.Log;
using PriviTec.Models;
using NLog;
using System;
using System.Globalization;
using System.Text;

namespace AICameraServer.Reports.ResultProcessor
{
    public class VehicleSearchResultProcessor : ISearchResultProcessor
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        public bool CanHandle(AICameraReportFilter aicameraReportFilter)
        {
            return aicameraReportFilter.IsCheckedVehicle;
        }

        public bool IsSupported(string eventType) => "Vehicle".Equals(eventType, StringComparison.OrdinalIgnoreCase);

        public bool ProcessSearchResult(Guid queryId, AICameraEvent aICameraEvent, AICameraReportFilter aicameraReportFilter, StringBuilder strCustomTag)
        {
            var vehicleObj = new vehicle_v1();
            try
            {
                // An empty, non-hex or too large tag throws here and the catch skips the record.
                vehicleObj.SetUInt64(ulong.Parse(aICameraEvent.CustomTag, NumberStyles.HexNumber));
            }
            catch (Exception ex)
            {
                m_logger.WriteError(string.Format("id: {0} Failed to parse Vehicle CustomTag. Id - {1}, ObjectId - {2}: {3}. Skipping this record.", queryId, aICameraEvent.Id, aICameraEvent.ObjectId, ex.Message));
                return false;
            }

            if (IsFiltered(vehicleObj, aicameraReportFilter))
            {
                return false;
            }

            AppendCustomTagInfo(vehicleObj, strCustomTag);
            return true;
        }

        /// <summary>
        /// Returns true to drop the vehicle. The seven type boxes form one group that applies only
        /// when at least one is checked. The vehicle passes if its type equals any checked type. It
        /// must then also pass the color group when a color mask is set.
        /// </summary>
        private bool IsFiltered(vehicle_v1 vehicleObj, AICameraReportFilter aicameraReportFilter)
        {
            // Type
            if (aicameraReportFilter.IsCheckedVehicleCar == true || aicameraReportFilter.IsCheckedVehicleSUV == true || aicameraReportFilter.IsCheckedVehicleVan == true ||
                aicameraReportFilter.IsCheckedVehicleBus == true || aicameraReportFilter.IsCheckedVehicleTruck == true || aicameraReportFilter.IsCheckedVehicleMotorcycle == true || aicameraReportFilter.IsCheckedVehicleBicycle == true)
            {
                bool bIsExist = true;

                //check result
                // Car
                if (aicameraReportFilter.IsCheckedVehicleCar == true)
                {
                    if (vehicleObj.Type == (ulong)EVehicleType.Car) // Car
                    {
                        bIsExist = false;
                    }
                }

                // bus
                if (aicameraReportFilter.IsCheckedVehicleBus == true)
                {
                    if (vehicleObj.Type == (ulong)EVehicleType.Bus) // Bus
                    {
                        bIsExist = false;
                    }
                }

                // truck
                if (aicameraReportFilter.IsCheckedVehicleTruck == true)
                {
                    if (vehicleObj.Type == (ulong)EVehicleType.Truck) // truck
                    {
                        bIsExist = false;
                    }
                }

                // Motorcycle
                if (aicameraReportFilter.IsCheckedVehicleMotorcycle == true)
                {
                    if (vehicleObj.Type == (ulong)EVehicleType.Motorcycle) // Motorcycle
                    {
                        bIsExist = false;
                    }
                }

                // bicycle
                if (aicameraReportFilter.IsCheckedVehicleBicycle == true)
                {
                    if (vehicleObj.Type == (ulong)EVehicleType.Bicycle) // bicycle
                    {
                        bIsExist = false;
                    }
                }

                // SUV
                if (aicameraReportFilter.IsCheckedVehicleSUV == true)
                {
                    if (vehicleObj.Type == (ulong)EVehicleType.SUV) // SUV
                    {
                        bIsExist = false;
                    }
                }

                // Van
                if (aicameraReportFilter.IsCheckedVehicleVan == true)
                {
                    if (vehicleObj.Type == (ulong)EVehicleType.Van) // Van
                    {
                        bIsExist = false;
                    }
                }

                // check result
                if (bIsExist == true)
                {
                    return true;
                }
            }

            // vehicleColor
            if (aicameraReportFilter.IsCheckedVehicleColor != 0)
            {
                // Color code n maps to bit 2^(n-1), so with mask 2 (code 2 chosen) and Color1 = 2,
                // 2 & 2 equals 2 and the vehicle passes. Color2 gives a second chance to match.
                ulong nTempCode1 = (ulong)Math.Pow(2, vehicleObj.Color1 - 1);
                ulong nTempCode2 = (ulong)Math.Pow(2, vehicleObj.Color2 - 1);
                bool bIsExist = true;

                //check result
                if (nTempCode1 != 0 && (nTempCode1 & aicameraReportFilter.IsCheckedVehicleColor) == nTempCode1)
                {
                    bIsExist = false;
                }

                if (nTempCode2 != 0 && (nTempCode2 & aicameraReportFilter.IsCheckedVehicleColor) == nTempCode2)
                {
                    bIsExist = false;
                }

                // check result
                if (bIsExist == true)
                {
                    return true;
                }
            }

            // Both active groups matched, so the vehicle is kept.
            return false;
        }
        /// <summary>
        /// Writes the type on its own labelled line, then one color line, "label: first, second",
        /// with the comma only when both colors are set. The color line has no space before the
        /// colon and no trailing newline. A value of 0 is left out.
        /// </summary>
        private void AppendCustomTagInfo(vehicle_v1 vehicleObj, StringBuilder strCustomTag)
        {
            Language langObject = Language.GetInstance();

            // **** vehicleTypeCode
            if (vehicleObj.Type != 0)
            {
                strCustomTag.Append(langObject.GetText("IDS_CMS_TYPE2"));
                strCustomTag.Append(" : ");
                strCustomTag.Append(vehicleObj.GetVehicleTypeString(vehicleObj.Type));
                strCustomTag.Append("\n");
            }


            // **** vehicleColor
            if (vehicleObj.Color1 != 0 || vehicleObj.Color2 != 0)
            {
                strCustomTag.Append(langObject.GetText("IDS_CMS_COLOR_COLOR"));
                strCustomTag.Append(": ");
            }

            if (vehicleObj.Color1 != 0)
            {
                strCustomTag.Append(vehicleObj.GetColorTypeString(vehicleObj.Color1));
            }

            if (vehicleObj.Color1 != 0 && vehicleObj.Color2 != 0)
            {
                strCustomTag.Append(", ");
            }

            if (vehicleObj.Color2 != 0)
            {
                strCustomTag.Append(vehicleObj.GetColorTypeString(vehicleObj.Color2));
            }


            // Because the color line ends without a newline, this trim only acts when no color was
            // written, removing the newline after the type line.
            if (strCustomTag.Length > 0 && strCustomTag[strCustomTag.Length - 1] == '\n')
                strCustomTag.Length--;

        }

    }
}
