// Stands in for the host application's datasource SDK: what the host calls on a datasource.
using System;
using System.Collections.Generic;
using BravaLor.Datasources.RUS2015.Support;

namespace BravaLor.Datasources.RUS2015.Interface
{
    public interface IDatasource
    {
        event Action<DatasourceLogLevel, string> Log;
        event Action<string, int, int> ProgressInfo;

        bool FinishedReading { get; }
        IEnumerable<DatasourceField> DatasourceFields { get; set; }

        object GetInfo(string JsonDatasourceGetInfoRequest);
        string Initialize(string JsonDatasourceSettings, bool FullImport);
        IEnumerable<DatasourceField> AutoCreateFields();
        void PrepareForPreview(int PreviewSize);
        void PrepareForRead();
        int GetTotalRecords();
        IEnumerable<object> ReadNextData(int Portion);
        void Close();
    }
}
