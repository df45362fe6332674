/*
 * Talks to the Pipedrive REST API over HTTPS. It checks the settings, lists the two supported
 * endpoints, fetches an endpoint's field definitions and pages through an endpoint's records 500
 * at a time. SetEndpoint must be called before ReadNextDataFromEndpoint, because it creates the
 * buffer and resets the paging offset, progress and finished flags that the read loop shares.
 * ReadNextDataFromEndpoint pulls whole pages through apiGetList into the buffer and hands callers
 * slices of the size they asked for. Both request methods build the URL with httpsUriBuilder and
 * add the api_token query value. They return the response's data member or throw
 * InvalidOperationException.
 */
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;

namespace BravaLor.Datasources.Pipedrive.RUS2015
{
    class PipedriveApi : LogBase
    {
        /// <summary>
        /// Prefix for every request path. Its trailing slash lets Path.Combine join it without
        /// adding a separator, so "persons" becomes v1/persons.
        /// </summary>
        private const string constApiPath = "v1/";
        private PipedriveApiSettings settings;
        private PipedriveEndpoint endpoint;
        /// <summary>
        /// Sent as the limit parameter, and also used to detect the last page: any page with fewer
        /// items than this ends downloading.
        /// </summary>
        private const int constApiPageLimit = 500;
        /// <summary>
        /// Offset of the next page to request. It grows by constApiPageLimit after each full page
        /// and is reset by SetEndpoint.
        /// </summary>
        private int start = 0;
        /// <summary>
        /// Running count of records received in array pages for the current endpoint.
        /// </summary>
        private int progress = 0;

        /// <summary>
        /// Records that have been downloaded but not yet returned. Whole pages are appended at the
        /// end and batches are taken from the front.
        /// </summary>
        private List<JToken> unprocessedData;
        /// <summary>
        /// Set once a short page or a non-array payload arrives; after that no more requests are
        /// made for this endpoint.
        /// </summary>
        private bool finishedDownloading;
        /// <summary>
        /// Becomes true only after downloading has finished and the last of the buffer has been
        /// handed out.
        /// </summary>
        private bool finishedReading;

        /// <summary>
        /// Throws ArgumentException when the settings are null, Url is null or empty, or ApiToken
        /// is null. No request is sent here.
        /// </summary>
        public PipedriveApi(PipedriveApiSettings Settings)
        {
            settings = Settings;

            if (settings == null)
            {
                throw new ArgumentException("Invalid Pipedrive connector settings.");
            }

            if (string.IsNullOrEmpty(settings.Url))
            {
                throw new ArgumentException("Please provide a valid Pipedrive domain URL e.g. https://yourdomain.pipedrive.com/");
            }
            if (settings.ApiToken == null)
            {
                throw new ArgumentException("Provide a valid Pipedrive API token.");
            }
        }

        #region public methods

        /// <summary>
        /// Builds new endpoint objects on each call, with ApiFieldSelector left null, so the
        /// connector's field auto-selection runs for them.
        /// </summary>
        public static IEnumerable<PipedriveEndpoint> Endpoints()
        {
            List<PipedriveEndpoint> endpoints = new List<PipedriveEndpoint>();

            endpoints.Add(new PipedriveEndpoint() { Name = "Organizations", ApiRequest = "organizations", ApiFieldsRequest = "organizationFields" });
            endpoints.Add(new PipedriveEndpoint() { Name = "People", ApiRequest = "persons", ApiFieldsRequest = "personFields" });

            return endpoints;
        }

        /// <summary>
        /// Get all fields available for the endpoint
        /// </summary>
        public JToken GetEndpointFields(PipedriveEndpoint Endpoint)
        {
            // Failures come back as InvalidOperationException from apiGetFields.
            return apiGetFields(Endpoint.ApiFieldsRequest);
        }

        /// <summary>
        /// Replacing the buffer drops any records left over from a previous endpoint, and the
        /// paging offset starts again at zero.
        /// </summary>
        public void SetEndpoint(PipedriveEndpoint Endpoint)
        {
            endpoint = Endpoint;
            unprocessedData = new List<JToken>();
            start = 0;
            progress = 0;
            finishedDownloading = false;
            finishedReading = false;
        }

        public bool IsFinishedReadingEndpoint()
        {
            return finishedReading;
        }

