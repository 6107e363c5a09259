/*
 * A named tab whose Id defaults to a new 32-hex-digit GUID, stored as an XML attribute.
 */
using System;
using System.Xml.Serialization;

namespace MihomoLauncher.Services
{
    public class TileTab
    {
        [XmlAttribute]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        public string Name { get; set; } = "";
    }
}
