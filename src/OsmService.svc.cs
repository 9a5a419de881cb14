/*
 * Implements both service operations. Each call opens its own SQL connection from the shared
 * static connection string and hands it to ReverseGeocodeRequest or GeoTextSearch. It then logs
 * the caller's address, the result count and the elapsed time through Trace. Any exception is
 * logged, and the operation returns null instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Data.SqlClient;
using osm2mssql.Library;

namespace osm2mssql.RestService
{
    public class OsmService : IOsmService
    {
        /// <summary>
        /// This must be assigned before any operation runs. If it is null, the exception from
        /// ToString is caught and the call returns null.
        /// </summary>
        public static SqlConnectionStringBuilder ConnectionString { get; set; }

        static OsmService()
        {
            // The file listener is added only if none of that type is registered yet, so log lines
            // are not written twice. AutoFlush writes each trace line to the file immediately.
            if (!Trace.Listeners.OfType<OsmTextWriterTraceListener>().Any())
            {
                Trace.Listeners.Add(new OsmTextWriterTraceListener("OsmServiceLog.txt"));
                Trace.AutoFlush = true;
            }
        }

        /// <summary>
        /// http://social.msdn.microsoft.com/Forums/en/wcf/thread/bd762cb6-26f3-4fa3-9e70-e15a54137174
        /// </summary>
        /// <returns></returns>
        private string GetClientIp()
        {
            // Returns an empty string when there is no current operation context or remote
            // endpoint property, because the catch swallows the resulting exception.
            try
            {
                MessageProperties messageProperties = OperationContext.Current.IncomingMessageProperties;
                RemoteEndpointMessageProperty endpointProperty = (RemoteEndpointMessageProperty)messageProperties[RemoteEndpointMessageProperty.Name];
                return endpointProperty.Address;
            }
            catch
            {
                return string.Empty;
            }
        }

        public IEnumerable<Tag> LookupRoad(double latitude, double longitude)
        {
            Stopwatch resultWatch = Stopwatch.StartNew();
            var ip = GetClientIp();

            try
            {
                var point = new GeoPoint(latitude, longitude);
                using (SqlConnection connection = new SqlConnection(ConnectionString.ToString()))
                {
                    connection.Open();
                    ReverseGeocodeRequest request = new ReverseGeocodeRequest(connection);

                    // ToList runs the lazy lookup while the connection is still open. A deferred
                    // sequence would be enumerated only after the using block had disposed the
                    // connection. The stopwatch therefore covers the whole query.
                    var found = request.RequestRoad(point).ToList();
                    resultWatch.Stop();

                    Trace.WriteLine(string.Format("LookupRoad was called by {0} - Latitude: {1} - Longitude {2} - Results were found: #{3} in {4}", ip, latitude, longitude, found.Count(), resultWatch.Elapsed));

                    return found;                    
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(string.Format("LookupRoad was called by {0} - Error {1}", ip, e));
                // On any failure the client receives null, and the details go only to the trace
                // log.
                return default(IEnumerable<Tag>);
            }
        }

        public IEnumerable<LocationInfo> SearchRequest(string search)
        {
            Stopwatch resultWatch = Stopwatch.StartNew();
            var ip = GetClientIp();

            try
            {
                using (SqlConnection connection = new SqlConnection(ConnectionString.ToString()))
                {
                    connection.Open();
                    GeoTextSearch geoSearch = new GeoTextSearch(connection);

                    // The results are materialised inside the using block for the same reason as
                    // in LookupRoad, so the logged time includes opening the connection and
                    // reading every row.
                    var found = geoSearch.Search(search).ToList();
                    resultWatch.Stop();

                    Trace.WriteLine(string.Format("SearchRequest was called by {0} - Search: {1} - Results were found: #{2} in {3}", ip, search, found.Count(), resultWatch.Elapsed));

                    return found;   
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(string.Format("SearchRequest was called by {0} - Error {1}", ip, e));
                return default(IEnumerable<LocationInfo>);
            }
        }
    }
}
