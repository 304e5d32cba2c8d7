using System.Xml.Serialization;

namespace Telvanex.Settings
{
    /// <summary>
    /// This class describes the configuration of any optical observation channel in detail. For example: Each camera needs to have a corresponding lens and magnification.
    /// Having this information is absolutely necessary for extracting quantified measures from raw optical images.
    /// </summary>
    public class OpticalChannelSettings
    {
        /// <summary>
        /// Description of the position of the optic channel: side, top or bottom.
        /// </summary>
        [XmlAttribute]
        public CameraPositions Position { get; set; }

        /// <summary>
        /// GUID of the corresponding camera. Not neceesarily the same as the assigned pipeline.
        /// </summary>
        [XmlElement] 
        public string CameraId { get; set; }

        /// <summary>
        /// GUID of the corresponding lens.
        /// </summary>
        [XmlElement] 
        public string LensId { get; set; }

        /// <summary>
        /// Total magnification = lens magnification times adapter magnification, if any
        /// </summary>
        [XmlElement]
        public double Magnification { get; set; }
    }
}
