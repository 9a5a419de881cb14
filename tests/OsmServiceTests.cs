/*
 * xUnit tests call OsmService directly against a local SQL Server protocol process that StandIn
 * starts once for the class with the schema and the sample data. Because
 * OsmService.ConnectionString is static, the constructor sets it again before each test, which
 * undoes any test that points it elsewhere. The tests check returned tags and places, and they
 * also read lines back from OsmServiceLog.txt.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace osm2mssql.RestService.Tests
{
    /// <summary>
    /// Calls OsmService as its host does, against the SQL Server stand-in with the sample data.
    /// </summary>
    public class OsmServiceTests : IClassFixture<StandIn>
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this resets the connection string that the
        /// no-database test replaces.
        /// </summary>
        public OsmServiceTests(StandIn standIn)
        {
            OsmService.ConnectionString = standIn.ConnectionString;
        }

        /// <summary>
        /// FileShare.ReadWrite lets the log be read while another writer still holds it open.
        /// </summary>
        private static string Log()
        {
            using (var stream = new FileStream("OsmServiceLog.txt", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return new StreamReader(stream).ReadToEnd();
            }
        }

        [Fact]
        public void LookupRoadGivesTheNearestRoadsTagsWithin100Metres()
        {
            // The point lies 22 m from way 2 (Mill Lane) and 67 m from way 1 (Main Street).
            var tags = new OsmService().LookupRoad(48.2006, 16.3710).Select(t => t.Typ + "=" + t.Value);
            // Both sides are sorted, so the order in which the service returns tags does not
            // matter.
            Assert.Equal(new[] { "highway=tertiary", "name=Mill Lane" }, tags.OrderBy(t => t));

            // A point near no road must give an empty sequence, not null.
            Assert.Empty(new OsmService().LookupRoad(48.3, 16.5));
        }

        [Fact]
        public void LookupRoadWithoutDatabaseGivesNullAndLogsTheError()
        {
            // FreePort gives a port where nothing listens, so connecting fails within the 5-second
            // ConnectTimeout.
            OsmService.ConnectionString = StandIn.ConnectionTo(StandIn.FreePort());

            Assert.Null(new OsmService().LookupRoad(48.2006, 16.3710));
            // The service is expected to swallow the SqlException, return null and log the
            // exception type.
            Assert.Contains("LookupRoad was called by  - Error System.Data.SqlClient.SqlException", Log());
        }

        [Fact]
        public void SearchRequestGivesThePlacesHoldingEveryWord()
        {
            var found = new OsmService().SearchRequest("main street").ToList();

            // The order is asserted too: the bakery comes before the street.
            Assert.Equal(new[] { "Main Street Bakery", "Main Street" }, found.Select(p => p.Info));
            Assert.Equal(48.2004, found[0].Latitude, 6);
            Assert.Equal(16.3712, found[0].Longitude, 6);
            // A way row answers with the centre of its line's envelope.
            Assert.Equal(48.2000, found[1].Latitude, 6);
            Assert.Equal(16.3710, found[1].Longitude, 6);

            // Doubled spaces between words must give the same places, and a blank search must give
            // none.
            Assert.Equal(found.Select(p => p.Info), new OsmService().SearchRequest("main  street").Select(p => p.Info));
            Assert.Empty(new OsmService().SearchRequest(" "));
        }

        [Fact]
        public void EveryCallLeavesItsLineInTheLog()
        {
            // A fresh GUID makes the search match no place and makes its log line unique to this
            // call.
            var search = Guid.NewGuid().ToString("N");

            new OsmService().SearchRequest(search);

            // The time after "in " varies, so the expected text stops there.
            Assert.Contains("SearchRequest was called by  - Search: " + search + " - Results were found: #0 in ", Log());
        }
    }
}
