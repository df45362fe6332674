/*
 * Exposes Pipedrive organizations and people as a simple datasource of phone-number records.
 * DatasourceInitialize deserializes the URL and token and passes a PipedriveEndpointConnector to
 * the base class. ProcessEndpointData turns each batch of entities into one record per labelled
 * phone entry and one per custom phone value, and keeps only records that have a number. Each
 * record carries the entity id, name, phone label, type and a link to the entity's page built from
 * the settings URL. The record property names match the field identifiers declared in
 * DatasourceAutoCreateFields.
 */
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace BravaLor.Datasources.Pipedrive.RUS2015
{
    public class PipedriveSimpleDatasource : SimpleEndpointConnectorDatasourceBase
    {
        private PipedriveApiSettings settings;

        /// <summary>
        /// Declares six fields. Their identifiers equal the public property names of
        /// PipedriveSimplePhoneRecord.
        /// </summary>
        protected override IEnumerable<DatasourceField> DatasourceAutoCreateFields()
        {
            List<DatasourceField> fields = new List<DatasourceField>();
            fields.Add(new DatasourceField() { Identifier = "Identifier", FieldLabel = "Identifier", FieldType = DatasourceFieldType.Text });
            fields.Add(new DatasourceField() { Identifier = "DisplayName", FieldLabel = "DisplayName", FieldType = DatasourceFieldType.Label });
            fields.Add(new DatasourceField() { Identifier = "PhoneNumber", FieldLabel = "PhoneNumber", FieldType = DatasourceFieldType.PhoneNumber});
            fields.Add(new DatasourceField() { Identifier = "PhoneLabel", FieldLabel = "PhoneLabel", FieldType = DatasourceFieldType.Text});
            fields.Add(new DatasourceField() { Identifier = "Type", FieldLabel = "Type", FieldType = DatasourceFieldType.Text });
            fields.Add(new DatasourceField() { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = DatasourceFieldType.URI });

            return fields;
        }

        protected override object DatasourceGetInfo(string JsonDatasourceGetInfoRequest)
        {
            // Returns the endpoint list whatever the request contains.
            return PipedriveApi.Endpoints();
        }

        protected override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport)
        {
            // A JSON literal null deserializes to null and is rejected here. A missing Url or
            // token is rejected by the PipedriveApi constructor, which runs when the connector is
            // created. The settings JSON is returned unchanged.
            settings = JsonConvert.DeserializeObject<PipedriveApiSettings>(JsonDatasourceSettings);
            if (settings == null)
            {
                throw new ArgumentException("Invalid Pipedrive Simple Datasource settings.");
            }
            InitializeConnector(new PipedriveEndpointConnector(settings));
            return JsonDatasourceSettings;
        }

        protected override IEnumerable<object> ProcessEndpointData(IEnumerable<JToken> Data, object Endpoint)
        {
            List<object> records = new List<object>();
            // Endpoint names other than the two cases below fall through to an empty result.
            PipedriveEndpoint endpoint = Endpoint as PipedriveEndpoint;

            switch (endpoint.Name)
            {
                case "Organizations":
                    foreach (var d in Data)
                    {
                        // add phone numbers
                        var phones = d["phone"];
                        // Each element of the entity's phone array becomes a record, with
                        // PhoneNumber taken from its value. Elements with no label property are
                        // skipped.
                        if (phones != null)
                        {
                            foreach (var p in phones)
                            {
                                if (p["label"] != null)
                                {
                                    var data = new PipedriveOrganizationPhoneRecord(d, p, settings.Url);
                                    if (isValid(data))
                                        records.Add(data);
                                }
                            }
                        }

                        // add supported custom numbers as specified online and discoved as custom fields
                        var customPhones = d["bravalor-custom"];
                        // This object is added by the connector. Each property name is a custom
                        // field's display name and becomes PhoneLabel, and each value is the
                        // number. A JSON null value gives a null number, which isValid drops.
                        if (customPhones != null)
                        {
                            foreach (var c in (customPhones as JObject))
                            {
                                // Example: a property Mobile whose value is a number string gives
                                // an Organization record labelled Mobile with that number.
                                var data = new PipedriveOrganizationCustomPhoneRecord(d, c.Key, c.Value.Value<string>(), settings.Url);
                                if (isValid(data))
                                    records.Add(data);

                            }

                        }
                    }
                    break;
                case "People":
                    foreach (var d in Data)
                    {
                        // add phone numbers
                        var phones = d["phone"];
                        if (phones != null)
                        {
                            foreach (var p in phones)
                            {
                                if (p["label"] != null)
                                {
                                    var data = new PipedrivePersonPhoneRecord(d, p, settings.Url);
                                    if (isValid(data))
                                        records.Add(data);
                                }
                            }
                        }

                        // add dynamically discovered phone fields
                        var customPhones = d["bravalor-custom"];
                        if (customPhones != null)
                        {
                            foreach (var c in (customPhones as JObject))
                            {
                                // Same mapping as for organizations, but the record's Type is
                                // Person and its page link uses the person path.
                                var data = new PipedrivePersonCustomPhoneRecord(d, c.Key, c.Value.Value<string>(), settings.Url);
                                if (isValid(data))
                                    records.Add(data);
                            }
                        }
                    }
                    break;
                default:
                    break;
            }
            return records;
        }

        /// <summary>
        /// Keeps only records whose PhoneNumber is neither null nor empty.
        /// </summary>
        private bool isValid(PipedriveSimplePhoneRecord record)
        {
            return !string.IsNullOrEmpty(record.PhoneNumber);
        }

        #region Helper class
        /// <summary>
        /// The base constructor reads the entity id and builds PopUpUri. PopUpUri is the settings
        /// URL with its path replaced by the formatted Path. Example: id 42 with "/person/{0}"
        /// gives the path /person/42, and a missing id gives /person/. Unlike PipedriveApi, the
        /// scheme given in Url is kept.
        /// </summary>
        private class PipedriveSimplePhoneRecord
        {
            /// <summary>
            /// Stays null when the entity has no id property.
            /// </summary>
            private readonly string identifier;
            public string Identifier
            {
                get
                {
                    return identifier;
                }
            }

            private readonly string url;

            public PipedriveSimplePhoneRecord(JToken Entity, string Url, string Path)
            {
                url = Url;
                var id = Entity["id"];
                if (id != null)
                {
                    this.identifier = id.ToString();
                };
                UriBuilder uriBuilder = new UriBuilder(Url);
                uriBuilder.Path = string.Format(Path, this.Identifier);
                this.PopUpUri = uriBuilder.Uri.ToString();
            }
            public string PhoneLabel { get; set; }
            public string PhoneNumber { get; set; }
            public string DisplayName { get; set; }
            public string Type { get; set; }
            public string PopUpUri { get; set; }
        }

        /// <summary>
        /// Takes the label and value from one element of the person's phone array and the display
        /// name from the person's name.
        /// </summary>
        private class PipedrivePersonPhoneRecord : PipedriveSimplePhoneRecord
        {
            public PipedrivePersonPhoneRecord(JToken Person, JToken Phonenumber, string Url) : base(Person, Url, "/person/{0}")
            {
                var label = Phonenumber["label"];
                if (label != null)
                    PhoneLabel = label.ToString();

                var value = Phonenumber["value"];
                if (value != null)
                    PhoneNumber = value.ToString();

                var name = Person["name"];
                if (name != null)
                    DisplayName = name.ToString();

                Type = "Person";
            }
        }

        private class PipedrivePersonCustomPhoneRecord : PipedriveSimplePhoneRecord
        {
            /// <summary>
            /// The label and number are passed in directly, taken from one bravalor-custom
            /// property.
            /// </summary>
            public PipedrivePersonCustomPhoneRecord(JToken Person, string PhoneLabel, string Phonenumber, string Url) : base(Person, Url, "/person/{0}")
            {
                this.PhoneLabel = PhoneLabel;

                PhoneNumber = Phonenumber;

                var name = Person["name"];
                if (name != null)
                    DisplayName = name.ToString();

                Type = "Person";
            }
        }

        private class PipedriveOrganizationPhoneRecord : PipedriveSimplePhoneRecord
        {
            /// <summary>
            /// Takes the label and value from one element of the organization's phone array, and
            /// the display name from its name.
            /// </summary>
            public PipedriveOrganizationPhoneRecord(JToken Organization, JToken Phonenumber, string Url) : base(Organization, Url, "/organization/{0}")
            {
                var label = Phonenumber["label"];
                if (label != null)
                    PhoneLabel = label.ToString();

                var value = Phonenumber["value"];
                if (value != null)
                    PhoneNumber = value.ToString();

                var name = Organization["name"];
                if (name != null)
                    DisplayName = name.ToString();

                Type = "Organization";
            }
        }

        private class PipedriveOrganizationCustomPhoneRecord : PipedriveSimplePhoneRecord
        {
            /// <summary>
            /// The label and number come directly from one bravalor-custom property of the
            /// organization.
            /// </summary>
            public PipedriveOrganizationCustomPhoneRecord(JToken Organization, string PhoneLabel, string Phonenumber, string Url) : base(Organization, Url, "/organization/{0}")
            {
                this.PhoneLabel = PhoneLabel;

                PhoneNumber = Phonenumber;

                var name = Organization["name"];
                if (name != null)
                    DisplayName = name.ToString();

                Type = "Organization";
            }
        }
        #endregion
    }
}
