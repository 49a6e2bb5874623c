// Stand-in for Log Parser 2.2's COM library (MSUtil), which needs Windows. It holds only the members
// that Program calls, and runs "SELECT <field> from '<path>'" on a W3C extended log for real.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace MSUtil
{
    public interface ILogRecord
    {
        object getValue(int index);
    }

    public interface ILogRecordset
    {
        bool atEnd();
        ILogRecord getRecord();
        void moveNext();
    }

    // Names the W3C extended input format, the only one the stand-in reads.
    public class COMW3CInputContextClassClass
    {
    }

    public class LogQueryClassClass
    {
        public ILogRecordset Execute(string query, COMW3CInputContextClassClass inputFormat)
        {
            Match match = Regex.Match(query, "^SELECT (\\S+) from '(.*)'$");
            string field = match.Groups[1].Value;
            int index = -1;
            List<string> values = new List<string>();

            foreach (string line in File.ReadLines(match.Groups[2].Value))
            {
                if (line.StartsWith("#Fields:"))
                {
                    // A later header, written when IIS restarts, replaces the earlier one.
                    index = Array.IndexOf(line.Substring("#Fields:".Length).Split(' ', StringSplitOptions.RemoveEmptyEntries), field);
                }
                else if (!line.StartsWith("#"))
                {
                    if (index < 0)
                    {
                        throw new ArgumentException($"The log's #Fields does not name the field {field}.");
                    }

                    // "-" is W3C's mark for no value.
                    string value = line.Split(' ')[index];
                    values.Add(value == "-" ? "" : value);
                }
            }

            return new LogRecordset(values);
        }
    }

    class LogRecordset : ILogRecordset, ILogRecord
    {
        private readonly List<string> values;
        private int position;

        public LogRecordset(List<string> values) => this.values = values;

        public bool atEnd() => position >= values.Count;

        public ILogRecord getRecord() => this;

        // A record holds the one field that the query selects.
        public object getValue(int index) => values[position];

        public void moveNext() => position++;
    }
}
