// Stand-in for the BravaLor RUS2015 host's datasource SDK, which cannot be had here: only what src/ calls.
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace BravaLor.Datasources.RUS2015.Support
{
    public abstract class EndpointConnectorBase
    {
        public abstract IEnumerable<object> Endpoints();
        public abstract void InitializeEndpoint(object Endpoint);
        public abstract bool IsFinishedReadingEndpoint();
        public abstract IEnumerable<JToken> ReadNextDataFromEndpoint(int Portion);
    }
}
