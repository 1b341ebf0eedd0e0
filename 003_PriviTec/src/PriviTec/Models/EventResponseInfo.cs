using System.Collections.Generic;

namespace PriviTec.Models
{
    #region Class SpotTemperatureResponse & ReadingContent

    /// <summary>
    /// Response information of Spot Temperature Reading
    /// </summary>
    public class SpotTemperatureReadingResponse
    {
        #region Fields

        /// <summary>
        /// Expected values of ReadingContent.Unit. Nothing in this class sets or checks them.
        /// </summary>
        public const string UnitCelsius = "Celsius";    // Temperature unit is measured in ℃ (Default)

        public const string UnitFahrenheit = "Fahrenheit";  // Temperature unit is measured in ℉

        #endregion

        #region Public Properties

        public List<ReadingContent> SpotTemperatureReading { get; set; }

        #endregion

        #region Constructors

        public SpotTemperatureReadingResponse()
        {
        }

        /// <summary>
        /// other must not be null.
        /// </summary>
        public SpotTemperatureReadingResponse(SpotTemperatureReadingResponse other)
            : this(other.SpotTemperatureReading)
        {
        }

        /// <summary>
        /// Makes a deep copy: each ReadingContent is duplicated, so the new response shares neither
        /// the list nor its elements with the source. A null list stays null. A null element throws
        /// in the ReadingContent copy constructor.
        /// </summary>
        public SpotTemperatureReadingResponse(List<ReadingContent> spotTemperatureReading)
        {
            List<ReadingContent> spotTemperatureReadingCopied = null;

            if (spotTemperatureReading != null)
            {
                spotTemperatureReadingCopied = new List<ReadingContent>(spotTemperatureReading.Count);

                foreach (var spot in spotTemperatureReading)
                {
                    spotTemperatureReadingCopied.Add(new ReadingContent(spot));
                }
            }

            SpotTemperatureReading = spotTemperatureReadingCopied;
        }

        #endregion
    }

    /// <summary>
    /// Temperature reading(spot) response content
    /// </summary>
    public class ReadingContent
    {
        #region Public Properties

        /// <summary>
        /// Display the instructions for each screen of the Fire and Temperature Reportable model.
        /// </summary>
        public int Channel { get; set; }

        /// <summary>
        /// Analyze the temperature of fire and area
        /// </summary>
        public float Temperature { get; set; }

        /// <summary>
        /// Temperature unit measurement criteria
        /// </summary>
        public string Unit { get; set; }

        #endregion

        #region Constructors

        public ReadingContent()
        {
        }

        public ReadingContent(ReadingContent other)
            : this(other.Channel, other.Temperature, other.Unit)
        {
        }

        public ReadingContent(int channel, float temperature, string unit)
        {
            Channel = channel;
            Temperature = temperature;
            Unit = unit;
        }

        #endregion
    }

    #endregion
}
