/*
 * Finds the way nearest to a coordinate and returns its tags. The constructor creates and prepares
 * two commands once on the given connection, which must already be open. RequestRoad fills in
 * their parameters, fetches the nearest way's id and then streams that way's Typ and Info pairs as
 * Tag objects.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;

using osm2mssql.Library;
using System.Data;

namespace osm2mssql.RestService
{
    public class ReverseGeocodeRequest
    {
        /// http://msdn.microsoft.com/en-us/library/bb895263.aspx
        private readonly SqlConnection _connection;
        /// <summary>
        /// Both commands are built once and reused. Each call only changes their parameter values.
        /// </summary>
        private readonly SqlCommand _getNearestWayTagsCmd;
        private readonly SqlCommand _getNearestWayCmd;

        public ReverseGeocodeRequest(SqlConnection connection)
        {
            _connection = connection;

            _getNearestWayTagsCmd = _connection.CreateCommand();
            _getNearestWayCmd = _connection.CreateCommand();

            // The buffer of 100 (metres for SRID 4326 geography) lets Filter use the spatial index
            // to narrow the candidates. ORDER BY STDistance then selects the closest one. Ways
            // farther away than the buffer produce no row.
            _getNearestWayCmd.CommandText = "DECLARE @x GEOGRAPHY = GEOGRAPHY::STGeomFromText(@POINT, 4326); SELECT TOP(1) * from tWay WITH(SPATIAL_WINDOW_MAX_CELLS=2048) WHERE tWay.line.Filter(@x.BufferWithTolerance(100, 1, 0)) = 1 ORDER BY line.STDistance(@x) OPTION (MAXDOP 1);";
            _getNearestWayCmd.Parameters.Add(new SqlParameter("@point", SqlDbType.NVarChar, 200));
            _getNearestWayCmd.Prepare();
            
            _getNearestWayTagsCmd.CommandText = "SELECT Typ,Info from tWayTag WHERE wayid = @id OPTION (MAXDOP 1);";
            _getNearestWayTagsCmd.Parameters.Add(new SqlParameter("@id", SqlDbType.BigInt));
            _getNearestWayTagsCmd.Prepare();
        }

        /// <summary>
        /// Searches the nearest road for a given Coordinate (latitude and longitude).
        /// </summary>
        /// <param name="geoPoint"></param>
        /// <returns></returns>
        public IEnumerable<Tag> RequestRoad(GeoPoint geoPoint)
        {
            // WKT lists longitude first, so latitude 48.2 and longitude 16.3 become "POINT(16.3
            // 48.2)". The invariant culture keeps the decimal separator a dot.
            var point = string.Format(CultureInfo.InvariantCulture, "POINT({1} {0})", geoPoint.Latitude, geoPoint.Longitude);

            _getNearestWayCmd.Parameters[0].Value = point;
            // ExecuteScalar returns the first column of the first row as the way id. It returns
            // null when no way lies inside the buffer, and then nothing is yielded.
            var nearestWayId = _getNearestWayCmd.ExecuteScalar();

            if (nearestWayId != null && nearestWayId != DBNull.Value)
            {
                _getNearestWayTagsCmd.Parameters[0].Value = (int)nearestWayId;
                using (var reader = _getNearestWayTagsCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string type = (string) reader["Typ"];
                        string info = (string) reader["info"];

                        yield return new Tag() {Typ = type, Value = info};
                    }
                }
            }
        }
    }
}
