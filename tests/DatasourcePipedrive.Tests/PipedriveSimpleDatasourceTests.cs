/*
 * These tests need no server: they check the declared fields, the endpoint info, and the errors
 * Initialize gives for incomplete settings.
 */
using BravaLor.Datasources.Pipedrive.RUS2015;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using Xunit;

namespace DatasourcePipedrive.Tests
{
    public class PipedriveSimpleDatasourceTests
    {
        [Fact]
        public void OffersTheSixFieldsOfAPhoneRecord()
        {
            var fields = new PipedriveSimpleDatasource().GetFields().Select(f => f.Identifier + ":" + f.FieldType);
            Assert.Equal(new[] { "Identifier:Text", "DisplayName:Label", "PhoneNumber:PhoneNumber", "PhoneLabel:Text", "Type:Text", "PopUpUri:URI" }, fields);
        }

        [Fact]
        public void InfoListsTheOrganizationsAndPeopleEndpoints()
        {
            // GetInfo returns JSON text; here it must parse as an array of endpoints, each with a
            // Name.
            var info = JArray.Parse(new PipedriveSimpleDatasource().GetInfo("{}"));
            Assert.Equal(new[] { "Organizations", "People" }, info.Select(e => (string)e["Name"]));
        }

        /// <summary>
        /// "null" deserializes to no settings object at all, the second case has an empty Url, and
        /// the third has no ApiToken; each must raise an ArgumentException with exactly this
        /// message.
        /// </summary>
        [Theory]
        [InlineData("null", "Invalid Pipedrive Simple Datasource settings.")]
        [InlineData("{\"Url\": \"\", \"ApiToken\": \"T\"}", "Please provide a valid Pipedrive domain URL e.g. https://yourdomain.pipedrive.com/")]
        [InlineData("{\"Url\": \"https://localhost/\"}", "Provide a valid Pipedrive API token.")]
        public void RejectsIncompleteSettings(string Settings, string Message)
        {
            var e = Assert.Throws<ArgumentException>(() => new PipedriveSimpleDatasource().Initialize(Settings, true));
            Assert.Equal(Message, e.Message);
        }
    }
}
