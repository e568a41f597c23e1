/*
 * Tests drive BriritiaExporterDatasource only through IDatasource, covering field creation without
 * any Initialize, refused settings, a missing exporter and an exporter file that is present but
 * unsigned. Settings point BriritiaFolder at the temp directory, and the exporter file is written
 * or deleted at one fixed path beside the library's assembly. xUnit builds a new instance for each
 * test and disposes it afterwards, so each test ends by deleting that file.
 */
using BravaLor.Datasources.BriritiaExporter.RUS2015;
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

// The exporter is looked for next to the library, so the tests that put a file there share this
// class and remove it afterwards.
public class BriritiaExporterDatasourceTests : IDisposable
{
    /// <summary>
    /// The exporter's directory is taken from Assembly.Location, so the path follows wherever the
    /// test run loads the library from.
    /// </summary>
    private static readonly string exporterPath = Path.Combine(Path.GetDirectoryName(typeof(BriritiaExporterDatasource).Assembly.Location), "briritiaexporter.exe");
    /// <summary>
    /// This serializes to {"BriritiaFolder": "&lt;temp path&gt;"}.
    /// </summary>
    private static readonly string folderSettings = JsonConvert.SerializeObject(new { BriritiaFolder = Path.GetTempPath() });

    /// <summary>
    /// File.Delete does not throw when the file is absent, so tests that never write the exporter
    /// dispose without error.
    /// </summary>
    public void Dispose() => File.Delete(exporterPath);

    [Fact]
    public void AutoCreateFields_GivesTheExportersFixedFieldsAndNoRecordCount()
    {
        IDatasource datasource = new BriritiaExporterDatasource();
        var fields = datasource.AutoCreateFields().ToList();
        // Identifiers are the strings "0" to "42" in order, and AutoCreateFields gives them
        // without Initialize having run.
        Assert.Equal(Enumerable.Range(0, 43).Select(i => i.ToString()), fields.Select(f => f.Identifier));
        Assert.Equal(DatasourceFieldType.DoeNummerField, fields.Single(f => f.FieldLabel == "naam").FieldType);
        // Exactly these three labels, in this order, carry the phone-number type.
        Assert.Equal(new[] { "telefoon_thuis", "telefoon_werk", "telefoon_mobiel" },
            fields.Where(f => f.FieldType == DatasourceFieldType.TelefoonNummerField).Select(f => f.FieldLabel));
        // GetTotalRecords also answers before Initialize, giving -1.
        Assert.Equal(-1, datasource.GetTotalRecords());
    }

    [Theory]
    [InlineData("null")]
    [InlineData("{}")]
    public void Initialize_WithoutBriritiaFolderIsRefused(string settings)
    {
        IDatasource datasource = new BriritiaExporterDatasource();
        // The string "null" deserializes to no settings at all, while "{}" gives settings without
        // BriritiaFolder, and both are refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => datasource.Initialize(settings, true));
    }

    [Fact]
    public void Initialize_WithoutExporterNamesItsPath()
    {
        // Deleting first makes the outcome independent of whichever test ran before.
        File.Delete(exporterPath);
        IDatasource datasource = new BriritiaExporterDatasource();
        // The error message must contain the full expected exporter path.
        var error = Assert.Throws<InvalidOperationException>(() => datasource.Initialize(folderSettings, true));
        Assert.Contains(exporterPath, error.Message);
    }

    [Fact]
    public void Initialize_RefusesAnUnsignedExporter()
    {
        // The exporter file exists here but is plain text, so it carries no signature.
        File.WriteAllText(exporterPath, "not signed");
        IDatasource datasource = new BriritiaExporterDatasource();
        var errors = new List<string>();
        // Subscribing before Initialize catches the messages logged during it, and only
        // Error-level ones are kept.
        datasource.Log += (level, message) => { if (level == DatasourceLogLevel.Error) errors.Add(message); };
        Assert.Throws<InvalidOperationException>(() => datasource.Initialize(folderSettings, true));
        // Besides the exception, exactly one error is logged.
        Assert.Single(errors);
    }
}
