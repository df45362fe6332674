// Stand-in for the Pipedrive REST API (v1), which cannot be reached here. Serves the account in a JSON data file
// (keys organizationFields, personFields, organizations, persons) over HTTPS on localhost, with a self-signed
// certificate made at start: GET /v1/{resource}[:(field,...)]?api_token=T&start=N&limit=M.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace PipedriveServer
{
    /// <summary>
    /// Start parses the data file once and sends every request to answer, which checks the token,
    /// splits the resource and field list from the path, pages that array and writes it through
    /// reply.
    /// </summary>
    public static class PipedriveServer
    {
        public static async Task Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: dotnet run --project stubs/PipedriveServer -- <data file> <api token> <port>");
                Environment.Exit(2);
            }
            await Start(args[0], args[1], int.Parse(args[2])).WaitForShutdownAsync();
        }

        /// <summary>
        /// Starts serving the account in DataFile on https://localhost:Port/, for the token ApiToken
        /// </summary>
        public static WebApplication Start(string DataFile, string ApiToken, int Port)
        {
            var account = JObject.Parse(File.ReadAllText(DataFile));
            var certificate = selfSignedCertificate();
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(Port, listen => listen.UseHttps(certificate)));
            var app = builder.Build();
            app.Run(context => answer(context, account, ApiToken));
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        private static Task answer(HttpContext Context, JObject Account, string ApiToken)
        {
            var query = Context.Request.Query;
            if (query["api_token"] != ApiToken)
                return reply(Context, 401, new JObject { ["success"] = false, ["error"] = "You need to be authorized to make this request." });

            // "/v1/persons:(id,name,phone)": the resource, and the only fields to keep
            string path = Context.Request.Path.Value;
            string resource = path.StartsWith("/v1/") ? path.Substring(4) : "";
            string[] selector = null;
            int colon = resource.IndexOf(":(");
            if (colon >= 0 && resource.EndsWith(")"))
            {
                selector = resource.Substring(colon + 2, resource.Length - colon - 3).Split(',');
                resource = resource.Substring(0, colon);
            }
            if (!(Account[resource] is JArray list))
                return reply(Context, 404, new JObject { ["success"] = false, ["error"] = string.Format("Unknown resource \"{0}\"", resource) });

            int start = int.TryParse(query["start"], out var s) ? s : 0;
            int limit = int.TryParse(query["limit"], out var l) ? l : 100;
            var page = list.Skip(start).Take(limit)
                .Select(item => selector == null ? item : new JObject(selector.Where(f => item[f] != null).Select(f => new JProperty(f, item[f]))));
            // Unlike the Pipedrive API, whose list replies also carry additional_data with
            // pagination (more_items_in_collection, next_start), this stub sends only success and
            // data.
            return reply(Context, 200, new JObject { ["success"] = true, ["data"] = new JArray(page) });
        }

        private static Task reply(HttpContext Context, int Status, JObject Body)
        {
            Context.Response.StatusCode = Status;
            Context.Response.ContentType = "application/json";
            return Context.Response.WriteAsync(Body.ToString(Formatting.None));
        }

        private static X509Certificate2 selfSignedCertificate()
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            names.AddIpAddress(IPAddress.Loopback);
            names.AddIpAddress(IPAddress.IPv6Loopback);
            request.CertificateExtensions.Add(names.Build());
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        }
    }
}
