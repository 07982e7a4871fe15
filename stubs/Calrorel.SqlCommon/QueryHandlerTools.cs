// Stand-in for QueryHandlerTools of Calrorel.SqlCommon, the maker's SQL helper library, which is not to be had.
// Written from its caller (src/Routes/DB/CrateDBHandler.cs): turns a query result into text.
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Calrorel.SqlCommon
{
    public class QueryHandlerTools
    {
        /// <summary>
        /// Writes the table in the given format. CSV: a header line of column names, then one line per
        /// row; values holding a comma, quote or line break are quoted, with quotes doubled; null and
        /// DBNull are empty.
        /// </summary>
        public string ConvertDataTableToString(DataTable dataTable, Format format)
        {
            switch (format)
            {
                case Format.CSV:
                    return ToCsv(dataTable);
                default:
                    throw new ArgumentOutOfRangeException(nameof(format), format, "Unknown format.");
            }
        }

        private static string ToCsv(DataTable dataTable)
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(",", dataTable.Columns.Cast<DataColumn>().Select(c => CsvField(c.ColumnName))));
            foreach (DataRow row in dataTable.Rows)
            {
                sb.AppendLine(string.Join(",", row.ItemArray.Select(v => CsvField(
                    v == null || v == DBNull.Value ? "" : Convert.ToString(v, CultureInfo.InvariantCulture) ?? ""))));
            }
            return sb.ToString();
        }

        private static string CsvField(string text)
        {
            if (text.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0)
            {
                return "\"" + text.Replace("\"", "\"\"") + "\"";
            }
            return text;
        }
    }
}
