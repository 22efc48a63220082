using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Mimerex
{
    /// <summary>
    /// Reads a CSV file line by line. Fields are separated by ';' and may be enclosed in double
    /// quotes, with "" standing for a quote inside such a field.
    /// </summary>
    public class CSVReader : IDisposable
    {
        private const char Separator = ';';
        private const char Quote = '"';

        private readonly string _fileName;
        private readonly Encoding _encoding;
        private StreamReader _reader;

        public CSVReader(string fileName, Encoding encoding)
        {
            _fileName = fileName;
            _encoding = encoding;
            _reader = new StreamReader(fileName, encoding);
        }

        /// <summary>
        /// Fields of the next line: an empty array for an empty line, null at the end of the file.
        /// Throws CSVReaderException for a quoted field that is not closed, or that is followed by
        /// anything but a separator.
        /// </summary>
        public string[] GetCSVLine()
        {
            string line = _reader.ReadLine();
            if (line == null)
                return null;
            if (line.Length == 0)
                return new string[0];

            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            int pos = 0;
            while (true)
            {
                field.Clear();
                if (pos < line.Length && line[pos] == Quote)
                {
                    pos++;
                    while (true)
                    {
                        if (pos >= line.Length)
                            throw new CSVReaderException(string.Format("Quoted field is not closed: {0}", line));
                        if (line[pos] == Quote)
                        {
                            if (pos + 1 < line.Length && line[pos + 1] == Quote)
                            {
                                field.Append(Quote);
                                pos += 2;
                                continue;
                            }
                            pos++;
                            break;
                        }
                        field.Append(line[pos++]);
                    }
                    if (pos < line.Length && line[pos] != Separator)
                        throw new CSVReaderException(string.Format("Unexpected text after quoted field at position {0}: {1}", pos, line));
                }
                else
                {
                    while (pos < line.Length && line[pos] != Separator)
                        field.Append(line[pos++]);
                }
                fields.Add(field.ToString());
                if (pos >= line.Length)
                    break;
                pos++; // separator
            }
            return fields.ToArray();
        }

        /// <summary>
        /// Starts again from the first line of the file.
        /// </summary>
        public void SeekToBegin()
        {
            _reader.Dispose();
            _reader = new StreamReader(_fileName, _encoding);
        }

        public void Dispose()
        {
            _reader.Dispose();
        }
    }
}
