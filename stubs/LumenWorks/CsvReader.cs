// Stand-in for the LumenWorks CSV reader (LumenWorks.Framework.IO.Csv.CsvReader), whose package the
// NuGet registry here does not serve. Only the constructor that SP13RemoteControl calls is kept;
// the parsing is handed on to CsvHelper, and DataTable.Load reads it as an IDataReader.
using System.Globalization;
using System.IO;
using CsvHelper.Configuration;

namespace LumenWorks.Framework.IO.Csv
{
    public class CsvReader : CsvHelper.CsvDataReader
    {
        public CsvReader(TextReader reader, bool hasHeaders, char delimiter)
            : base(new CsvHelper.CsvReader(reader, new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                HasHeaderRecord = hasHeaders,
                Delimiter = delimiter.ToString()
            }))
        {
        }
    }
}
