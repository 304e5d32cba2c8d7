/*
 * Holds a camera's identifier, position and magnification for XML serialization, with the
 * identifier written as an attribute and the other two as child elements.
 */
using Telvanex.Shared.Units;

namespace Telvanex.Settings
{
    public class CameraInfo
    {

        //Constructors
        public CameraInfo() { }

        public CameraInfo(string id) 
        {
            Id= id;

        }


        //Properties
        [System.Xml.Serialization.XmlAttribute()]
        public string Id { get; set; }

        [System.Xml.Serialization.XmlElement()]
        public CameraPositions Position { get; set; }

        [System.Xml.Serialization.XmlElement()]
        public double Magnification { get; set; }

    }
}
