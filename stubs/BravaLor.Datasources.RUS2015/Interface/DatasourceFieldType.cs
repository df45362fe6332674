// Stand-in for the BravaLor RUS2015 host's datasource SDK, which cannot be had here: only what src/ calls.
namespace BravaLor.Datasources.RUS2015.Interface
{
    public enum DatasourceFieldType
    {
        Text,
        Label,
        PhoneNumber,
        URI
    }
}
