/*
 * Immutable latitude and longitude pair, set once through the constructor and read-only after
 * that.
 */
namespace osm2mssql.Library
{
    public class GeoPoint
    {
        public GeoPoint(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; private set; }
        public double Longitude { get; private set; }
    }
}
