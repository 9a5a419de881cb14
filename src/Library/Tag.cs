/*
 * Mutable pair of a Typ string and its Value string.
 */
namespace osm2mssql.Library
{
    public class Tag
    {
        public string Typ { get; set; }
        public string Value { get; set; }
    }
}
