/*
 * Each test starts the local Pipedrive server in-process on a free loopback port, gives the
 * datasource its URL and a token, and reads all records through ReadRecords, checking phone
 * records, paging and an API error.
 */
using BravaLor.Datasources.Pipedrive.RUS2015;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using Xunit;

namespace DatasourcePipedrive.Tests
{
    /// <summary>
    /// Imports through the datasource from the Pipedrive stand-in (stubs/PipedriveServer), started in-process
    /// </summary>
    public class PipedriveImportTests
    {
        /// <summary>
        /// The server in import is always started with this token, so only the ApiToken written
        /// into the settings varies between tests.
        /// </summary>
        private const string token = "test-token";
        private static readonly string accountFile = Path.Combine(AppContext.BaseDirectory, "data.json");

        /// <summary>
        /// ServicePointManager's callback is process-wide, so setting it once before any test of
        /// the class runs covers every request; a certificate with errors passes only for an
        /// HttpWebRequest to a loopback URI.
        /// </summary>
        static PipedriveImportTests()
        {
            // the stand-in's certificate is self-signed: accept it on loopback addresses only
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                errors == SslPolicyErrors.None || (sender as HttpWebRequest)?.RequestUri.IsLoopback == true;
        }

        [Fact]
        public void ImportsThePhoneNumbersOfOrganizationsAndPeople()
        {
            var records = import(accountFile, token, 100, out string url);

            // One record per phone: organizations come before people, and each PopUpUri is the
            // server URL plus organization/ or person/ and the id.
            Assert.Equal(new[]
            {
                "1|Acme Trading|+31 20 123 4567|work|Organization|" + url + "organization/1",
                "1|Acme Trading|+31 20 765 4321|Switchboard|Organization|" + url + "organization/1",
                "3|Initech|+1 555 0100|other|Organization|" + url + "organization/3",
                "1|Jan Jansen|+31 6 1234 5678|work|Person|" + url + "person/1",
                "1|Jan Jansen|+31 6 8765 4321|mobile|Person|" + url + "person/1",
                "1|Jan Jansen|+31 6 5555 0000|Private mobile|Person|" + url + "person/1",
                "2|Mary Smith|+44 20 7946 0000|home|Person|" + url + "person/2",
            }, records.Select(r => string.Join("|", r["Identifier"], r["DisplayName"], r["PhoneNumber"], r["PhoneLabel"], r["Type"], r["PopUpUri"])));
        }

        [Fact]
        public void DownloadsEveryPageOfALargeAccount()
        {
            // 1201 people read 200 at a time make six full portions and a seventh of one; the
            // assertion checks that every id arrives, in order, with none repeated.
            var people = Enumerable.Range(1, 1201).Select(id => new JObject
            {
                ["id"] = id,
                ["name"] = "Person " + id,
                ["phone"] = new JArray(new JObject { ["label"] = "work", ["value"] = "+31 6 " + id }),
            });
            var account = new JObject
            {
                ["organizationFields"] = new JArray(),
                ["personFields"] = new JArray(new JObject { ["key"] = "phone", ["name"] = "Phone", ["field_type"] = "phone" }),
                ["organizations"] = new JArray(),
                ["persons"] = new JArray(people),
            };
            string dataFile = Path.GetTempFileName();
            File.WriteAllText(dataFile, account.ToString());

            var records = import(dataFile, token, 200, out _);
            File.Delete(dataFile);

            Assert.Equal(Enumerable.Range(1, 1201).Select(id => id.ToString()), records.Select(r => (string)r["Identifier"]));
        }

        [Fact]
        public void AWrongTokenEndsInTheApiError()
        {
            // The server answers a wrong token with 401 and this error text; the datasource is
            // expected to throw it as an InvalidOperationException.
            var e = Assert.Throws<InvalidOperationException>(() => import(accountFile, "wrong-token", 100, out _));
            Assert.Contains("You need to be authorized to make this request.", e.Message);
        }

        private static List<JObject> import(string DataFile, string ApiToken, int Portion, out string Url)
        {
            // Port 0 makes the OS pick a free loopback port; the listener is stopped again so that
            // the server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Url = string.Format("https://localhost:{0}/", port);
            using (PipedriveServer.PipedriveServer.Start(DataFile, token, port))
            {
                var datasource = new PipedriveSimpleDatasource();
                datasource.Initialize(JsonConvert.SerializeObject(new { Url, ApiToken }), true);
                // ReadRecords is read lazily, so ToList must pull every record before the using
                // block disposes the app and the server stops.
                return datasource.ReadRecords(Portion).Select(JObject.FromObject).ToList();
            }
        }
    }
}
