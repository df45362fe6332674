// Stand-in for the BravaLor RUS2015 host's datasource SDK, which cannot be had here: only what src/ calls,
// and the public calls through which a host drives the datasource.
using BravaLor.Datasources.RUS2015.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace BravaLor.Datasources.RUS2015.Support
{
    public abstract class SimpleEndpointConnectorDatasourceBase
    {
        private EndpointConnectorBase connector;

        public IEnumerable<DatasourceField> GetFields()
        {
            return DatasourceAutoCreateFields();
        }

        /// <summary>
        /// The datasource's info, as JSON
        /// </summary>
        public string GetInfo(string JsonDatasourceGetInfoRequest)
        {
            return JsonConvert.SerializeObject(DatasourceGetInfo(JsonDatasourceGetInfoRequest));
        }

        public string Initialize(string JsonDatasourceSettings, bool FullImport)
        {
            return DatasourceInitialize(JsonDatasourceSettings, FullImport);
        }

        /// <summary>
        /// Reads every endpoint of the connector, Portion items at a time, and hands back its records
        /// </summary>
        public IEnumerable<object> ReadRecords(int Portion)
        {
            foreach (var endpoint in connector.Endpoints())
            {
                connector.InitializeEndpoint(endpoint);
                while (!connector.IsFinishedReadingEndpoint())
                {
                    foreach (var record in ProcessEndpointData(connector.ReadNextDataFromEndpoint(Portion), endpoint))
                        yield return record;
                }
            }
        }

        protected void InitializeConnector(EndpointConnectorBase Connector)
        {
            connector = Connector;
        }

        protected abstract IEnumerable<DatasourceField> DatasourceAutoCreateFields();
        protected abstract object DatasourceGetInfo(string JsonDatasourceGetInfoRequest);
        protected abstract string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport);
        protected abstract IEnumerable<object> ProcessEndpointData(IEnumerable<JToken> Data, object Endpoint);
    }
}
