// Example host: does the host application's part. It creates a datasource of the library by its
// class name, as the host loads a plug-in, and drives it through IDatasource only.
using BravaLor.Datasources.BriritiaExporter.RUS2015;
using BravaLor.Datasources.RUS2015.Interface;
using Newtonsoft.Json;
using System;
using System.Linq;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <DatasourceClassName> '<settings JSON>'");
    return 1;
}

try
{
    var type = typeof(TextFileDatasource).Assembly.GetTypes()
        .FirstOrDefault(t => t.Name == args[0] && typeof(IDatasource).IsAssignableFrom(t))
        ?? throw new ArgumentException(string.Format("No datasource class \"{0}\".", args[0]));
    var datasource = (IDatasource)Activator.CreateInstance(type);
    datasource.Log += (level, message) => Console.Error.WriteLine("[{0}] {1}", level, message);
    datasource.ProgressInfo += (message, current, total) => Console.Error.WriteLine("{0}: {1} of {2}", message, current, total);

    Console.WriteLine(datasource.Initialize(args[1], true));
    foreach (var field in datasource.AutoCreateFields())
        Console.WriteLine("{0}\t{1}\t{2}", field.Identifier, field.FieldLabel, field.FieldType);
    datasource.PrepareForRead();
    Console.WriteLine(datasource.GetTotalRecords());
    while (!datasource.FinishedReading)
        foreach (var record in datasource.ReadNextData(100))
            Console.WriteLine(JsonConvert.SerializeObject(record));
    datasource.Close();
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine("error: " + ex.Message);
    return 1;
}
