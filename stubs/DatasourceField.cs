// Stands in for the host application's datasource SDK: only the members that the datasources and
// the example host use.
namespace BravaLor.Datasources.RUS2015
{
    public class DatasourceField
    {
        public string Identifier { get; set; }
        public string FieldLabel { get; set; }
        public DatasourceFieldType FieldType { get; set; }
    }

    public enum DatasourceFieldType
    {
        Default,
        NormalField,
        Phonenumber,
        TelefoonNummerField,
        DoeNummerField
    }
}