        /// <summary>
        /// Returns up to Portion records. It downloads pages only while the buffer holds fewer than
        /// Portion and more pages may exist. Example: an endpoint with 230 records and Portion 100
        /// gets one page of 230. That page ends downloading, and three calls then return 100, 100
        /// and 30, with finishedReading set on the third. Request failures from apiGetList
        /// propagate to the caller.
        /// </summary>
        public IEnumerable<JToken> ReadNextDataFromEndpoint(Int32 Portion)
        {
            while (unprocessedData.Count < Portion && !finishedDownloading)
            {
                List<JToken> data = new List<JToken>();
                var result = apiGetList(endpoint.ApiRequest, start);
                if (result != null)
                {
                    switch (result.Type)
                    {
                        case JTokenType.Array:
                            data.AddRange((JArray)result);
                            progress += result.Count();
                            break;
                        // A data member that is not an array is logged and stops downloading. Data
                        // stays empty, so nothing is added.
                        default:
                            fireLog(DatasourceLogLevel.Error, "Unexpected results from API");
                            finishedDownloading = true;
                            break;
                    }
                }
                // Example with 1200 records: pages arrive at offsets 0, 500 and 1000, and the
                // 200-item page ends the loop. With exactly 1000 records, one extra request is
                // made at offset 1000, and only a reply shorter than 500 stops it.
                if (data.Count() < constApiPageLimit)
                {
                    finishedDownloading = true;
                }
                else
                {
                    start += constApiPageLimit; // Not finisched off download the data....
                }
                unprocessedData.AddRange(data);
            }
            // The batch is capped at Portion. finishedReading is set only when the remaining
            // records fit in this batch and no more pages will come; a remainder exactly equal to
            // Portion also counts.
            int dataToReturn = unprocessedData.Count;
            if (dataToReturn > Portion)
            {
                dataToReturn = Portion;
            }
            else if (finishedDownloading)
            {
                finishedReading = true; // All downloaded and returned
            }
            // GetRange copies into a new list, so removing the records from the buffer afterwards
            // leaves the returned batch intact.
            var returnData = unprocessedData.GetRange(0, dataToReturn);
            unprocessedData.RemoveRange(0, dataToReturn);
            return returnData;
        }
        #endregion

        #region private methods

        /// <summary>
        /// Sends one GET to v1/&lt;ApiRequestFields&gt; with no paging and returns the response's
        /// data member.
        /// </summary>
        private JToken apiGetFields(string ApiRequestFields)
        {
            try
            {
                UriBuilder uriBuilder = httpsUriBuilder(settings.Url);
                // Setting Path replaces any path already present in settings.Url; only the host
                // and port of the URL are kept.
                uriBuilder.Path = Path.Combine(constApiPath, ApiRequestFields);

                // Parsing the existing query keeps any parameters already in settings.Url. The
                // token is encoded when the collection is written back as a string.
                NameValueCollection query = HttpUtility.ParseQueryString(uriBuilder.Query);
                query["api_token"] = settings.ApiToken;
                uriBuilder.Query = query.ToString();

                HttpWebRequest request = jsonWebRequest(uriBuilder.Uri);
                request.Method = "GET";

                // GetResponse throws WebException for HTTP error statuses, which the handler below
                // turns into InvalidOperationException.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                using (var streamReader = new StreamReader(response.GetResponseStream()))
                {
                    string jsonResult = streamReader.ReadToEnd();
                    fireLog(DatasourceLogLevel.Debug, string.Format("Response from json API: \"{0}\"", jsonResult));
                    var result = JToken.Parse(jsonResult);
                    if (result != null)
                    {
                        // The reply counts as successful only when success is true. A successful
                        // reply must also contain data; otherwise the full body goes into the
                        // exception.
                        if (result.Value<bool>("success") == true)
                        {
                            var data = result["data"];
                            if (data != null)
                                return data;
                            throw new InvalidOperationException(string.Format("API response success but doesn't contain data: \"{0}\"", jsonResult));
                        }

                        if (result["error"] != null)
                            throw new InvalidOperationException(string.Format("API response returned an error: \"{0}\"", jsonResult));
                        else
                            throw new InvalidOperationException(string.Format("API response returned an error without errormessage", jsonResult));
                    }
                    throw new InvalidOperationException(string.Format("Unexpected API Response: \"{0}\"", jsonResult));

                };
            }
            catch (WebException we)
            {
                fireLog(DatasourceLogLevel.Error, string.Format("API request failed with message: {0}", we.Message));
                // When the server answered with an error status, its body is read and put into the
                // exception message. Without a response, only the transport message is used.
                HttpWebResponse httpResponse = (HttpWebResponse)we.Response;
                if (httpResponse != null)
                {
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        string jsonResult = streamReader.ReadToEnd();
                        fireLog(DatasourceLogLevel.Error, string.Format("WebException with response from json API: \"{0}\"", jsonResult));
                        throw new InvalidOperationException(string.Format("API request failed : \"{0}\"", jsonResult));
                    }
                }
                else
                {
                    throw new InvalidOperationException(string.Format("API request failed with message: {0}", we.Message));
                }
            }
            catch (Exception e)
            {
                // This also catches the InvalidOperationExceptions thrown inside the try, so
                // callers receive them wrapped again with this prefix. Exceptions thrown from the
                // WebException handler above are not caught here.
                throw new InvalidOperationException(string.Format("API Request failed with exception: {0}", e.Message));
            }
        }

