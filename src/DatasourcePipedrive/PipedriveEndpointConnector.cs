/*
 * Adapts PipedriveApi to the endpoint-connector base: it lists the endpoints, prepares one for
 * reading and forwards batched reads. InitializeEndpoint must run first. When the endpoint has no
 * field selector, it fetches the field definitions, selects id, name and every phone-type field,
 * and stores the non-standard phone fields in customFields. Each batch read after that gets those
 * fields' values copied under a bravalor-custom object, keyed by each field's display name.
 */
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace BravaLor.Datasources.Pipedrive.RUS2015
{
    class PipedriveEndpointConnector : EndpointConnectorBase
    {
        private PipedriveApi api;
        private PipedriveApiSettings settings;
        private PipedriveEndpoint endpoint;
        /// <summary>
        /// Maps a custom phone field's key to its display name. It is assigned only inside
        /// autoSelectFieldsForEndpoint, and custom data is added only when it has entries.
        /// </summary>
        private Dictionary<string, string> customFields;

        public PipedriveEndpointConnector(PipedriveApiSettings Settings)
        {
            settings = Settings;
            api = new PipedriveApi(Settings);
        }

        public override IEnumerable<object> Endpoints()
        {
            return PipedriveApi.Endpoints();
        }

        public override void InitializeEndpoint(object Endpoint)
        {
            // The endpoint object is changed in place, so a selector computed here stays on it for
            // later calls.
            endpoint = Endpoint as PipedriveEndpoint;
            if (endpoint.ApiFieldSelector == null)
                endpoint.ApiFieldSelector = autoSelectFieldsForEndpoint(endpoint, api.GetEndpointFields(endpoint));
            api.SetEndpoint(endpoint);
        }

        public override bool IsFinishedReadingEndpoint()
        {
            return api.IsFinishedReadingEndpoint();
        }

        public override IEnumerable<JToken> ReadNextDataFromEndpoint(int Portion)
        {
            var data = api.ReadNextDataFromEndpoint(Portion);
            if (customFields != null && customFields.Count() > 0)
            {
                data = addCustomFieldsAsPhoneNumber(data);
            }
            return data;
        }

        /// <summary>
        /// Changes each token in place and returns the same sequence. A key that is present with a
        /// JSON null value is still copied. Two custom fields with the same display name make
        /// JObject.Add throw.
        /// </summary>
        private IEnumerable<JToken> addCustomFieldsAsPhoneNumber(IEnumerable<JToken> data)
        {
            foreach (var token in data)
            {
                JObject customData = new JObject();
                foreach (var fieldMatch in customFields)
                {
                    JToken value = token[fieldMatch.Key];
                    if (value != null)
                        customData.Add(fieldMatch.Value, value);
                }
                token["bravalor-custom"] = customData;
            }
            return data;
        }

        /// <summary>
        /// Example: field definitions with keys phone and k1, where k1 is a phone-type field named
        /// Mobile, give the selector id, name, phone, k1 and customFields {k1: Mobile}. Any
        /// exception, such as a definition without field_type or a non-array payload, returns null.
        /// The endpoint then requests all fields, and customFields is not replaced.
        /// </summary>
        private string[] autoSelectFieldsForEndpoint(PipedriveEndpoint Endpoint, JToken Fields)
        {
            try
            {
                List<string> selectList = new List<string>();
                switch (Fields.Type)
                {
                    case JTokenType.Array:
                        selectList.Add("id");
                        selectList.Add("name");
                        var phonekeys = Fields
                            .Where(f => f["field_type"].Value<string>() == "phone")
                            .Select(pf => pf["key"].Value<string>())
                            .ToList();
                        customFields = Fields
                            .Where(f => f["field_type"].Value<string>() == "phone"
                                     && f["key"].Value<string>() != "phone")
                            .ToDictionary(p => p["key"].Value<string>(), p => p["name"].Value<string>());
                        selectList.AddRange(phonekeys);
                        break;
                    default:
                        throw new InvalidOperationException(string.Format("Unexpected fields from API, endpoint={0}", Endpoint.Name));
                }
                return selectList.ToArray();
            }
            catch (Exception)
            {
                return null;
            }
        }

    }
}
