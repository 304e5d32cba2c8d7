/*
 * Plain holder pairing one humidity reading with one temperature reading, both settable after
 * construction.
 */
namespace Telvanex.Classes.Models
{
    public class HumidityAndTemperatureModel
    {
        public HumidityAndTemperatureModel(double humidity, double temperature)
        {
            Humidity = humidity;
            Temperature = temperature;
        }

        public double Humidity { get; set; }
        public double Temperature { get; set; }
    }
}
