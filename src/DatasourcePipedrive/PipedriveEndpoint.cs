/*
 * Describes one endpoint: its name, the list and field resources, and an optional field selection.
 */
using System;

namespace BravaLor.Datasources.Pipedrive.RUS2015
{
    class PipedriveEndpoint
    {
        public string Name { get; set; }
        public String ApiRequest { get; set; }
        public string ApiFieldsRequest { get; set; }
        public String[] ApiFieldSelector { get; set; }
    }
}
