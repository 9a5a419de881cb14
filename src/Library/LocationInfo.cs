/*
 * Mutable holder pairing an info text with a latitude and longitude.
 */
namespace osm2mssql.Library
{
    public class LocationInfo
    {
        public string Info { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }
}