        /// <summary>
        /// Works like apiGetFields, but also asks for one page starting at Start and can narrow the
        /// returned fields using the current endpoint's ApiFieldSelector.
        /// </summary>
        private JToken apiGetList(string ApiRequest, Int32 Start)
        {
            try
            {
                UriBuilder uriBuilder = httpsUriBuilder(settings.Url);
                uriBuilder.Path = Path.Combine(constApiPath, ApiRequest);

                // For performance ask Pipedrive only for the fields we want, do reduce the data transfer and allow server to be more responsive.
                if (endpoint.ApiFieldSelector != null && endpoint.ApiFieldSelector.Count() > 0)
                {
                    // Example: persons with selector id, name, phone gives the path
                    // v1/persons:(id,name,phone).
                    uriBuilder.Path += string.Format(":({0})", string.Join(",", endpoint.ApiFieldSelector));
                }

                NameValueCollection query = HttpUtility.ParseQueryString(uriBuilder.Query);
                query["api_token"] = settings.ApiToken;
                // The start and limit values request the page of constApiPageLimit records
                // beginning at offset Start.
                query["start"] = Start.ToString();
                query["limit"] = constApiPageLimit.ToString();
                uriBuilder.Query = query.ToString();

                HttpWebRequest request = jsonWebRequest(uriBuilder.Uri);
                request.Method = "GET";

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                using (var streamReader = new StreamReader(response.GetResponseStream()))
                {
                    string jsonResult = streamReader.ReadToEnd();
                    fireLog(DatasourceLogLevel.Debug, string.Format("Response from json API: \"{0}\"", jsonResult));
                    var result = JToken.Parse(jsonResult);
                    if (result != null)
                    {
                        if (result.Value<bool>("success") == true)
                        {
                            var data = result["data"];
                            if (data != null)
                                return data;
                            throw new InvalidOperationException(string.Format("API response success but doesn't contain data: \"{0}\"", jsonResult));
                        }

                        if (result["error"] != null)
                            throw new InvalidOperationException(string.Format("API response returned an error: \"{0}\"", jsonResult));
                        else
                            throw new InvalidOperationException(string.Format("API response returned an error without errormessage", jsonResult));
                    }
                    throw new InvalidOperationException(string.Format("Unexpected API Response: \"{0}\"", jsonResult));

                };
            }
            catch (WebException we)
            {
                fireLog(DatasourceLogLevel.Error, string.Format("API request failed with message: {0}", we.Message));
                HttpWebResponse httpResponse = (HttpWebResponse)we.Response;
                if (httpResponse != null)
                {
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        string jsonResult = streamReader.ReadToEnd();
                        fireLog(DatasourceLogLevel.Error, string.Format("WebException with response from json API: \"{0}\"", jsonResult));
                        throw new InvalidOperationException(string.Format("API request failed : \"{0}\"", jsonResult));
                    }
                }
                else
                {
                    throw new InvalidOperationException(string.Format("API request failed with message: {0}", we.Message));
                }
            }
            catch (Exception e)
            {
                throw new InvalidOperationException(string.Format("API Request failed with exception: {0}", e.Message));
            }
        }
        
        /// <summary>
        /// Forces the https scheme whatever scheme Url was given with. The host, port, path and
        /// query parsed from Url are kept.
        /// </summary>
        private UriBuilder httpsUriBuilder(string Url) {
            UriBuilder uriBuilder = new UriBuilder(Url);
            uriBuilder.Scheme = "https";
            return uriBuilder;
        }

        /// <summary>
        /// Sets the JSON Accept and ContentType headers. Neither caller sends a request body.
        /// </summary>
        private HttpWebRequest jsonWebRequest(Uri Uri)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Uri);
            request.Accept = "application/json ";
            request.ContentType = "application/json ";

            return request;
        }

        #endregion
    }
}
