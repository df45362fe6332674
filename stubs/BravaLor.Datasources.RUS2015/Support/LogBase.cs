// Stand-in for the BravaLor RUS2015 host's datasource SDK, which cannot be had here: only what src/ calls.
using System;

namespace BravaLor.Datasources.RUS2015.Support
{
    public abstract class LogBase
    {
        protected void fireLog(DatasourceLogLevel Level, string Message)
        {
            Console.Error.WriteLine("{0}: {1}", Level, Message);
        }
    }
}
