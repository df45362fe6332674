// Does the BravaLor RUS2015 host's part, which cannot be had here: loads the Pipedrive datasource, prints its
// fields and endpoint info, initializes it with a settings file and prints each record it reads as one JSON line.
using BravaLor.Datasources.Pipedrive.RUS2015;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.IO;
using System.Net;
using System.Net.Security;

namespace DatasourcePipedrive.Example
{
    public static class Program
    {
        /// <summary>
        /// Exit codes are 2 for wrong usage, 1 for any exception (its message goes to stderr) and 0
        /// once every record is printed.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: dotnet run --project example -- <settings file>");
                return 2;
            }

            // the Pipedrive stand-in's certificate is self-signed: accept it on loopback addresses only
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                errors == SslPolicyErrors.None || (sender as HttpWebRequest)?.RequestUri.IsLoopback == true;

            try
            {
                var datasource = new PipedriveSimpleDatasource();
                // StringEnumConverter prints each FieldType by name, e.g. "PhoneNumber" rather
                // than 2.
                Console.WriteLine(JsonConvert.SerializeObject(datasource.GetFields(), new StringEnumConverter()));
                Console.WriteLine(datasource.GetInfo("{}"));
                datasource.Initialize(File.ReadAllText(args[0]), true);
                // ReadRecords yields lazily, so request failures surface inside this loop,
                // possibly after some records were printed, and still end in exit code 1.
                foreach (var record in datasource.ReadRecords(100))
                    Console.WriteLine(JsonConvert.SerializeObject(record));
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
