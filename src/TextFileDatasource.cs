/*
 * Reads a delimited text file as a datasource, turning each data line into a dictionary keyed by
 * column index. DatasourceInitialize must run first: it picks the file encoding from its leading
 * bytes, fills any unset settings (bracket pair, field delimiter, header flag) by sampling the
 * file, and returns the completed settings as JSON. DatasourcePrepareForRead then takes the column
 * count from the first line and resets the read cursor. Each DatasourceReadNextData call reads the
 * next portion of lines, rejoins records split over several lines through a buffer kept between
 * calls, splits them into fields and maps them onto DatasourceFields.
 */
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BravaLor.Datasources.BriritiaExporter.RUS2015
{
    public class TextFileDatasource : DatasourceBase, IDatasource
    {
        /// <summary>
        /// Chosen once in DatasourceInitialize; every later File.ReadLines call uses it, so it must
        /// be set before any detection or reading.
        /// </summary>
        private Encoding _encoding;
        private TextFileSettings _settings;

        /// <summary>
        /// Detection thresholds are whole percentages of lines. A candidate is accepted when its
        /// rounded share reaches the minimum.
        /// </summary>
        private const int constBracketPairMinimumPercentage = 20;
        private const int constCommonDelimiterMinimumPercentage = 50;
        private const int constPhoneNumberMinimumPercentage = 10;

        /// <summary>
        /// Expected number of fields per record, taken from the first line. getRecordsFromLines
        /// uses it to tell complete lines from fragments.
        /// </summary>
        private int _columnCount;

        /// <summary>
        /// Index of the next file line to read. It is zero only before the first portion, which
        /// ReadNextData uses to run its one-time setup.
        /// </summary>
        private int _skip;
        /// <summary>
        /// Total physical line count, used only as the denominator for progress reports.
        /// </summary>
        private int _target = -1;
        /// <summary>
        /// Partial record left over at the end of one portion, carried into the next
        /// getRecordsFromLines call.
        /// </summary>
        private string _buffer = "";

        protected override object DatasourceGetInfo(string JsonDatasourceGetInfoRequest)
        {
            return null;
        }

        /// <summary>
        /// The order matters: the delimiter must be known before header detection, because
        /// getColumnsFromLine splits on it. The returned JSON holds the detected values, so a later
        /// run with these settings skips detection.
        /// </summary>
        protected override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport)
        {
            fireLog(DatasourceLogLevel.Debug, "Initialize TextFile datasource.");
            _settings = JsonConvert.DeserializeObject<TextFileSettings>(JsonDatasourceSettings);
            if (_settings == null) throw new ArgumentException("Invalid TextFile settings.");
            if (_settings.FileName == null) throw new ArgumentNullException("FileName");
            if (!File.Exists(_settings.FileName)) throw new ArgumentException(string.Format("File \"{0}\" does not exist.", _settings.FileName));
            _encoding = getFileEncoding(_settings.FileName);

            // Detection overwrites any BracketPair already in the settings. The flag is then set
            // so the returned settings keep the detected pair, or null, without detecting again.
            if (!_settings.BracketPairDetectionDisabled)
            {
                fireLog(DatasourceLogLevel.Debug, "Bracket delimiter not set. Trying to detect common bracket pair.");
                _settings.BracketPair = detectCommonBracketDelimiter();
                _settings.BracketPairDetectionDisabled = true;
            }

            if (!_settings.Delimiter.HasValue)
            {
                fireLog(DatasourceLogLevel.Debug, "Field delimiter not set. Trying to detect common field delimiter.");
                _settings.Delimiter = detectCommonFieldDelimiter();
            }

            if (!_settings.FirstLineContainsHeaders.HasValue)
            {
                fireLog(DatasourceLogLevel.Debug, "FirstLineContainsHeader not set. Trying to detect if first line contains header.");
                _settings.FirstLineContainsHeaders = detectIfFirstLineContainsHeader();
            }

            return JsonConvert.SerializeObject(_settings);
        }

        protected override IEnumerable<DatasourceField> DatasourceAutoCreateFields()
        {
            return createDatasourceFields();
        }

        protected override void DatasourcePrepareForPreview(int PreviewSize)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Must run before the first ReadNextData call. Resetting _skip to zero makes the next read
        /// redo its header skip and line count. The first line, header or not, sets the column
        /// count.
        /// </summary>
        protected override void DatasourcePrepareForRead()
        {
            _skip = 0;
            _buffer = "";
            string line = File.ReadLines(_settings.FileName, _encoding).First();
            _columnCount = getColumnsFromLine(line).Count();
        }

        /// <summary>
        /// Counts physical lines, not parsed records. Blank lines and records rejoined across lines
        /// each count per line here.
        /// </summary>
        protected override int DatasourceGetTotalRecords()
        {
            var count = File.ReadLines(_settings.FileName, _encoding).Count();
            if (_settings.FirstLineContainsHeaders == true)
                count--;
            return count;
        }

        protected override IEnumerable<object> DatasourceReadNextData(int Portion)
        {
            if (_skip == 0)
            {
                if (_settings.FirstLineContainsHeaders == true)
                {
                    fireLog(DatasourceLogLevel.Verbose, "First line contains header, skipped");
                    _skip++;
                }
                _target = File.ReadLines(_settings.FileName, _encoding).Count();
            }

            fireLog(DatasourceLogLevel.Verbose, string.Format("Read from file: \"{0}\", start at line: {1}", _settings.FileName, _skip));
            // _skip advances by the raw lines read, not by records produced. Fragments held in
            // _buffer are therefore not read twice.
            List<string> lines = File.ReadLines(_settings.FileName, _encoding).Skip(_skip).Take(Portion).ToList();
            _skip += lines.Count();
            // Each field's Identifier is its column index as a string (see
            // createDatasourceFields), so int.Parse maps it back to a position in the split line.
            var records = getRecordsFromLines(lines)
                .Where(l => !string.IsNullOrEmpty(l))
                .Select(l => getDelimitedDataFromLine(l, _settings.BracketPair))
                .Where(d => d != null)
                .Select(x => DatasourceFields.Select(field => new KeyValuePair<string, object>(field.Identifier, x[int.Parse(field.Identifier)])).ToDictionary(p => p.Key, t => t.Value))
                .ToList()
                .Take(Portion);

            fireProgressInfo("Read from file", _skip, _target);

            // A file whose data line count is an exact multiple of Portion needs one more call,
            // returning no lines, before reading is marked finished.
            if (lines.Count() < Portion)
            {
                FinishedReading = true;
                fireProgressInfo("Finished reading file", _skip, _target);
            }

            return records;
        }

        protected override void DatasourceFinalize()
        {
        }

        /// <summary>
        /// Each value is the delimiter character itself; 9 is the tab character. Enum.GetValues
        /// returns them sorted by value, so the candidates are tried as Tab, Comma, then Semicolon.
        /// </summary>
        private enum CommonFieldDelimiterType
        {
            Comma = ',',
            Semicolon = ';',
            Tab = 9
        }

        /// <summary>
        /// Counts the lines that contain the candidate at least once and returns the first
        /// candidate present in enough lines. For example, 150 of 200 lines with a semicolon gives
        /// 75% and is accepted. Math.Round rounds halves to even, so 99 of 200 (49.5) becomes 50
        /// and passes.
        /// </summary>
        private char detectCommonFieldDelimiter()
        {
            var totalLines = File.ReadLines(_settings.FileName, _encoding).Count();
            foreach (CommonFieldDelimiterType item in Enum.GetValues(typeof(CommonFieldDelimiterType)))
            {
                var sep = (char)item;
                var occurences = File.ReadLines(_settings.FileName, _encoding)
                    .Count(l => l.Count(s => s == sep) > 0);
                var pct = (int)Math.Round((double)(100 * occurences) / totalLines);
                fireLog(DatasourceLogLevel.Verbose, string.Format("Common delimiter={0}, occurs={1}, count={2} is {3}%, minimum {4}% .", item, occurences, totalLines, pct, constCommonDelimiterMinimumPercentage));
                if (pct >= constCommonDelimiterMinimumPercentage)
                {
                    fireLog(DatasourceLogLevel.Debug, string.Format("Common delimiter set: {0}", item));
                    return sep;
                }
            }

            fireLog(DatasourceLogLevel.Debug, string.Format("No field delimiter detected. Use default: {0}", CommonFieldDelimiterType.Comma));
            return ',';
        }

        /// <summary>
        /// Returns true when the first line is non-empty, splits into at least one column, and no
        /// column passes IsPhoneNumber. It may also set HeadersBracketPairDisabled, which from then
        /// on decides how getColumnsFromLine splits every line.
        /// </summary>
        private bool detectIfFirstLineContainsHeader()
        {
            fireLog(DatasourceLogLevel.Debug, "Detect first line headers");
            var firstline = File.ReadLines(_settings.FileName, _encoding).First();
            if (!string.IsNullOrEmpty(firstline))
            {
                if (!_settings.HeadersBracketPairDisabled && _settings.BracketPair != null)
                {
                    fireLog(DatasourceLogLevel.Debug, "Trying to detect if first line uses bracket delimiter.");
                    // If the first line is not wrapped in the bracket pair, header-style splitting
                    // switches to plain delimiter splitting.
                    _settings.HeadersBracketPairDisabled = !lineContainsBracketPair(firstline, _settings.BracketPair);
                }

                var cols = getColumnsFromLine(firstline);
                if (cols != null && cols.Count() > 0)
                {
                    if (cols.Count(c => IsPhoneNumber(c)) == 0)
                    {
                        fireLog(DatasourceLogLevel.Debug, "First line contains no empty fields or phonenumbers, therfore presume it contains headers.");
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// When the file has more than one line, the first line is left out of the count as a
        /// likely header, but the percentage still divides by all lines. For example, 2 matching
        /// lines out of 11 gives 18%, below the 20% minimum.
        /// </summary>
        private BracketPair detectCommonBracketDelimiter()
        {
            var common = getCommonBracketPairs();
            var totalLines = File.ReadLines(_settings.FileName, _encoding).Count();
            var skip = 0;
            if (totalLines > 1)
                skip = 1;

            foreach (var pair in common)
            {
                var linesContainBracketPairs = File.ReadLines(_settings.FileName, _encoding).Skip(skip).Count(l => lineContainsBracketPair(l, pair));

                var pct = (int)Math.Round((double)(100 * linesContainBracketPairs) / totalLines);
                fireLog(DatasourceLogLevel.Verbose, string.Format("Test Bracket delimiter={0}, linesContainBracketPairs={1}, lines={2} is {3}%, minimum {4}% .", JsonConvert.SerializeObject(pair), linesContainBracketPairs, totalLines, pct, constBracketPairMinimumPercentage));

                if (pct >= constBracketPairMinimumPercentage)
                {
                    fireLog(DatasourceLogLevel.Debug, string.Format("Bracket delimiter set: {0}", JsonConvert.SerializeObject(pair)));
                    return pair;
                }
            }

            fireLog(DatasourceLogLevel.Debug, "No bracket delimiter detected.");
            return null;
        }

        /// <summary>
        /// Reads up to four leading bytes and returns the encoding of the first matching byte-order
        /// mark, checked in this order. Bytes past the end of a shorter file stay zero.
        /// </summary>
        private Encoding getFileEncoding(string FileName)
        {
            var bom = new byte[4];
            using (var file = new FileStream(FileName, FileMode.Open, FileAccess.Read))
            {
                file.Read(bom, 0, 4);
            }
            //--------------------------------Encoding Formats------------------------------------
            if (bom[0] == 0x2b && bom[1] == 0x2f && bom[2] == 0x76) { return Encoding.UTF7; }
            if (bom[0] == 0xef && bom[1] == 0xbb && bom[2] == 0xbf) { return Encoding.UTF8; }
            if (bom[0] == 0xff && bom[1] == 0xfe) { return Encoding.Unicode; }
            if (bom[0] == 0xfe && bom[1] == 0xff) { return Encoding.BigEndianUnicode; }
            if (bom[0] == 0x00 && bom[1] == 0x00 && bom[2] == 0xfe && bom[3] == 0xff) { return Encoding.UTF32; }
            // Files without a recognised BOM are read as UTF-8, which reads plain ASCII the same.
            return Encoding.UTF8;
        }

        /// <summary>
        /// List order is the priority: detectCommonBracketDelimiter returns the first pair that
        /// reaches the threshold.
        /// </summary>
        private IEnumerable<BracketPair> getCommonBracketPairs()
        {
            return new List<BracketPair>()
            {
                new BracketPair() { StartDelimiter = '(', EndDelimiter =')' },
                new BracketPair() { StartDelimiter = '{', EndDelimiter ='}' },
                new BracketPair() { StartDelimiter = '[', EndDelimiter =']' },
                new BracketPair() { StartDelimiter = '<', EndDelimiter ='>' },
                new BracketPair() { StartDelimiter = '\"', EndDelimiter ='\"' },
                new BracketPair() { StartDelimiter = '\'', EndDelimiter ='\'' },

            };
        }

        /// <summary>
        /// Builds one field per column of the first line, with Identifier set to the column index.
        /// With headers, a non-empty header text becomes the label. Otherwise the label is the
        /// zero-padded index, such as "Column007" for index 7. FirstLineContainsHeaders is filled
        /// by DatasourceInitialize. The type becomes Phonenumber when the first 100 lines suggest
        /// phone numbers.
        /// </summary>
        private IEnumerable<DatasourceField> createDatasourceFields()
        {
            List<DatasourceField> fields = new List<DatasourceField>();
            int i = 0;
            string firstline = File.ReadLines(_settings.FileName, _encoding).First();
            if (!string.IsNullOrEmpty(firstline))
            {
                var cols = getColumnsFromLine(firstline);
                if (cols == null)
                {
                    throw new ArgumentException(string.Format("Unable to detect datasource fields using delimiter: {0} and bracketPair {1}", JsonConvert.SerializeObject(_settings.Delimiter), JsonConvert.SerializeObject(_settings.BracketPair)));
                }

                foreach (var label in cols)
                {
                    string fieldlabel = null;

                    if (_settings.FirstLineContainsHeaders == true)
                    {
                        fieldlabel = label;
                    }
                    if (string.IsNullOrEmpty(label) || _settings.FirstLineContainsHeaders == false)
                    {
                        fieldlabel = string.Format("Column{0}", i.ToString("D3"));
                    }
                    var type = DatasourceFieldType.Default;
                    if (columnContainsPhoneNumbers(i, 100))
                        type = DatasourceFieldType.Phonenumber;
                    fields.Add(new DatasourceField { FieldType = type, FieldLabel = fieldlabel, Identifier = i.ToString() });
                    i++;
                }
            }
            return fields;
        }

        /// <summary>
        /// Splitting used for column counting and headers. It applies the bracket pair unless
        /// header detection found the first line unbracketed.
        /// </summary>
        private string[] getColumnsFromLine(string line)
        {
            string[] columns;
            if (_settings.HeadersBracketPairDisabled)
            {
                columns = getDelimitedDataFromLine(line);
            }
            else
            {
                columns = getDelimitedDataFromLine(line, _settings.BracketPair);
            }
            return columns;
        }

        /// <summary>
        /// Removes CR and LF, splits either by bracket pairs or by lineToRecord, and trims each
        /// field. It returns null when splitting throws, so callers filter out nulls.
        /// </summary>
        private string[] getDelimitedDataFromLine(string line, BracketPair BracketPair = null)
        {
            try
            {
                var newline = line.Replace("\r", "").Replace("\n", "");
                string[] record;
                if (BracketPair != null)
                {
                    List<string> data = new List<string>();
                    string lineToSearch = newline;

                    bool done = false;
                    int startBracketIndexToSearch = 0;
                    int endBracketIndex = 0;
                    // Example with delimiter ',' and pair '"': for "a,b",c,"d", the comma inside
                    // the quotes is ignored because the quote comes first. That yields a,b, then
                    // c, then d. A trailing delimiter leaves an empty last field.
                    while (!done)
                    {
                        // Bracket mode collects text inside start/end pairs; a field that ends at a
                        // delimiter before the next opening bracket, or the rest of the line when no
                        // opening bracket is left, is unbracketed and taken as it stands.
                        int startBracketIndex = lineToSearch.IndexOf(BracketPair.StartDelimiter, startBracketIndexToSearch);
                        int delimiterIndex = lineToSearch.IndexOf(_settings.Delimiter.Value);
                        // A delimiter before the next opening bracket ends an unbracketed field.
                        // The rest of the line is then searched again from its start.
                        if (delimiterIndex >= 0 && (startBracketIndex < 0 || delimiterIndex < startBracketIndex))
                        {
                            data.Add(lineToSearch.Substring(0, delimiterIndex));
                            lineToSearch = lineToSearch.Substring(delimiterIndex + 1);
                        }
                        else if (startBracketIndex >= 0)
                        {
                            int endBracketIndexSearchStartPosition = startBracketIndex + 1;
                            bool lastPosition = false;
                            while (!done)
                            {
                                // An end bracket counts only when it ends the line or is followed
                                // directly by the delimiter. Any other end bracket is passed over,
                                // so brackets can appear inside a field.
                                endBracketIndex = lineToSearch.IndexOf(BracketPair.EndDelimiter, endBracketIndexSearchStartPosition);
                                if (endBracketIndex >= 0)
                                {
                                    lastPosition = endBracketIndex == lineToSearch.Length - 1;
                                    if (lastPosition)
                                    {
                                        data.Add(lineToSearch.Substring(startBracketIndex + 1, endBracketIndex - startBracketIndex - 1));
                                        done = true;
                                        break;
                                    }
                                    char nextchar = lineToSearch[endBracketIndex + 1];
                                    if (nextchar == _settings.Delimiter)
                                    {
                                        data.Add(lineToSearch.Substring(startBracketIndex + 1, endBracketIndex - startBracketIndex - 1));
                                        // Skips both the end bracket and the delimiter after it.
                                        lineToSearch = lineToSearch.Substring(endBracketIndex + 2);
                                        break;
                                    }
                                    else
                                    {
                                        endBracketIndexSearchStartPosition = endBracketIndex + 1;
                                    }
                                }
                                else
                                {
                                    fireLog(DatasourceLogLevel.Trace, string.Format("EndDelimiter \"{0}\" not found. Done.", BracketPair.EndDelimiter));
                                    // An opened bracket with no valid end stops parsing, and the
                                    // text from that bracket on is not added as a field.
                                    done = true;
                                }
                            }
                        }
                        else
                        {
                            fireLog(DatasourceLogLevel.Trace, string.Format("StartDelimiter \"{0}\" not found. Done.", BracketPair.StartDelimiter));
                            data.Add(lineToSearch);
                            done = true;
                        }
                    }

                    record = data.ToArray();
                }
                else
                {
                    record = lineToRecord(newline, _settings.Delimiter).ToArray();
                }

                return record.Select(d => d.Trim()).ToArray();
            }
            catch (Exception ex)
            {
                fireLog(DatasourceLogLevel.Trace, string.Format("Exception in getDelimitedDataFromLine() Line=\"{0}\", FieldDelimiter='{1}', BracketDelimiter StartDelimiter='{2}', EndDelimiter='{3}', message={4}", line, _settings.Delimiter, BracketPair.StartDelimiter, BracketPair.EndDelimiter, ex.Message));
            }
            return null;
        }

        /// <summary>
        /// Splits on the separator, treating a single or double quote at the start of a field as an
        /// opener. That quote only closes when it is directly before a separator or at the end of
        /// the line. Example: 'a,b',c gives a,b and c. A quote in the middle of a field is kept as
        /// text. With no separator, the whole line is one field.
        /// </summary>
        private List<string> lineToRecord(string line, char? separator)
        {
            List<string> record = new List<string>();

            if (separator.HasValue)
            {
                char c;
                char? nextc = null;
                char? open = null;
                string l = string.Empty;

                for (int i = 0; i < line.Length; i++)
                {
                    c = line[i];
                    if (i < line.Length - 1)
                        nextc = line[i + 1];
                    else
                        nextc = null;
                    // Separators inside an open quote are kept as field text.
                    if (c == separator && open == null && l != null)
                    {
                        record.Add(l);
                        l = string.Empty;
                        continue;
                    }
                    else if (string.IsNullOrEmpty(l) && open == null)
                    {
                        if (c == '\"' || c == '\'')
                        {
                            open = c;
                            continue;
                        }
                    }
                    else if (c == open && (nextc == separator || nextc == null))
                    {
                        open = null;
                        continue;
                    }
                    l += c;
                }

                record.Add(l);
                return record;
            }
            record.Add(line);
            return record;
        }

        /// <summary>
        /// Decides from the first CheckLinesCount non-empty lines. Header keywords are checked
        /// first, id-like words before phone-like words, so a header of "phone id" yields false.
        /// Otherwise the share of lines whose column passes IsPhoneNumber must reach 10%. For
        /// example, 10 hits in 100 lines checked gives 10% and returns true. Any exception yields
        /// false.
        /// </summary>
        private bool columnContainsPhoneNumbers(int Column, int CheckLinesCount)
        {
            try
            {
                fireLog(DatasourceLogLevel.Trace, string.Format("Determine if column {0} contains phonenumbers in {1} records.", Column, CheckLinesCount));
                var skip = 0;
                // This query is deferred, so Count, First and Skip below each read the file again.
                var linesToCheck = File.ReadLines(_settings.FileName, _encoding).Take(CheckLinesCount).Where(l => !string.IsNullOrEmpty(l));
                var totalLines = linesToCheck.Count();
                if (_settings.FirstLineContainsHeaders == true)
                {
                    skip = 1;
                    //check headerlabel for special phonenumber fields
                    var firstline = linesToCheck.First();
                    var cols = getColumnsFromLine(firstline);
                    if (cols != null)
                    {
                        fireLog(DatasourceLogLevel.Trace, string.Format("Column {0} {1}", Column, cols[Column]));
                        var header = cols[Column].ToLower();

                        if (header.Contains("id") || header.Contains("code") || header.Contains("date") || header.Contains("datum"))
                        {
                            fireLog(DatasourceLogLevel.Trace, "Column probably contains an id or code.");
                            return false;
                        }

                        if (header.Contains("phone") || header.Contains("fax") || header.Contains("mobile") || header.Contains(" number") || header.Contains("telefoon") || header.Contains(" nummer"))
                        {
                            fireLog(DatasourceLogLevel.Trace, "Column most likely contains phonenumbers.");
                            return true;
                        }
                    }
                }

                // The header line is skipped from the hits, but totalLines still includes it.
                var phoneNumberCount = linesToCheck.Skip(skip)
                    .Select(l => getDelimitedDataFromLine(l, _settings.BracketPair))
                    .Where(d => d != null)
                    .Select(e => IsPhoneNumber(e[Column]))
                    .Where(b => b == true).Count();
                var pct = (int)Math.Round((double)(100 * phoneNumberCount) / totalLines);
                fireLog(DatasourceLogLevel.Verbose, string.Format("Column {0}: phonenumbers={1}, lines={2} is {3}%, minimum {4}% .", Column, phoneNumberCount, totalLines, pct, constPhoneNumberMinimumPercentage));
                return pct >= constPhoneNumberMinimumPercentage;
            }
            catch (Exception ex)
            {
                fireLog(DatasourceLogLevel.Warning, string.Format("Exception in columnContainsPhoneNumbers() Column=\"{0}\", CheckLines={1}, message=\"{2}\"", Column, CheckLinesCount, ex.Message));
            }
            return false;
        }

        /// <summary>
        /// True only when the line starts with the start bracket and ends with the end bracket. For
        /// a quote pair, a line made of a single quote character also matches.
        /// </summary>
        private bool lineContainsBracketPair(string Line, BracketPair BracketPair)
        {
            if (!string.IsNullOrEmpty(Line))
            {
                if (Line.StartsWith(BracketPair.StartDelimiter.ToString()))
                {
                    return Line.EndsWith(BracketPair.EndDelimiter.ToString());
                }
                else
                    return false;
            }
            return false;
        }

        private int determineColumnCount()
        {
            return File.ReadLines(_settings.FileName, _encoding).Select(l => getColumnsFromLine(l).Count()).Max();
        }

        /// <summary>
        /// Rebuilds records split over several lines. A line with exactly _columnCount fields is a
        /// record. A line with more is dropped and clears the buffer. A line with 2 up to
        /// _columnCount−1 fields either starts the buffer or is joined to it with a space, and the
        /// join is emitted once it reaches the expected count. A line with at most one field is
        /// only appended to an existing buffer.
        /// </summary>
        protected List<string> getRecordsFromLines(List<string> lines)
        {
            var records = new List<string>();
            // A fragment buffered at the end of the previous portion is joined with this one.
            string buffer = _buffer;

            for (int i = 0; i < lines.Count(); i++)
            {
                var cols = getColumnsFromLine(lines[i]).Count();
                string newline = "";

                if (!string.IsNullOrEmpty(buffer))
                {
                    // Built before the branches so that each branch can use the joined text.
                    newline = string.Format("{0} {1}", buffer, lines[i]);
                }

                if (cols == _columnCount)
                {
                    buffer = "";
                    records.Add(lines[i]);
                }
                else if (cols > _columnCount)
                {
                    //error: linecount to last on row
                    buffer = "";
                }
                else if (cols > 1)
                {
                    if (!string.IsNullOrEmpty(buffer))
                    {
                        var recols = getColumnsFromLine(newline).Count();
                        if (recols == _columnCount)
                        {
                            records.Add(newline);
                            buffer = "";
                        }
                        else if (recols < _columnCount)
                        {
                            buffer = newline;
                        }
                        else
                        {
                            //error: recol greater than columncount
                            buffer = lines[i];
                        }
                    }
                    else buffer = lines[i];
                }
                else
                {
                    if (!string.IsNullOrEmpty(buffer))
                    {
                        buffer = newline;
                    }
                }
            }
            // Saved so a record split across two portions can still be rejoined on the next call.
            _buffer = buffer;
            return records;
        }
    }

    /// <summary>
    /// Start and end characters that wrap a bracketed field; both may be the same character, as
    /// with quotes.
    /// </summary>
    public class BracketPair
    {
        public char StartDelimiter { get; set; }
        public char EndDelimiter { get; set; }
    }

    /// <summary>
    /// Settings passed in and returned as JSON. Null Delimiter and null FirstLineContainsHeaders
    /// mean detect them during initialization.
    /// </summary>
    public class TextFileSettings
    {
        public string FileName { get; set; }

        public char? Delimiter { get; set; }

        /// <summary>
        /// When false, initialization detects the bracket pair and replaces BracketPair.
        /// </summary>
        public bool BracketPairDetectionDisabled { get; set; } = false;

        public BracketPair BracketPair { get; set; }

        public bool? FirstLineContainsHeaders { get; set; }

        /// <summary>
        /// When true, getColumnsFromLine splits without the bracket pair. Header detection may set
        /// it.
        /// </summary>
        public bool HeadersBracketPairDisabled { get; set; } = false;
    }
}
