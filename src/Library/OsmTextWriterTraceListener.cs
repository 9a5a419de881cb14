using System.Diagnostics;

namespace osm2mssql.Library
{
    /// <summary>
    /// Writes the service's trace lines to the named log file.
    /// </summary>
    public class OsmTextWriterTraceListener : TextWriterTraceListener
    {
        public OsmTextWriterTraceListener(string fileName) : base(fileName)
        {
        }
    }
}
