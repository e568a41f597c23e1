/*
 * Tests drive TextFileDatasource through IDatasource on small files written into a fresh temp
 * folder, covering format detection, field labels and phone typing, reading in portions with logs
 * and progress, encodings and delimiters inside quotes. settingsFor writes the content and builds
 * {"FileName": path}, initialize hands that to a new datasource, and readAll runs
 * AutoCreateFields, PrepareForRead and then ReadNextData until FinishedReading. detect reads the
 * settings back from the JSON that Initialize returns.
 */
using BravaLor.Datasources.BriritiaExporter.RUS2015;
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Interface;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

public class TextFileDatasourceTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own unique folder, which Dispose deletes recursively with every
    /// file in it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private string settingsFor(string content, Encoding encoding = null)
    {
        var path = Path.Combine(_folder, Path.GetRandomFileName());
        // UTF-8 without a byte-order mark is the default, so a file has a mark only when a test
        // passes an encoding that writes one.
        File.WriteAllText(path, content, encoding ?? new UTF8Encoding(false));
        return JsonConvert.SerializeObject(new { FileName = path });
    }

    private IDatasource initialize(string content, Encoding encoding = null)
    {
        IDatasource datasource = new TextFileDatasource();
        datasource.Initialize(settingsFor(content, encoding), true);
        return datasource;
    }

    private static TextFileSettings detect(string settings) =>
        JsonConvert.DeserializeObject<TextFileSettings>(new TextFileDatasource().Initialize(settings, true));

    private static List<Dictionary<string, object>> readAll(IDatasource datasource, int portion = 100)
    {
        datasource.AutoCreateFields();
        datasource.PrepareForRead();
        var records = new List<Dictionary<string, object>>();
        // Calls are capped at ten, so a datasource that never sets FinishedReading fails the
        // assert below instead of looping forever.
        for (int call = 0; call < 10 && !datasource.FinishedReading; call++)
            records.AddRange(datasource.ReadNextData(portion).Cast<Dictionary<string, object>>());
        Assert.True(datasource.FinishedReading);
        return records;
    }

    [Fact]
    public void Initialize_ReturnsDetectedSettings()
    {
        // Both the header and the data lines are quoted and separated by ';'.
        var settings = detect(settingsFor("\"Name\";\"City\"\n\"Jan\";\"Delft\"\n\"Piet\";\"Gouda\"\n"));
        Assert.Equal('"', settings.BracketPair.StartDelimiter);
        Assert.Equal('"', settings.BracketPair.EndDelimiter);
        Assert.Equal(';', settings.Delimiter);
        Assert.True(settings.FirstLineContainsHeaders);
    }

    [Theory]
    [InlineData("null", typeof(ArgumentException))]
    [InlineData("{}", typeof(ArgumentNullException))]
    [InlineData("{\"FileName\":\"no-such-file.csv\"}", typeof(ArgumentException))]
    public void Initialize_RefusesBadSettings(string settings, Type exception)
    {
        IDatasource datasource = new TextFileDatasource();
        // With "{}" FileName is null, which gives ArgumentNullException, while a missing file and
        // the "null" settings give ArgumentException.
        Assert.Throws(exception, () => datasource.Initialize(settings, true));
    }

    [Fact]
    public void AutoCreateFields_TakesHeaderLabelsAndTypesPhoneColumnsByName()
    {
        // The Phone column holds only "unknown" yet is typed Phonenumber, while Customer id holds
        // numbers and stays Default, so with a header the type follows the label.
        var fields = initialize("Name,Phone,Customer id\nJan,unknown,0612345678\nPiet,unknown,0201234567\n").AutoCreateFields();
        Assert.Equal(new[] { "Name", "Phone", "Customer id" }, fields.Select(f => f.FieldLabel));
        Assert.Equal(new[] { DatasourceFieldType.Default, DatasourceFieldType.Phonenumber, DatasourceFieldType.Default }, fields.Select(f => f.FieldType));
    }

    [Fact]
    public void AutoCreateFields_WithoutHeaderNamesColumnsAndTypesPhoneColumnsByValue()
    {
        // Labels are "Column" plus a three-digit index, and "06 12345678" counts as a phone value
        // because it has 10 digits once the space is dropped.
        var fields = initialize("Jan,0201234567\nPiet,06 12345678\n").AutoCreateFields();
        Assert.Equal(new[] { "Column000", "Column001" }, fields.Select(f => f.FieldLabel));
        Assert.Equal(new[] { DatasourceFieldType.Default, DatasourceFieldType.Phonenumber }, fields.Select(f => f.FieldType));
    }

    [Fact]
    public void ReadNextData_ReadsRecordsInPortionsAndReportsToTheHost()
    {
        // The header is followed by four records, of which record 2 has a quoted Street spanning a
        // line break, and record 3 has five fields against the header's four.
        var datasource = initialize("Id,Name,Street,Phone\n1,Jan,Kerkstraat 1,0201234567\n2,Piet,\"Lange\nHaven 2\",0612345678\n3,Klaas,Markt 3,0101234567,extra\n4,Anna,Dorpsweg 4,0301234567\n");
        var logs = new List<string>();
        var progress = new List<(int, int)>();
        datasource.Log += (level, message) => logs.Add(message);
        datasource.ProgressInfo += (message, current, total) => progress.Add((current, total));

        var records = readAll(datasource, 2); // the split record falls across two portions

        // The count is 5, one fewer than the file's six physical lines, while every progress
        // report below uses 6 as its total.
        Assert.Equal(5, datasource.GetTotalRecords());
        // Record 3, with its extra field, is left out.
        Assert.Equal(new[] { "1", "2", "4" }, records.Select(r => r["0"]));
        // The line break inside the quotes comes back as a space.
        Assert.Equal("Lange Haven 2", records[1]["2"]);
        Assert.Contains("First line contains header, skipped", logs);
        // Four reports are made, and the last two are both (6, 6).
        Assert.Equal(new[] { (3, 6), (5, 6), (6, 6), (6, 6) }, progress);
    }

    [Theory]
    [InlineData("Name;City\nJan;Liège\n", "utf-8")] // with its byte-order mark
    [InlineData("Name;City\nJan;Liège\n", null)] // UTF-8 without one
    [InlineData("+/v8-Name;City\nJan;Li+AOg-ge\n", "us-ascii")] // UTF-7, which the reader itself does not detect
    public void ReadNextData_KeepsTextInItsEncoding(string content, string encoding)
    {
        // Encoding "utf-8" writes a byte-order mark, while "us-ascii" writes the UTF-7 text byte
        // for byte, signature included, and in each case the header is skipped, leaving one
        // record.
        var records = readAll(initialize(content, encoding == null ? null : Encoding.GetEncoding(encoding)));
        Assert.Equal("Liège", records.Single()["1"]);
    }

    [Theory]
    [InlineData("Name,City\nJan,\"Delft, Centrum\"\n")]
    [InlineData("(Name),(City)\n(Jan),(Delft, Centrum)\n")]
    [InlineData("Name,City,Nr,Note\n\"Jan\",\"Delft, Centrum\",7,\"x\"\n")] // quoted and unquoted fields in one row
    public void ReadNextData_KeepsTheDelimiterInsideQuotesOrBrackets(string content)
    {
        // The cases use double quotes, a parenthesis bracket pair, and quoted fields mixed with an
        // unquoted number.
        Assert.Equal("Delft, Centrum", readAll(initialize(content)).Single()["1"]);
    }

    [Theory]
    [InlineData("a\tb,c\nd\te,f\n", '\t')] // tab is tried before comma
    [InlineData("a,b;c\nd;e\nf;g\n", ';')] // comma on fewer than half of the lines
    [InlineData("a b\nc d\n", ',')] // none found
    public void Initialize_DetectsTheFirstDelimiterOnHalfTheLines(string content, char delimiter)
    {
        // Only Initialize runs here, and the delimiter is read from the settings it returns.
        Assert.Equal(delimiter, detect(settingsFor(content)).Delimiter);
    }
}
