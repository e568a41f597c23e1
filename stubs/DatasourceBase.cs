// Stands in for the host application's datasource SDK: the base class a datasource derives from.
using System;
using System.Collections.Generic;
using System.Linq;
using BravaLor.Datasources.RUS2015.Interface;

namespace BravaLor.Datasources.RUS2015.Support
{
    public enum DatasourceLogLevel
    {
        Trace,
        Verbose,
        Debug,
        Info,
        Warning,
        Error
    }

    public abstract class DatasourceBase : IDatasource
    {
        public event Action<DatasourceLogLevel, string> Log;
        public event Action<string, int, int> ProgressInfo;

        public bool FinishedReading { get; protected set; }
        public IEnumerable<DatasourceField> DatasourceFields { get; set; }

        public object GetInfo(string JsonDatasourceGetInfoRequest) => DatasourceGetInfo(JsonDatasourceGetInfoRequest);

        public string Initialize(string JsonDatasourceSettings, bool FullImport) => DatasourceInitialize(JsonDatasourceSettings, FullImport);

        public IEnumerable<DatasourceField> AutoCreateFields() => DatasourceFields = DatasourceAutoCreateFields();

        public void PrepareForPreview(int PreviewSize) => DatasourcePrepareForPreview(PreviewSize);

        public void PrepareForRead()
        {
            FinishedReading = false;
            DatasourcePrepareForRead();
        }

        public int GetTotalRecords() => DatasourceGetTotalRecords();

        public IEnumerable<object> ReadNextData(int Portion) => DatasourceReadNextData(Portion);

        public void Close() => DatasourceFinalize();

        protected abstract object DatasourceGetInfo(string JsonDatasourceGetInfoRequest);
        protected abstract string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport);
        protected abstract IEnumerable<DatasourceField> DatasourceAutoCreateFields();
        protected abstract void DatasourcePrepareForPreview(int PreviewSize);
        protected abstract void DatasourcePrepareForRead();
        protected abstract int DatasourceGetTotalRecords();
        protected abstract IEnumerable<object> DatasourceReadNextData(int Portion);
        protected abstract void DatasourceFinalize();

        protected void fireLog(DatasourceLogLevel level, string message) => Log?.Invoke(level, message);

        protected void fireProgressInfo(string message, int current, int total) => ProgressInfo?.Invoke(message, current, total);

        // A phone number is 10 to 15 digits once spaces, '-', '(', ')', '/', '.' and one leading
        // '+' are left out, and nothing else.
        protected static bool IsPhoneNumber(string value)
        {
            var digits = new string((value ?? "").Where(c => " -()/.".IndexOf(c) < 0).ToArray());
            if (digits.StartsWith("+"))
                digits = digits.Substring(1);
            return digits.Length >= 10 && digits.Length <= 15 && digits.All(char.IsAsciiDigit);
        }
    }
}
