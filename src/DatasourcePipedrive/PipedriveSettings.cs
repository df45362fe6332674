/*
 * Holds the Pipedrive domain URL and the API token, read from JSON.
 */
namespace BravaLor.Datasources.Pipedrive.RUS2015
{
    class PipedriveApiSettings
    {
        public string Url { get; set; }
        public string ApiToken { get; set; }
    }
}
