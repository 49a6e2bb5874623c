/*
 * Reads a W3C-format web log through the Log Parser COM objects, takes the query string of each
 * request, and writes each parameter name with its last seen value to parameters.csv in the
 * working directory. Main builds the query text from the path GetArgs returns, walks the recordset
 * and fills a dictionary, which OutputCsv serializes with CsvField quoting. GetArgs runs first and
 * ends the process on bad input, so nothing is queried then.
 */
using MSUtil;
using System;
using System.IO;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Web;
using System.Linq;
using System.Text.RegularExpressions;

namespace ParamsToCSV
{
    class Program
    {
        private static string GetArgs(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Please provide a log file.");
                Console.WriteLine("Usage: ParamsToCSV <log file>");
                Environment.Exit(-1);
            }

            // The path must end in .log or .txt, and a single quote is refused because Main places
            // the path between single quotes in the query text.
            Regex logRegex = new Regex(".+\\.(log|txt)$");
            if (!logRegex.IsMatch(args[0]) || args[0].Contains("'"))
            {
                Console.WriteLine("Please provide a valid log file path and filename.");
                Console.WriteLine("Usage: ParamsToCSV <log file>");
                Environment.Exit(-1);
            }

            return args[0];
        }

        private static void OutputCsv(Dictionary<string, string> data)
        {
            string csvPath = Path.Combine(Directory.GetCurrentDirectory(), "parameters.csv");
            Console.WriteLine("Writing output file...");

            // Each dictionary entry becomes one name,value row in the dictionary's enumeration
            // order, with no header row and no trailing newline.
            var csv = string.Join(Environment.NewLine, data.Select(d => $"{CsvField(d.Key)},{CsvField(d.Value)}"));
            File.WriteAllText(csvPath, csv);

            Console.WriteLine("Complete: {0}", csvPath);
        }

        // A field holding a comma, a double quote or a line break is quoted, its quotes doubled.
        private static string CsvField(string field)
        {
            return field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? field : $"\"{field.Replace("\"", "\"\"")}\"";
        }

        static void Main(string[] args)
        {
            string sqlExpression = $"SELECT cs-uri-query from '{GetArgs(args)}'";
            ILogRecordset rs = null;
            LogQueryClassClass logParser = new LogQueryClassClass();
            COMW3CInputContextClassClass inputFormat = new COMW3CInputContextClassClass();

            NameValueCollection parts = new NameValueCollection();
            Dictionary<string, string> csvData = new Dictionary<string, string>();
            int count = 0;

            try
            {
                rs = logParser.Execute(sqlExpression, inputFormat);
                Console.WriteLine("Processing...");

                while (!rs.atEnd())
                {
                    // Column 0 is the selected query field. For example, a=1&b=x%2Cy parses to a→1
                    // and b→"x,y"; a bare token without "=" comes back under a null key and is
                    // skipped below.
                    parts = HttpUtility.ParseQueryString(rs.getRecord().getValue(0).ToString());

                    foreach (string key in parts.AllKeys)
                    {
                        string value = parts.Get(key);
                        if (key != null && value != null)
                        {
                            // Later records overwrite earlier ones, so each name keeps its last
                            // seen value. Values joined from repeated keys keep their commas;
                            // OutputCsv quotes them.
                            csvData[key] = value;
                        }
                    }

                    // This counts log records read, not distinct parameters.
                    ++count;
                    rs.moveNext();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // The exception is rethrown after its message is printed, so a failed query or
                // read writes no CSV file.
                throw;
            }

            OutputCsv(csvData);
            Console.WriteLine("{0:D} records processed", count);

        }
    }
}
