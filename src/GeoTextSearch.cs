/*
 * Runs a full-text search over tagged place text and turns the matching rows into coordinates.
 * Search builds one query with one parameterised FREETEXT condition per word and reads up to 20
 * rows from it. Each row takes its position from its node if one is joined, otherwise from the
 * centre of its way's envelope. The caller supplies the connection, which must be open while the
 * results are enumerated.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using osm2mssql.Library;

namespace osm2mssql.RestService
{
    public class GeoTextSearch
    {
        private readonly SqlConnection _connection;

        public GeoTextSearch(SqlConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// The method is lazy, so no query runs until enumeration starts. A null or whitespace-only
        /// term yields an empty sequence without touching the database.
        /// </summary>
        public IEnumerable<LocationInfo> Search(string searchTerm)
        {
            if (!string.IsNullOrWhiteSpace(searchTerm))
            {
                using (var cmd = _connection.CreateCommand())
                {
                    cmd.CommandText =
                        "SELECT TOP(20) info, latitude,longitude,line.MakeValid().EnvelopeCenter().Lat, line.MakeValid().EnvelopeCenter().Long FROM tTagText LEFT JOIN tNode on tTagText.NodeId = tNode.id LEFT JOIN tWay on tTagText.WayId = tWay.id WHERE ";
                    // Splitting on spaces drops empty entries, so "main  street" yields the two
                    // words "main" and "street": FREETEXT fails on an empty one.
                    var words = searchTerm.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // For "main street" this builds "FREETEXT(info, @p0) AND FREETEXT(info, @p1)",
                    // so every word must match. The words reach SQL only as the parameters added
                    // below.
                    var searchAsCondition = string.Join(" AND ", words.Select((x, i) => "FREETEXT(info, @p" + i + ")"));
                    for (int i = 0; i < words.Length; i++)
                    {
                        cmd.Parameters.AddWithValue("@p" + i, words[i]);
                    }

                    cmd.CommandText = cmd.CommandText + searchAsCondition;

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string info = (string)reader[0];
                            info = info.Trim();

                            // Node coordinates take precedence. A row that has neither node
                            // coordinates nor a way envelope centre is skipped.
                            if (!(reader[1] is DBNull) && !(reader[2] is DBNull))
                            {
                                LocationInfo item = new LocationInfo();
                                item.Info = info;
                                item.Latitude = (double)reader[1];
                                item.Longitude = (double)reader[2];
                                yield return item;
                                continue;
                            }

                            if (!(reader[3] is DBNull) && !(reader[4] is DBNull))
                            {
                                LocationInfo item = new LocationInfo();
                                item.Info = info;
                                item.Latitude = (double)reader[3];
                                item.Longitude = (double)reader[4];
                                yield return item;
                            }
                        }
                    }
                }
            }
        }

        private IEnumerable<LocationInfo> RetrieveDatabaseInfos(SqlDataReader reader)
        {
            while (reader.Read())
            {
                var latitude = (double) reader[0];
                var longitude = (double) reader[1];
                var info = (string) reader[2];

                LocationInfo item = new LocationInfo();
                item.Info = info;
                item.Latitude = latitude;
                item.Longitude = longitude;
                yield return item;
            }
        }
    }
}
