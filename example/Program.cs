/*
 * Command-line host for the connector engine. It reads the command and its options, then builds
 * the engine from connector.json beside the executable and from a saved server-settings file. It
 * runs either the pre-load attribute listing or a data extraction and prints the result followed
 * by the logger's lines. Once the command has run, whether it succeeded or threw, the engine's
 * RequiredServerSettings are written back to the working directory, so values the engine stored
 * there carry into the next run. The tests show these include sign-in tokens and expiries. Exit
 * codes are 0 for success, 1 for an exception from the command and 2 for an unknown command.
 */
using Contracts.Data;
using Contracts.Data.ImportModel;
using ConnectorTotalSynergy;
using Newtonsoft.Json;
using SynergyServerScripting;
using SynergyServerScripting.Helpers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ConnectorTotalSynergy.Example
{
    // Does the oblazo Synergy server's part: hands the connector its instance, settings, run type,
    // manual-mode settings and exclusions, keeps its server settings between runs, and prints what it extracted.
    public static class Program
    {
        /// <summary>
        /// Printed to standard error when the first argument is not a known command; the quoted
        /// parts show the Name=Value form that the option loop turns into manual-mode settings.
        /// </summary>
        private const string _usage = "usage: attributes | extract | test \"Job Number=P-100\" \"Staff Email=...\" \"Client Name=...\"; add --exclude Project|Contact|Company to leave an entity type out";

        public static int Main(string[] args)
        {
            #region [Arguments]
            // Null when there are no arguments, which then fails the command check below and exits
            // with 2.
            string command = args.FirstOrDefault();
            List<ConnectorMappingExclusion> exclusions = new List<ConnectorMappingExclusion>();
            List<ConnectorManualModeSetting> manual_mode_settings = new List<ConnectorManualModeSetting>();
            // Starts at 1 so the command itself is never read as an option; options are parsed
            // before the command is checked.
            for (int i = 1; i < args.Length; i++)
            {
                // A trailing --exclude with nothing after it fails this test and, having no '=',
                // is ignored.
                if (args[i] == "--exclude" && i + 1 < args.Length)
                {
                    // Enum.Parse ignores case here, so "project" and "Project" both work, and it
                    // throws for any other name; this runs outside the try block below.
                    exclusions.Add(new ConnectorMappingExclusion { entity_type = Enum.Parse<ConnectorMappingEntityType>(args[++i], true) });
                }
                else if (args[i].Contains('='))
                {
                    // A count of 2 splits only at the first '=', so "Job Number=A=B" gives Name
                    // "Job Number" and Value "A=B"; the name is trimmed, the value is not.
                    string[] setting = args[i].Split('=', 2);
                    manual_mode_settings.Add(new ConnectorManualModeSetting { Name = setting[0].Trim(), Value = setting[1] });
                }
            }
            if (command != "attributes" && command != "extract" && command != "test")
            {
                Console.Error.WriteLine(_usage);
                return 2;
            }
            #endregion [Arguments]

            #region [Connector]
            ConnectorInfo connector_instance = JsonConvert.DeserializeObject<ConnectorInfo>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "connector.json")));
            // The working directory's file wins, which is where the finally block writes, so a
            // second run picks up what the first saved.
            string settings_file = File.Exists("server-settings.json") ? "server-settings.json" : Path.Combine(AppContext.BaseDirectory, "server-settings.json");
            ListLogger logger = new ListLogger();
            // Only "test" runs as Manual; the manual settings and exclusions are passed for every
            // command, so --exclude also applies to extract and attributes.
            TotalSynergyConnectorEngine engine = new TotalSynergyConnectorEngine(connector_instance, logger, command == "test" ? ConnectorRunType.Manual : ConnectorRunType.Scheduled, manual_mode_settings, exclusions);
            // Saved keys overwrite or add to the engine's own settings entries, and a missing
            // settings file throws here, outside the try.
            foreach (var setting in JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(settings_file)))
            {
                engine.RequiredServerSettings[setting.Key] = setting.Value;
            }
            ConnectorLicenseDetail license_detail = engine.GetLicenseDetail();
            Console.WriteLine("Licence: " + license_detail.ConnectorLicenseId + (license_detail.RequiresLicense ? " (required)" : " (not required)"));
            #endregion [Connector]

            try
            {
                if (command == "attributes")
                {
                    foreach (ConnectorCustomField field in engine.ExtractPreLoadAttributes())
                    {
                        // Prints lines such as "Project | Brief | PlainText, HTML, Relationship",
                        // and appends the allowed values only when the field has a list.
                        Console.WriteLine(field.EntityType + " | " + field.Name + " | " + string.Join(", ", field.AttributeTypes) + (field.Values == null ? "" : " | " + string.Join(", ", field.Values)));
                    }
                }
                else
                {
                    // Both "extract" and "test" go through ExtractData; they differ only in the
                    // run type given to the engine.
                    PrintModel(engine.ExtractData());
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                return 1;
            }
            finally
            {
                Console.WriteLine("Log:");
                logger.Lines.ForEach(line => Console.WriteLine("  " + line));
                // Runs after an exception too, so settings the engine changed before failing are
                // still saved.
                File.WriteAllText("server-settings.json", JsonConvert.SerializeObject(engine.RequiredServerSettings, Formatting.Indented));
            }
        }

        #region [Printing]
        private static void PrintModel(ModelRoot model)
        {
            Console.WriteLine("Test mode: " + model.IsTestMode);
            Console.WriteLine("Contacts (" + model.Contacts.Count + "):");
            model.Contacts.ForEach(c => Console.WriteLine("  " + Describe(c) + " <" + c.Email + ">" + Marks(c)));
            Console.WriteLine("Companies (" + model.Companies.Count + "):");
            model.Companies.ForEach(c => Console.WriteLine("  " + c.Name + Marks(c) + "; staff: " + string.Join(", ", c.StaffContacts.Select(Describe))));
            Console.WriteLine("Projects (" + model.Projects.Count + "):");
            foreach (Project project in model.Projects)
            {
                Console.WriteLine("  " + project.Name + Marks(project) + ": " + project.Description);
                // Attributes whose value describes as empty are skipped, for example a null value,
                // an EnumValue with no text, or an address with every part blank.
                foreach (var (name, text) in project.Attributes.Select(a => (a.Name, Describe(a.Value))).Where(a => a.Item2 != ""))
                {
                    Console.WriteLine("    " + name + " = " + text);
                }
                // A note with no sender prints as "from :" because Describe turns null into an
                // empty string.
                project.Notes.ForEach(n => Console.WriteLine("    Note " + n.ExternalID + " '" + n.Subject + "' from " + Describe(n.From) + ": " + n.Body));
            }
        }

        private static string Marks(ImportEntity entity)
        {
            return entity.IncludedInTestMode ? " [included in test mode]" : "";
        }

        /// <summary>
        /// Turns attribute values into text; relationship values are Contact or Company objects and
        /// print as a name.
        /// </summary>
        private static string Describe(object value)
        {
            switch (value)
            {
                case Contact contact:
                    return contact.FirstName + " " + contact.LastName;
                case Company company:
                    return company.Name;
                case EnumValue enum_value:
                    return enum_value.string_value ?? "";
                case Contracts.Data.ImportModel.Address address:
                    // Blank parts are dropped and coordinates use the invariant culture, so {
                    // Address1 "1 Main St", Suburb "Abbotsford", Latitude -37.8 } prints "1 Main
                    // St, Abbotsford, -37.8" even under a culture with a decimal comma.
                    return string.Join(", ", new[] { address.Address1, address.Address2, address.Suburb, address.State, address.PostCode, address.Country, address.Latitude?.ToString(CultureInfo.InvariantCulture), address.Longitude?.ToString(CultureInfo.InvariantCulture) }.Where(s => !string.IsNullOrWhiteSpace(s)));
                case DateTime date:
                    return date.ToString("yyyy-MM-dd HH:mm:ss");
                default:
                    // A null value matches no type pattern, reaches this default and gives "".
                    return value?.ToString() ?? "";
            }
        }
        #endregion [Printing]
    }
}
