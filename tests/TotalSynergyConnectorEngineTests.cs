using Contracts.Data;
using Contracts.Data.ImportModel;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using SynergyServerScripting;
using SynergyServerScripting.Helpers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace ConnectorTotalSynergy.Tests
{
    // Starts the Total Synergy API stand-in on loopback, in pages of two items, for the whole class.
    public sealed class ApiFixture : IDisposable
    {
        public ApiFixture()
        {
            // Port 0 lets the system pick a free port, and a page size of 2 makes every list
            // longer than two items span several pages, so the engine's paging is exercised.
            App = TotalSynergyApi.Program.Create(new[] { "--urls", "http://127.0.0.1:0", "--page-size", "2" });
            App.Start();
            // Read after Start, so it holds the address actually bound rather than the port-0
            // request.
            BaseUrl = App.Urls.First();
        }

        public WebApplication App { get; }
        public string BaseUrl { get; }

        public void Dispose()
        {
            App.StopAsync().GetAwaiter().GetResult();
        }
    }

    public class TotalSynergyConnectorEngineTests : IClassFixture<ApiFixture>
    {
        #region [Fields]
        /// <summary>
        /// With the invariant culture this reads and writes values such as "5/03/2026 2:07:09 PM".
        /// </summary>
        private const string _date_format = "d/MM/yyyy h:mm:ss tt";
        private readonly ApiFixture _api;
        #endregion [Fields]

        public TotalSynergyConnectorEngineTests(ApiFixture api)
        {
            _api = api;
        }

        #region [Helpers]
        // As the example host does: the shipped connector instance, pointed at the stand-in, and the request-token code in the server settings.
        private TotalSynergyConnectorEngine CreateEngine(ConnectorRunType run_type, List<ConnectorManualModeSetting> manual_mode_settings = null, List<ConnectorMappingExclusion> exclusions = null, params (string name, string value)[] configuration)
        {
            // The shipped file names a fixed loopback address; replacing it in the raw text
            // redirects every URL that contains it to the fixture.
            ConnectorInfo connector_instance = JsonConvert.DeserializeObject<ConnectorInfo>(File.ReadAllText("connector.json").Replace("http://127.0.0.1:5080", _api.BaseUrl));
            foreach (var (name, value) in configuration)
            {
                // First throws when the name is not among connector.json's configuration entries,
                // so tests can only change settings the file already has.
                connector_instance.configuration.First(c => c.name == name).value = value;
            }
            TotalSynergyConnectorEngine engine = new TotalSynergyConnectorEngine(connector_instance, new ListLogger(), run_type, manual_mode_settings, exclusions);
            // The first sign-in test gets tokens with only this value set; the sign-in theory
            // overwrites it to test a missing code.
            engine.RequiredServerSettings["TotlSynergyRequestTokenCode"] = "request-code-1";
            return engine;
        }

        private static object Value(AttributedImportEntity entity, string name)
        {
            // Single also makes the test fail when the attribute is missing or appears more than
            // once.
            return entity.Attributes.Single(a => a.Name == name).Value;
        }

        // As a server whose culture writes other date and time separators, and other AM/PM designators.
        private static T InCulture<T>(string culture_name, Func<T> run)
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo(culture_name);
            try
            {
                return run();
            }
            finally
            {
                // Restored in finally, so a run that throws does not leave later tests on this
                // thread in fi-FI.
                CultureInfo.CurrentCulture = culture;
            }
        }

        private static DateTime Expiry(TotalSynergyConnectorEngine engine, string setting)
        {
            // ParseExact with the invariant culture throws FormatException unless the engine wrote
            // the expiry in exactly this format, whatever the culture was during the run.
            return DateTime.ParseExact(engine.RequiredServerSettings[setting], _date_format, CultureInfo.InvariantCulture);
        }
        #endregion [Helpers]

        #region [Sign In]
        [Fact]
        public void SignIn_GetsTokenOnFirstRunThenRefreshesItOnceExpiredWhateverTheCulture()
        {
            TotalSynergyConnectorEngine first_run = CreateEngine(ConnectorRunType.Scheduled);
            InCulture("fi-FI", first_run.ExtractPreLoadAttributes);
            string first_token = first_run.RequiredServerSettings["TotlSynergyAccessToken"];
            Assert.False(string.IsNullOrEmpty(first_token));
            Assert.False(string.IsNullOrEmpty(first_run.RequiredServerSettings["TotlSynergyRefreshToken"]));
            Assert.InRange(Expiry(first_run, "TotlSynergyTokenExpiry"), DateTime.UtcNow.AddMinutes(29), DateTime.UtcNow.AddMinutes(31));
            Assert.True(Expiry(first_run, "TotlSynergyRefreshTokenExpiry") > DateTime.UtcNow.AddDays(27));

            TotalSynergyConnectorEngine second_run = CreateEngine(ConnectorRunType.Scheduled);
            // A copy stands in for settings saved between runs, as the example host does through
            // server-settings.json, and leaves first_run's dictionary unchanged.
            second_run.RequiredServerSettings = new Dictionary<string, string>(first_run.RequiredServerSettings);
            // An access expiry one minute in the past forces the refresh path on the second run.
            second_run.RequiredServerSettings["TotlSynergyTokenExpiry"] = DateTime.UtcNow.AddMinutes(-1).ToString(_date_format, CultureInfo.InvariantCulture);
            Assert.NotEmpty(InCulture("fi-FI", second_run.ExtractPreLoadAttributes));
            Assert.NotEqual(first_token, second_run.RequiredServerSettings["TotlSynergyAccessToken"]);
            Assert.True(Expiry(second_run, "TotlSynergyTokenExpiry") > DateTime.UtcNow);
        }

        [Theory]
        [InlineData("", 1)]
        [InlineData("request-code-1", -1)]
        public void SignIn_WithoutRequestCodeOrWithExpiredRefreshToken_ClearsTokensAndThrows(string request_code, int refresh_expiry_days)
        {
            TotalSynergyConnectorEngine engine = CreateEngine(ConnectorRunType.Scheduled);
            engine.RequiredServerSettings["TotlSynergyRequestTokenCode"] = request_code;
            engine.RequiredServerSettings["TotlSynergyAccessToken"] = "stale-token";
            engine.RequiredServerSettings["TotlSynergyRefreshToken"] = "stale-refresh-token";
            // An access expiry an hour back keeps the stale access token from being used.
            engine.RequiredServerSettings["TotlSynergyTokenExpiry"] = DateTime.UtcNow.AddHours(-1).ToString(_date_format, CultureInfo.InvariantCulture);
            engine.RequiredServerSettings["TotlSynergyRefreshTokenExpiry"] = DateTime.UtcNow.AddDays(refresh_expiry_days).ToString(_date_format, CultureInfo.InvariantCulture);

            // Assert.Throws matches the exact type, so the engine must throw System.Exception
            // itself and not a subclass.
            Assert.Throws<Exception>(() => engine.ExtractData());
            Assert.Equal("", engine.RequiredServerSettings["TotlSynergyAccessToken"]);
            Assert.Equal("", engine.RequiredServerSettings["TotlSynergyRefreshToken"]);
            Assert.Equal("", engine.RequiredServerSettings["TotlSynergyTokenExpiry"]);
        }

        [Fact]
        public void LicenseDetail_DeclaresTheConnectorLicence()
        {
            ConnectorLicenseDetail detail = CreateEngine(ConnectorRunType.Scheduled).GetLicenseDetail();
            Assert.True(detail.RequiresLicense);
            Assert.Equal(new Guid("30ef14a4-f594-49e5-a8d3-dd0284e88e3e"), detail.ConnectorLicenseId);
        }
        #endregion [Sign In]

        #region [Pre-Load Attributes]
        [Fact]
        public void PreLoadAttributes_ListActiveJobAndProjectFieldsAcrossPagesWithTypesByDataType()
        {
            List<ConnectorCustomField> fields = CreateEngine(ConnectorRunType.Scheduled).ExtractPreLoadAttributes();

            // Assert.Equal compares order as well as names, so the fields must keep the order in
            // which the pages returned them.
            Assert.Equal(new[] { "Brief", "Heritage Category", "Permit Date", "Site Area", "Storeys", "Disciplines" }, fields.Select(f => f.Name));
            Assert.All(fields, f => Assert.Equal(ConnectorMappingEntityType.Project, f.EntityType));
            Assert.Equal(new[] { AttributeType.PlainText, AttributeType.HTML, AttributeType.Relationship }, fields[0].AttributeTypes);
            Assert.Equal(new[] { AttributeType.PlainText, AttributeType.Decimal }, fields[1].AttributeTypes);
            Assert.Equal(new[] { AttributeType.DateTime, AttributeType.PlainText }, fields[2].AttributeTypes);
            Assert.Equal(new[] { AttributeType.Decimal, AttributeType.PlainText }, fields[3].AttributeTypes);
            Assert.Equal(new[] { AttributeType.Integer, AttributeType.PlainText }, fields[4].AttributeTypes);
            // Only this field carries a list of values; the others are checked by their attribute
            // types alone.
            Assert.Equal(new[] { "Architecture", "Interiors" }, fields[5].Values);
        }
        #endregion [Pre-Load Attributes]

        #region [Full Import]
        [Fact]
        public void FullImport_ExtractsContactsCompaniesWithStaffProjectsAndNotes()
        {
            TotalSynergyConnectorEngine engine = CreateEngine(ConnectorRunType.Scheduled);
            ModelRoot model = engine.ExtractData();

            Assert.False(model.IsTestMode);
            // Dan is absent here but present when inactive contacts are imported, so a default
            // import leaves out inactive contacts.
            Assert.Equal(new[] { "Alice", "Ben", "Carla", "Erin", "Finn", "Gia" }, model.Contacts.Select(c => c.FirstName));
            Assert.Equal(new[] { "Northwind Builders: Erin, Gia", "Harbour Civil: Finn" }, model.Companies.Select(c => c.Name + ": " + string.Join(", ", c.StaffContacts.Select(s => s.FirstName))));

            Assert.Equal(new[] { "Riverside Library", "Harbour Wharf Upgrade", "Office  Fit out" }, model.Projects.Select(p => p.Name));
            Project library = model.Projects[0];
            // Assert.Same requires that relationship attributes hold the very Contact objects in
            // model.Contacts, not copies.
            Assert.Same(model.Contacts[0], Value(library, "Total Synergy Project Manager"));
            Assert.Same(model.Contacts[2], Value(library, "Total Synergy Project Primary Contact"));
            Contracts.Data.ImportModel.Address library_address = (Contracts.Data.ImportModel.Address)Value(library, "Project Address");
            Assert.Equal("Abbotsford", library_address.Suburb);
            Assert.Equal(-37.8, library_address.Latitude);
            Assert.Equal(145.0, library_address.Longitude);
            Assert.Equal("In Progress", ((EnumValue)Value(library, "Total Synergy Project Status")).string_value);
            Assert.Equal("Local Heritage", Value(library, "Heritage Category"));
            Assert.Equal(new DateTime(2026, 3, 15), Value(library, "Permit Date"));
            // The site area stays the text "1250.5" rather than a number.
            Assert.Equal("1250.5", Value(library, "Site Area"));
            Assert.Same(model.Companies[1], Value(model.Projects[1], "Total Synergy Project Primary Contact Company"));

            Assert.Equal(new[] { "5001 from Alice" }, library.Notes.Select(n => n.ExternalID + " from " + n.From.FirstName));
            Assert.Equal(new[] { "5002" }, model.Projects[1].Notes.Select(n => n.ExternalID));
            // A full import sets LastUpdatedDateTime to about the time of the run.
            Assert.InRange(engine.LastUpdatedDateTime, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
        }

        [Fact]
        public void FullImport_TakesInactiveContactsAndOnlyJobsUpdatedSinceLastRunWhenConfiguredWhateverTheCulture()
        {
            TotalSynergyConnectorEngine engine = CreateEngine(ConnectorRunType.Scheduled, null, null,
                ("Import inactive contacts", "1"), ("Only import the jobs created/updated after the last connector run", "1"));
            // Both the cut-off and the extraction run under fi-FI, so the engine's formatting of
            // the updated-since date is tested in a culture with other separators.
            ModelRoot model = InCulture("fi-FI", () =>
            {
                engine.LastUpdatedDateTime = new DateTime(2026, 5, 1);
                return engine.ExtractData();
            });

            Assert.Contains(model.Contacts, c => c.FirstName == "Dan");
            // Riverside Library is dropped, so only jobs updated on or after 1 May 2026 come
            // through.
            Assert.Equal(new[] { "Harbour Wharf Upgrade", "Office  Fit out" }, model.Projects.Select(p => p.Name));
            Assert.Equal(new[] { "5002", "5003" }, model.Projects[0].Notes.Select(n => n.ExternalID));
        }
        #endregion [Full Import]

        #region [Test Mode]
        [Theory]
        [InlineData("Job Number", "P-100;P-101", "Riverside Library, Harbour Wharf Upgrade", "Alice, Carla, Ben", "Harbour Civil")]
        [InlineData("Staff Email", "erin@northwind.test", "", "Erin", "Northwind Builders")]
        [InlineData("Client Name", "Northwind Builders", "", "Erin, Gia", "Northwind Builders")]
        public void TestMode_ImportsOnlyWhatTheManualSettingsNameAndMarksIt(string setting, string values, string projects, string contacts, string companies)
        {
            // Values are split on ';' into several settings of the same name, so "P-100;P-101"
            // gives two "Job Number" settings.
            ModelRoot model = CreateEngine(ConnectorRunType.Manual, values.Split(';').Select(v => new ConnectorManualModeSetting { Name = setting, Value = v }).ToList()).ExtractData();

            Assert.True(model.IsTestMode);
            Assert.Equal(projects, string.Join(", ", model.Projects.Select(p => p.Name)));
            Assert.Equal(contacts, string.Join(", ", model.Contacts.Select(c => c.FirstName)));
            Assert.Equal(companies, string.Join(", ", model.Companies.Select(c => c.Name)));
            // Every project, contact and company a test-mode run returns must be marked as
            // included in test mode.
            Assert.All(model.Projects.Cast<ImportEntity>().Concat(model.Contacts).Concat(model.Companies), e => Assert.True(e.IncludedInTestMode));
        }
        #endregion [Test Mode]

        #region [Exclusions]
        [Fact]
        public void Exclusions_KeepTheExcludedEntityTypesOutOfTheImport()
        {
            ModelRoot without_projects = CreateEngine(ConnectorRunType.Scheduled, null, new List<ConnectorMappingExclusion> { new ConnectorMappingExclusion { entity_type = ConnectorMappingEntityType.Project } }).ExtractData();
            Assert.Empty(without_projects.Projects);
            // Excluding projects still imports contacts.
            Assert.NotEmpty(without_projects.Contacts);

            ModelRoot only_projects = CreateEngine(ConnectorRunType.Scheduled, null, new List<ConnectorMappingExclusion>
            {
                new ConnectorMappingExclusion { entity_type = ConnectorMappingEntityType.Contact },
                new ConnectorMappingExclusion { entity_type = ConnectorMappingEntityType.Company }
            }).ExtractData();
            Assert.Empty(only_projects.Contacts);
            Assert.Empty(only_projects.Companies);
            // With contacts and companies excluded, all three projects still come through.
            Assert.Equal(3, only_projects.Projects.Count);
        }
        #endregion [Exclusions]
    }
}
