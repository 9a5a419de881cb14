/*
 * Declares the service contract: a road lookup by coordinate and a free-text location search, both
 * exposed as HTTP GET operations.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using osm2mssql.Library;

namespace osm2mssql.RestService
{
    [ServiceContract]
    public interface IOsmService
    {
        [OperationContract]
        [WebGet]
        IEnumerable<Tag> LookupRoad(double latitude, double longitude);

        [WebGet]
        [OperationContract]
        IEnumerable<LocationInfo> SearchRequest(string search);
    }
}
