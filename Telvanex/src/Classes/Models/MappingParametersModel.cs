/*
 * Printing parameters plus an optional map height.
 */
namespace Telvanex.Classes.Models
{
    public class MappingParametersModel : PrintingParametersModel
    {
        public MappingParametersModel() { }

        public double? MapHeight;
    }
}
