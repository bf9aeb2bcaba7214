/*
 * Pulls contacts, companies, jobs and project notes from a paged remote REST API and turns them
 * into one import ModelRoot of Contact, Company, Project and ProjectNote entities with typed
 * attributes. MyExtractData first loads or renews the access token kept in the server settings. It
 * then runs either a full import in a fixed order or, for manual runs, a partial import driven by
 * test-mode filter values. The import steps share the _contacts, _companies and _projects lookups
 * keyed by remote id, so later steps reuse entities built earlier instead of fetching them again.
 * Custom fields are offered as pre-load attributes and copied onto entities when mapped.
 */
using SynergyServerScripting;
using SynergyServerScripting.Connectors;
using SynergyServerScripting.Helpers;
using Contracts;
using Contracts.Data;
using Contracts.Data.ImportModel;
using Contracts.IO;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Attribute = Contracts.Data.ImportModel.Attribute;
using ImportModelAddress = Contracts.Data.ImportModel.Address;
using ConnectorMappingExclusion = Contracts.Data.ConnectorMappingExclusion;
using ProjectNote = Contracts.Data.ImportModel.ProjectNote;

namespace ConnectorTotalSynergy
{
    /// <summary>
    /// Connector engine built on BaseConnectorEngine. One instance holds the state of one
    /// extraction, because this class fills the lookup dictionaries and _import_model in
    /// MyExtractData and never resets them.
    /// </summary>
    public class TotalSynergyConnectorEngine : BaseConnectorEngine
    {
        #region [Fields]
        /// <summary>
        /// The single model that every import step appends to and that MyExtractData returns.
        /// Entities are added as soon as they are built, so an entity stays in the model even when
        /// a later page of the same request fails.
        /// </summary>
        protected readonly ModelRoot _import_model;
        private readonly ITotalSynergyService _total_synergy_service;
        /// <summary>
        /// Set by LoadAccessSettings to a contact identified by the connector's run-as user id.
        /// ApplyTestModeFiltering dereferences it, so LoadAccessSettings must have run before
        /// test-mode filtering, or this is still null.
        /// </summary>
        private Contact _admin_user;
        /// <summary>
        /// Used only to write LastUpdatedDateTime into the UpdatedDate query parameter of the job
        /// request, as year-month-day, a literal T, then hours, minutes and seconds.
        /// </summary>
        private readonly string _attribute_date_format = "yyyy-MM-dd'T'HH:mm:ss";
        /// <summary>
        /// Format of the access and refresh token expiry strings kept in the server settings, read
        /// and written with the invariant culture. GetToken and RefreshToken must return
        /// token_expiry in this form, or ParseExact in LoadAccessSettings throws.
        /// </summary>
        private readonly string _date_format = "d/MM/yyyy h:mm:ss tt";
        /// <summary>
        /// Carries the token state and the last updated date between runs through
        /// RequiredServerSettings. LoadAccessSettings and LastUpdatedDateTime read it with the
        /// indexer, so every seeded key must be present or a KeyNotFoundException is thrown.
        /// </summary>
        private Dictionary<string, string> _server_settings = new Dictionary<string, string>();
        /// <summary>
        /// Maps a remote contact id to the Contact built for it. It lets project imports skip
        /// refetching a manager or primary contact, lets the staff import avoid adding a contact
        /// twice, and supplies a note's author. The contact imports use TryAdd, which keeps the
        /// first contact stored under an id.
        /// </summary>
        private Dictionary<string, Contact> _contacts = new Dictionary<string, Contact>();
        /// <summary>
        /// Maps a remote company id to its Company. It is filled by ImportCompanies and by project
        /// primary contacts that turn out to be companies. The partial import uses its keys to
        /// decide which parent companies still need fetching by id.
        /// </summary>
        private Dictionary<string, Company> _companies = new Dictionary<string, Company>();
        /// <summary>
        /// Maps a remote project id to its Project. GetProjectNotes uses it only to put the project
        /// name into the log when a note is skipped.
        /// </summary>
        private Dictionary<string, Project> _projects = new Dictionary<string, Project>();
        /// <summary>
        /// The three filter sets are loaded from the manual mode settings at the start of
        /// MyExtractData. Only PerformPartialImport reads them, so in other run types they have no
        /// effect on what is imported.
        /// </summary>
        private HashSet<string> _company_name_filters = new HashSet<string>();
        private HashSet<string> _contact_email_filters = new HashSet<string>();
        private HashSet<string> _project_number_filters = new HashSet<string>();
        #endregion [Fields]

        #region [Constructors]
        /// <summary>
        /// Seeds every server setting key with an empty string so the later indexer reads find
        /// them. Also creates the default service, which carries all data requests except the
        /// custom field listing.
        /// </summary>
        public TotalSynergyConnectorEngine(ConnectorInfo connector_instance, ILogger logger, ConnectorRunType connector_run_type, List<ConnectorManualModeSetting> manual_mode_settings = null, List<ConnectorMappingExclusion> mapping_exclusions = null) : base(connector_instance, logger, connector_run_type, manual_mode_settings, mapping_exclusions)
        {
            _import_model = new ModelRoot();

            // Add Server Settings
            _server_settings.Add("TotlSynergyRequestTokenCode", "");
            _server_settings.Add("TotlSynergyAccessToken", "");
            _server_settings.Add("TotlSynergyTokenExpiry", "");
            _server_settings.Add("TotlSynergyRefreshToken", "");
            _server_settings.Add("TotlSynergyRefreshTokenExpiry", "");
            // The last updated date is the only seeded setting not tied to the token. It stays
            // blank until the first full import finishes, which makes LastUpdatedDateTime return
            // DateTime.MinValue.
            _server_settings.Add("TotlSynergyLastUpdatedDate", "");

            _total_synergy_service = new TotalSynergyService();
        }

        // Constructor for unit testing
        public TotalSynergyConnectorEngine(ConnectorInfo connector_instance, ILogger logger, ConnectorRunType connector_run_type, ITotalSynergyService total_synergy_service) : this(connector_instance, logger, connector_run_type, null, null)
        {
            // Runs after the chained constructor and overwrites the service it created. Because
            // the field is readonly, a constructor is the only place a substitute service can be
            // supplied.
            _total_synergy_service = total_synergy_service;
        }

        #endregion [Constructors]

        #region [Properties]

        protected override int EngineRevision
        {
            get { return 9; }
        }

        /// <summary>
        /// Exposes the same dictionary the engine changes, so token values written in
        /// LoadAccessSettings and the timestamp written after a full import are visible here. A
        /// dictionary assigned through the setter replaces the seeded one and must contain the same
        /// keys.
        /// </summary>
        public override Dictionary<string, string> RequiredServerSettings
        {
            get { return _server_settings; }

            set { _server_settings = value; }
        }
        #endregion [Properties]

        /// <summary>
        /// Stored as text in the server settings: the setter writes the general G format of the
        /// current culture, and the getter parses it back with TryParse, which leaves
        /// DateTime.MinValue when the setting is blank or unparseable. MinValue tells
        /// ImportProjects that no earlier full import exists, so no UpdatedDate filter is added.
        /// </summary>
        public DateTime LastUpdatedDateTime
        {
            get
            {
                DateTime date_time = DateTime.MinValue;
                var setting = _server_settings["TotlSynergyLastUpdatedDate"];
                if (!string.IsNullOrWhiteSpace(setting))
                {
                    DateTime.TryParse(setting, out date_time);
                }
                return date_time;
            }
            set
            {
                _server_settings["TotlSynergyLastUpdatedDate"] = value.ToString("G");
            }
        }

        #region [Connector Methods]
        /// <summary>
        /// Order matters here. The filters must be loaded before any import. LoadAccessSettings
        /// must succeed first because it supplies the token, base URL and organisation name, and it
        /// throws when no authorisation code or usable refresh token is stored, which ends the
        /// extraction before any data request.
        /// </summary>
        public override ModelRoot MyExtractData()
        {
            _company_name_filters = GetTestModeSettingValues("Client Name");
            _contact_email_filters = GetTestModeSettingValues("Staff Email");
            _project_number_filters = GetTestModeSettingValues("Job Number");

            LoadAccessSettings(out string token, out string api_base_url, out string org_name);

            // Strips one trailing slash, because every path appended later starts with
            // /Organisation/ and would otherwise produce a double slash; a base ending in api/
            // becomes api. A base that is only a single slash is left unchanged because of the
            // length check.
            if (!string.IsNullOrWhiteSpace(api_base_url) && api_base_url.EndsWith("/") && api_base_url.Length > 1)
            {
                api_base_url = api_base_url.Substring(0, api_base_url.Length - 1);
            }


            // Every run type other than Manual does the full import. Manual runs import only what
            // the test-mode filters name.
            if (_connector_run_type != ConnectorRunType.Manual)
            {
                PerformFullImport(token, api_base_url, org_name);

                // Set only after a full import, to the current UTC time. The paging loops catch
                // and log their own errors, so the timestamp advances even when some pages failed,
                // while an exception from LoadAccessSettings prevents it. Later imports with the
                // incremental job option then ask only for jobs updated after this moment.
                LastUpdatedDateTime = DateTime.UtcNow;
            }
            else
            {
                PerformPartialImport(token, api_base_url, org_name);
            }

            return _import_model;
        }

        /// <summary>
        /// Contacts come first because they produce company_staff, the map from parent company id
        /// to contacts that ImportCompanies attaches as StaffContacts. Projects come after both so
        /// that manager and primary contact lookups hit _contacts and _companies instead of the
        /// API. Notes come last because they need _contacts for the author and the projects already
        /// in the model.
        /// </summary>
        private void PerformFullImport(string token, string api_base_url, string org_name)
        {
            ImportContacts(token, api_base_url, org_name, out Dictionary<string, List<Contact>> company_staff);
            ImportCompanies(token, api_base_url, org_name, company_staff);
            ImportProjects(token, api_base_url, org_name);
            ImportNotes(token, api_base_url, org_name);
        }

        /// <summary>
        /// Each filter value triggers its own request. Jobs are fetched by number first. Contacts
        /// are then fetched by email, collecting their parent company ids into company_staff, and
        /// companies are fetched by name. Parent companies that those contacts name but the name
        /// filter did not return are fetched one by one by id. Finally, each company in _companies
        /// whose name equals a name filter gets its full staff list fetched, and that list replaces
        /// any staff attached earlier.
        /// </summary>
        private void PerformPartialImport(string token, string api_base_url, string org_name)
        {
            foreach (string project_number_filter in _project_number_filters)
            {
                ImportProjects(token, api_base_url, org_name, project_number_filter);
            }

            Dictionary<string, List<Contact>> company_staff = new Dictionary<string, List<Contact>>();
            foreach (string contact_email_filter in _contact_email_filters)
            {
                ImportContacts(token, api_base_url, org_name, company_staff, true, contact_email_filter);
            }
            foreach (string company_name_filter in _company_name_filters)
            {
                ImportCompanies(token, api_base_url, org_name, company_staff, company_name_filter);
            }
            // The keys of company_staff are parent company ids. For example, a contact whose
            // parentContactID is 42, when no company 42 came back from the name search, puts 42 in
            // this set. ImportCompanyById adds such companies to the model but not to _companies,
            // so the staff step below does not reach them.
            var item_added_to_company_staff = company_staff.Keys.Where(k => !_companies.ContainsKey(k)).ToHashSet();
            foreach (var id in item_added_to_company_staff)
            {
                ImportCompanyById(token, api_base_url, org_name, company_staff, id);
            }

            // The comparison is an exact match that ignores case. Companies that entered
            // _companies as project primary contacts are also expanded here when their name
            // matches a filter.
            foreach (var c in _companies.Where(c => _company_name_filters.Any(f => f.Equals(c.Value.Name, StringComparison.OrdinalIgnoreCase))).ToHashSet())
            {
                ImportStaffForCompany(token, api_base_url, org_name, c.Key);
            }

        }

        /// <summary>
        /// Lists the organisation's active custom fields page by page and returns those attached to
        /// jobs or projects as Project custom fields, each with the attribute types it may map to.
        /// Unlike the import methods, it sends HttpWebRequest calls directly with the token in an
        /// access-token header, so a substituted service does not affect it. It calls
        /// LoadAccessSettings itself and can renew the token on its own.
        /// </summary>
        protected override List<ConnectorCustomField> MyExtractPreLoadAttributes()
        {
            try
            {
                LoadAccessSettings(out string token, out string api_url, out string org_name);

                bool has_next_page = true;

                List<ConnectorCustomField> custom_fields = new List<ConnectorCustomField>();
                // ActiveId=1 limits the list to active fields. Later pages reuse this base and
                // append &page= with the next page number.
                string base_url = api_url + "/Organisation/" + org_name + "/CustomFields?ActiveId=1";
                _logger.LogMessage("Extract pre load attributes started", LogLevel.Info);
                string url = base_url;
                while (has_next_page)
                {
                    #region [Request Data]

                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "GET";
                    request.Accept = "application/json";
                    request.Headers.Add("access-token", token);
                    WebResponse web_response = request.GetResponse();
                    CustomFieldDataObject data_object = null;
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(web_response.GetResponseStream()))
                    {
                        data_object = JsonConvert.DeserializeObject<CustomFieldDataObject>(reader.ReadToEnd());
                    }

                    #endregion [Request Data]

                    #region [Create Attributes]

                    // A null body or a null item list ends paging, just as reaching the last page
                    // does.
                    if (data_object != null && data_object.items != null)
                    {
                        foreach (var item in data_object.items)
                        {
                            string attrib_name = "";
                            try
                            {
                                attrib_name = item.name;
                                if (!string.IsNullOrWhiteSpace(attrib_name))
                                {
                                    // What types do they want?
                                    List<AttributeType> attributes = new List<AttributeType>();
                                    List<string> value = null;
                                    // Each data type sets the attribute types offered for mapping,
                                    // in order. Text and rich text may map to plain text, HTML or
                                    // a relationship; multi-select lists also pass their option
                                    // names as value. A data type id not listed here leaves the
                                    // list empty, and the field is skipped below.
                                    switch (item.dataTypeId)
                                    {
                                        case (int)TotalSynergyConstants.DataTypeId.Text:
                                        case (int)TotalSynergyConstants.DataTypeId.Richtext:
                                            attributes.AddRange(new[] { AttributeType.PlainText, AttributeType.HTML, AttributeType.Relationship });
                                            break;
                                        case (int)TotalSynergyConstants.DataTypeId.MultiSelectList:
                                            attributes.AddRange(new[] { AttributeType.HTML, AttributeType.PlainText });
                                            value = item.customFieldOptions?.Select(x => x.name).ToList();
                                            break;
                                        case (int)TotalSynergyConstants.DataTypeId.SingleSelectDropDown:
                                            attributes.AddRange(new[] { AttributeType.PlainText, AttributeType.Decimal });
                                            break;
                                        case (int)TotalSynergyConstants.DataTypeId.Date:
                                            attributes.AddRange(new[] { AttributeType.DateTime, AttributeType.PlainText });
                                            break;
                                        case (int)TotalSynergyConstants.DataTypeId.Number:
                                            // decimalPlaces chooses the numeric type: 0 gives
                                            // Integer, and any other value, for example 2, gives
                                            // Decimal.
                                            if (item.decimalPlaces == 0)
                                            {
                                                attributes.AddRange(new[] { AttributeType.Integer, AttributeType.PlainText });
                                            }
                                            else
                                            {
                                                attributes.AddRange(new[] { AttributeType.Decimal, AttributeType.PlainText });
                                            }
                                            break;
                                    }
                                    // This accounts for a corrupt setup or data
                                    if (!attributes.Any())
                                    {
                                        continue;
                                    }

                                    #region [Filter Entity Types]

                                    // Only job and project fields are returned, both as Project
                                    // fields. Contact, company, property, supplier and trader
                                    // fields, and any parent type not listed, are dropped.
                                    switch (item.parentTypeId)
                                    {
                                        case (int)TotalSynergyConstants.CustomFieldParentType.Contact:
                                        case (int)TotalSynergyConstants.CustomFieldParentType.Company:
                                        case (int)TotalSynergyConstants.CustomFieldParentType.Property:
                                        case (int)TotalSynergyConstants.CustomFieldParentType.Supplier:
                                        case (int)TotalSynergyConstants.CustomFieldParentType.Trader:
                                            break;
                                        case (int)TotalSynergyConstants.CustomFieldParentType.Job:
                                            custom_fields.Add(new ConnectorCustomField(ConnectorMappingEntityType.Project, attrib_name, attrib_name, attributes, value));
                                            break;
                                        case (int)TotalSynergyConstants.CustomFieldParentType.Project:
                                            custom_fields.Add(new ConnectorCustomField(ConnectorMappingEntityType.Project, attrib_name, attrib_name, attributes, value));
                                            break;
                                    }

                                    #endregion [Filter Entity Types]
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure on one field is logged and the loop moves on to the
                                // next field, so one bad item does not lose the rest of the page.
                                _logger.LogMessage("Error importing Custom Field Attribute (" + attrib_name + "): " + ex.Message + ". Skipping Attribute", LogLevel.Error);
                            }
                        }
                        // Paging ends when currentPage reaches totalPages. For example, with
                        // totalPages 3 and currentPage 1, page 2 is requested next and page 3
                        // after it.
                        has_next_page = data_object.totalPages > data_object.currentPage;
                        if (has_next_page)
                        {
                            url = string.Format("{0}&page={1}", base_url, data_object.currentPage + 1);
                        }
                    }
                    else
                    {
                        has_next_page = false;
                    }

                    #endregion [Create Attributes]

                }
                return custom_fields;
            }
            catch (Exception ex)
            {
                // Errors outside the per-field try, such as a failed request or a token problem,
                // are logged and rethrown to the caller.
                _logger.LogMessage(string.Format("Error in pre loading custom attributes: {0}", ex), LogLevel.Info);
                throw;
            }
        }

        /// <summary>
        /// Reads the connection settings from the connector configuration and makes sure a current
        /// access token exists, returning it with the API base URL and organisation name. A stored
        /// token whose expiry is still in the future is used unchanged. Otherwise a new one is
        /// obtained with the authorisation code or the refresh token, and it is written back to the
        /// server settings together with the new expiry values.
        /// </summary>
        public void LoadAccessSettings(out string token, out string api_url, out string org_name)
        {
            api_url = null;
            org_name = null;
            token = null;
            _logger.LogMessage("Load Access settings started", LogLevel.Info);
            _admin_user = new Contact
            {
                ImportMode = ImportMode.ImportAlways
            };
            // Rebuilds the run-as admin contact on every call; ApplyTestModeFiltering relies on
            // this object.
            _admin_user.IdentifyByEntityID(_connector_instance.run_as_user_id);
            string token_url = null, public_key = null, private_key = null, request_token = null, token_expiry = null, refresh_token = null, refresh_token_url = null, refresh_token_expiry_datetime_string = null;
            // Names are matched exactly and case-sensitively. Null entries are skipped, and when a
            // name occurs twice the later value wins.
            foreach (var config in _connector_instance.configuration)
            {
                if (config != null)
                {
                    if (config.name.Equals("Token URL"))
                    {
                        token_url = config.value;
                    }
                    if (config.name.Equals("Refresh Token URL"))
                    {
                        refresh_token_url = config.value;
                    }
                    else if (config.name.Equals("Application Public Key"))
                    {
                        public_key = config.value;
                    }
                    else if (config.name.Equals("Application Private Key"))
                    {
                        private_key = config.value;
                    }
                    else if (config.name.Equals("Base URL"))
                    {
                        api_url = config.value;
                    }
                    else if (config.name.Equals("Organization Name"))
                    {
                        // The organisation name is lower-cased and stripped of spaces before it is
                        // used in every URL path, so a configured name such as My Org becomes
                        // myorg.
                        org_name = config.value?.ToLower().Replace(" ", string.Empty);
                    }
                }
            }

            // No token can be obtained without the stored authorisation code, so the cached token
            // values are cleared and the run stops with an exception.
            request_token = _server_settings["TotlSynergyRequestTokenCode"];
            if (string.IsNullOrWhiteSpace(request_token))
            {
                _logger.LogMessage("Access Token Code is empty.", LogLevel.Info);
                ClearTokenSettings();
                throw new Exception("Unable to generate access token. Please login to Total Synergy from oblazo Synergy Administrator before we can continue");
            }
            token = _server_settings["TotlSynergyAccessToken"];
            refresh_token = _server_settings["TotlSynergyRefreshToken"];
            token_expiry = _server_settings["TotlSynergyTokenExpiry"];
            refresh_token_expiry_datetime_string = _server_settings["TotlSynergyRefreshTokenExpiry"];
            DateTime token_expiry_datetime = DateTime.MinValue;
            DateTime refresh_token_expiry_datetime = DateTime.MinValue;
            // A blank expiry string stays DateTime.MinValue, which the check below treats as
            // already expired. A non-blank string that does not match _date_format makes
            // ParseExact throw.
            if (!string.IsNullOrWhiteSpace(token_expiry))
            {
                token_expiry_datetime = DateTime.ParseExact(token_expiry, _date_format, CultureInfo.InvariantCulture);
            }
            if (!string.IsNullOrWhiteSpace(refresh_token_expiry_datetime_string))
            {
                refresh_token_expiry_datetime = DateTime.ParseExact(refresh_token_expiry_datetime_string, _date_format, CultureInfo.InvariantCulture);
            }

            // The parsed expiry is compared with UtcNow, so the stored expiry strings are treated
            // as UTC times.
            if (string.IsNullOrWhiteSpace(token) || token_expiry_datetime <= DateTime.UtcNow)
            {
                // There are three cases. With no stored token, the authorisation code is used to
                // get one. With an expired token and a refresh token still in date, the token is
                // refreshed. With an expired token whose refresh expiry has also passed, or was
                // never stored and so is MinValue, the cache is cleared and the method throws.
                if (string.IsNullOrWhiteSpace(token))
                {
                    _logger.LogMessage("Acquiring access token!", LogLevel.Info);
                    token = _total_synergy_service.GetToken(public_key, private_key, token_url, request_token, out token_expiry, out refresh_token);
                }
                else if (refresh_token_expiry_datetime > DateTime.UtcNow)
                {
                    _logger.LogMessage("Access token has expired, requesting refresh token!", LogLevel.Info);
                    token = _total_synergy_service.RefreshToken(public_key, private_key, refresh_token_url, refresh_token, out token_expiry, out refresh_token);
                }
                else
                {
                    ClearTokenSettings();
                    throw new Exception("Unable to generate access token as the refresh access token is expired. Please login to Total Synergy using the 'Authorise' button from oblazo Synergy Administrator before we can continue");
                }
                // The refresh expiry is derived from the new access expiry instead of being
                // returned by the service: one day earlier, then one month later. For example, an
                // access expiry on the 10th at 10:30 gives a refresh expiry on the 9th of the
                // following month at 10:30.
                DateTime refresh_date = DateTime.ParseExact(token_expiry, _date_format, CultureInfo.InvariantCulture);
                // Refresh token has 1 month expiry after the acess token is only 30 mins (this is the docs say)
                refresh_date = refresh_date.AddDays(-1);
                refresh_date = refresh_date.AddMonths(1);
                refresh_token_expiry_datetime_string = refresh_date.ToString(_date_format, CultureInfo.InvariantCulture);

                // Only this branch writes back, so a token that is still valid leaves the settings
                // untouched.
                _server_settings["TotlSynergyAccessToken"] = token;
                _server_settings["TotlSynergyRefreshToken"] = refresh_token;
                _server_settings["TotlSynergyTokenExpiry"] = token_expiry;
                _server_settings["TotlSynergyRefreshTokenExpiry"] = refresh_token_expiry_datetime_string;
            }
            _logger.LogMessage("Load Access settings finished", LogLevel.Info);
        }

        /// <summary>
        /// Blanks the cached token values but keeps the authorisation code and the last updated
        /// date. When a code is stored, the next run therefore goes through the GetToken path.
        /// </summary>
        private void ClearTokenSettings()
        {
            _server_settings["TotlSynergyAccessToken"] = string.Empty;
            _server_settings["TotlSynergyRefreshToken"] = string.Empty;
            _server_settings["TotlSynergyTokenExpiry"] = string.Empty;
            _server_settings["TotlSynergyRefreshTokenExpiry"] = string.Empty;
        }

        /// <summary>
        /// Fetches jobs page by page: either every job with statusTypeId=0, or the jobs matching a
        /// single job number. It adds one Project per item with its address, status, type, manager,
        /// primary contact and custom fields. Manager and primary contact are reused from _contacts
        /// and _companies when already imported; otherwise they are fetched through
        /// GetProjectContactOrCompanyData and cached. A failure on any page is logged and ends
        /// paging for this call, keeping the projects from earlier pages.
        /// </summary>
        private void ImportProjects(string token, string api_base_url, string org_name, string project_number_filter = null)
        {
            if (EntityIsExcluded(ConnectorMappingEntityType.Project))
            {
                return;
            }

            bool has_next_page = true;

            // Whenever the project number filter is set in the debug extract, it is guaranteed to be only one value i.e. project number.
            // For web connector, it is always empty
            if (project_number_filter != null)
            {
                // The number is URL-encoded before it goes into the query, so spaces or an
                // ampersand in a job number do not break the query string.
                project_number_filter = WebUtility.UrlEncode(project_number_filter);
            }

            // With a filter, the statusTypeId parameter is dropped and the job number takes its
            // place.
            string base_url = string.IsNullOrWhiteSpace(project_number_filter) ? api_base_url + "/Organisation/" + org_name + "/Projects?IncludeCustomFields=true&statusTypeId=0" : api_base_url + "/Organisation/" + org_name + "/Projects?IncludeCustomFields=true&projectNumber=" + project_number_filter;

            ConnectorConfigInfo only_last_updated_configuration = _connector_instance.configuration.FirstOrDefault(c => c.name == "Only import the jobs created/updated after the last connector run");
            // The incremental filter applies only when the configuration value is exactly 1 and a
            // previous full import stored a timestamp. When it applies, it is added to filtered
            // and unfiltered requests alike.
            if (!string.IsNullOrWhiteSpace(only_last_updated_configuration?.value) && only_last_updated_configuration.value == "1" && LastUpdatedDateTime > DateTime.MinValue)
            {
                base_url += "&UpdatedDate=" + LastUpdatedDateTime.ToString(_attribute_date_format, CultureInfo.InvariantCulture);
            }

            _logger.LogMessage("Import jobs started", LogLevel.Default);
            string url = base_url;
            while (has_next_page)
            {

                #region [Request Data]
                try
                {
                    DataObject data_object = JsonConvert.DeserializeObject<DataObject>(_total_synergy_service.GetData(url, token));
                    #endregion [Request Data]

                    #region [Import Data]

                    if (data_object != null && data_object.items != null)
                    {
                        foreach (DataItem item in data_object.items)
                        {
                            // add address to the model
                            #region [Address]
                            var name = RemoveInvalidWindowsCharacters(item.name);
                            ImportModelAddress address_model = null;
                            if (item.address !=null)// address_model for Total Synergy project
                            {
                                // A coordinate of exactly 0 is stored as null, so an unset
                                // latitude or longitude is not passed on as a real position.
                                // GetImportModelAddress copies coordinates without this check.
                                address_model = new ImportModelAddress()
                                {
                                    Address1 = item.address.address1,
                                    Address2 = item.address.address2,
                                    Suburb = item.address.town,
                                    State = item.address.state,
                                    Country = item.address.country,
                                    PostCode = item.address.zipCode,
                                    Latitude = item.address.latitude != 0 ? item.address.latitude : (double?)null,
                                    Longitude = item.address.longitude != 0 ? item.address.longitude : (double?)null
                                };
                            }
                           
                            #endregion [Address]

                            Contact project_manager = null;
                            Contact project_primary_contact = null;
                            Company project_primary_contact_company = null;

                            // The manager and primary contact are resolved only when contacts or
                            // companies are imported, since either kind of entity may be created
                            // from them.
                            if (!EntityIsExcluded(ConnectorMappingEntityType.Contact) || !EntityIsExcluded(ConnectorMappingEntityType.Company))
                            {

                                // add contacts as well as manager to the model. Project manager is added to Contact table as staff.
                                #region [Project Manager]
                                if (!string.IsNullOrWhiteSpace(item.managerId) && item.managerId != "0" && !_contacts.TryGetValue(item.managerId, out project_manager))
                                {
                                    // A managerId that is blank or 0 means there is no manager. An
                                    // id already in _contacts reuses that Contact through the out
                                    // parameter, so only unseen managers cost a request.
                                    // CreateProjectContact returns null when the contact ID field
                                    // is unmapped, and the manager attribute then stays null.
                                    var project_contact_or_company_data = GetProjectContactOrCompanyData(token, api_base_url, org_name, item.managerId, item.id);
                                    project_manager = CreateProjectContact(project_contact_or_company_data);
                                    if (project_manager != null)
                                    {
                                        // Caching under the manager id means a manager shared by
                                        // many jobs is requested only once per run.
                                        _contacts[item.managerId] = project_manager;
                                        _import_model.Contacts.Add(project_manager);
                                    }
                                }
                                #endregion [Project Manager]

                                // add contacts and companies to the model
                                #region [Project Primary Contact as Contact or Company]
                                if (!string.IsNullOrWhiteSpace(item.primaryContactId) && item.primaryContactId != "0" && !_contacts.TryGetValue(item.primaryContactId, out project_primary_contact) && !_companies.TryGetValue(item.primaryContactId, out project_primary_contact_company))
                                {
                                    // This runs only when the id is in neither _contacts nor
                                    // _companies. Because of short-circuiting, the company lookup
                                    // happens only after the contact lookup misses. A cached
                                    // contact therefore leaves project_primary_contact_company
                                    // null, and a cached company leaves project_primary_contact
                                    // null.
                                    var project_primary_contact_or_company_data = GetProjectContactOrCompanyData(token, api_base_url, org_name, item.primaryContactId, item.id);
                                    if (project_primary_contact_or_company_data?.contact != null)
                                    {
                                        // Customer and Supplier contact types become a Contact.
                                        // Every other contact type is treated as a company and
                                        // built with CreateProjectCompany.
                                        if (project_primary_contact_or_company_data.contact.contactTypeId == (int)TotalSynergyConstants.ContactType.Customer || project_primary_contact_or_company_data.contact.contactTypeId == (int)TotalSynergyConstants.ContactType.Supplier)
                                        {
                                            project_primary_contact = CreateProjectContact(project_primary_contact_or_company_data);
                                            if (project_primary_contact != null)
                                            {
                                                _contacts[item.primaryContactId] = project_primary_contact;
                                                _import_model.Contacts.Add(project_primary_contact);
                                            }
                                        }
                                        else
                                        {
                                            project_primary_contact_company = CreateProjectCompany(project_primary_contact_or_company_data);
                                            if (project_primary_contact_company != null)
                                            {
                                                _companies[item.primaryContactId] = project_primary_contact_company;
                                                _import_model.Companies.Add(project_primary_contact_company);
                                            }
                                        }
                                    }
                                }
                                #endregion [Project Primary Contact as Contact or Company]
                            }


                            #region[EnumValue]

                            // A blank type or status leaves its EnumValue empty, so the attribute
                            // receives an empty EnumValue instead of null.
                            EnumValue project_type_enum = new EnumValue();
                            EnumValue project_status_enum = new EnumValue();

                            if (!string.IsNullOrWhiteSpace(item.projectType))
                            {
                                project_type_enum.string_value = item.projectType;
                            }


                            if (!string.IsNullOrWhiteSpace(item.status))
                            {
                                project_status_enum.string_value = item.status;
                            }

                            #endregion[EnumValue]

                            #region [AttributeList]

                            // Dates pass through SpecifyDateKind. Start and end dates are marked
                            // Local as date-only values, and created and updated dates are marked
                            // Utc; the clock values themselves are not converted.
                            var attributes_list = AttributeList.Create(
                                CreateAttrib("Total Synergy Project ID", item.id),
                                CreateAttrib("Total Synergy Project #", item.projectNumber),
                                CreateAttrib("Total Synergy Project Name", item.name),
                                CreateAttrib("Project Status Name", item.statusName),
                                CreateAttrib("Project Start Date", SpecifyDateKind(item.start, isDateOnly: true)),
                                CreateAttrib("Project End Date", SpecifyDateKind(item.end, isDateOnly: true)),
                                CreateAttrib("Is the Project active", item.isActive),
                                CreateAttrib("Is Default", item.isDefault),
                                CreateAttrib("Is Office Project", item.isOfficeProject),
                                CreateAttrib("Project Created Date in Total Synergy", SpecifyDateKind(item.createdDate, isDateOnly: false)),
                                CreateAttrib("Project Updated Date in Total Synergy", SpecifyDateKind(item.updatedDate, isDateOnly: false)),
                                CreateAttrib("Project Address", address_model),
                                CreateAttrib("Total Synergy Project Number Prefix", item.prefix),
                                CreateAttrib("Total Synergy Project Number Suffix", item.suffix),
                                CreateAttrib("Total Synergy Project Number", item.number),
                                CreateAttrib("Total Synergy Project Status", project_status_enum),
                                CreateAttrib("Total Synergy Project Type", project_type_enum),
                                CreateAttrib("Total Synergy Project Manager", project_manager),
                                CreateAttrib("Total Synergy Project Primary Contact", project_primary_contact),
                                CreateAttrib("Total Synergy Project Office", item.office),
                                CreateAttrib("Total Synergy Project Primary Contact Company", project_primary_contact_company)
                                );

                            #endregion [AttributeList]

                            #region [Project (AttributedImportEntity)]
                            // Name is the job name with characters invalid in Windows paths or
                            // file names replaced by spaces, while the name attribute above keeps
                            // the raw value.
                            Project project = new Project()
                            {
                                Name = name,
                                Description = item.scope,
                                Attributes = attributes_list

                            };
                            #endregion [Project (AttributedImportEntity)]

                            #region [Project (MultipleIdentity)]
                            // The ID identity is registered first because ImportNotes takes the
                            // UniqueID of the first AttributeIdentity to match notes by project
                            // id. The job number and then the cleaned Name follow as further
                            // identities.
                            project.IdentifyByAttribute(ResolveMappedAttrib(project, "Total Synergy Project ID"));
                            project.IdentifyByAttribute(ResolveMappedAttrib(project, "Total Synergy Project #"));
                            project.IdentifyByProperty("Name");
                            #endregion [Project (MultipleIdentity)]

                            #region [Custom Fields]
                            // Custom field attributes are added only when some mapping targets a
                            // custom field. Each field's value is converted by
                            // CreateAttributeForCustomField and skipped when that returns null.
                            if (CustomFieldsAreMapped(ConnectorMappingEntityType.Project))
                            {
                                foreach (var custom_field in item.customFields)
                                {
                                    Attribute attribute = CreateAttributeForCustomField(custom_field);
                                    if (attribute != null)
                                    {
                                        project.Attributes.Add(attribute);
                                    }
                                }
                            }
                            #endregion [Custom Fields]
                            _logger.LogMessage("Added job " + item.id + " - " + project.Name + " to the import list", LogLevel.Info);
                            _import_model.Projects.Add(project);
                            // Add throws when the same project id is already present, for example
                            // when two job-number filters return the same job. The catch below
                            // then logs the error and stops paging for this call.
                            _projects.Add(item.id, project);
                        }

                        // hasNext controls paging here. The next URL is the base plus &page=
                        // currentPage + 1, so after page 1 the request ends in &page=2.
                        has_next_page = data_object.hasNext;

                        if (has_next_page)
                        {
                            _logger.LogMessage("There are more jobs to get.", LogLevel.Info);

                            url = string.Format("{0}&page={1}", base_url, data_object.currentPage + 1);
                        }
                    }
                    else
                    {
                        has_next_page = false;
                    }


                    #endregion [Import Data]
                }
                catch (Exception ex)
                {
                    // Logs the failing page URL and stops paging. Projects already added stay in
                    // the model and in _projects.
                    _logger.LogMessage(string.Format("Error in importing jobs: {0}", ex), LogLevel.Error);
                    if (!string.IsNullOrWhiteSpace(url))
                    {
                        _logger.LogMessage("Url when error happened: " + url, LogLevel.Error);
                    }
                    has_next_page = false;
                }
            }

            _logger.LogMessage("Import jobs finished", LogLevel.Default);
        }

        #region[Getting Project Contact or Project Company information by id]

        /// <summary>
        /// Looks up one contact as linked to one project through the ProjectContacts endpoint and
        /// returns the first item. It returns null when the response is blank, has no items or the
        /// request fails. Failures are logged, not thrown, so a failed lookup does not stop the job
        /// import.
        /// </summary>
        private ProjectContactItem GetProjectContactOrCompanyData(string token, string api_base_url, string org_name, string contact_id, string project_id)
        {
            string url = api_base_url + "/Organisation/" + org_name + "/ProjectContacts?ContactId=" + contact_id + "&ProjectId=" + project_id;
            try
            {
                var data_obj_json = _total_synergy_service?.GetData(url, token);
                if (string.IsNullOrWhiteSpace(data_obj_json))
                {
                    return null;
                }
                ProjectContactData contact_data_object = JsonConvert.DeserializeObject<ProjectContactData>(data_obj_json);
                if (contact_data_object?.items == null)
                {
                    return null;
                }
                return contact_data_object.items.FirstOrDefault();

            }
            catch (Exception ex)
            {
                _logger?.LogMessage(string.Format("Error in getting project manager or primary contact data: {0}", ex), LogLevel.Error);
                if (!string.IsNullOrWhiteSpace(url))
                {
                    _logger?.LogMessage("Url when error happened: " + url, LogLevel.Error);
                }
            }
            return null;
        }
        #endregion[Getting Project Contact or Project Company information by id]

        #region[Create Project Manager and Project Primary Contact]

        /// <summary>
        /// Builds a Contact from the contact inside a project contact item, with the same attribute
        /// names CreateContact uses, except that there is no staff type name and the unique id
        /// always comes from cardId. Returns null when the contact ID source field is unmapped or
        /// when the item or its contact is missing. Identity is the ID attribute first, then Email;
        /// a null email becomes an empty string.
        /// </summary>
        private Contact CreateProjectContact(ProjectContactItem project_contact_item)
        {
            if (!IsSourceFieldMapped("Contact Total Synergy ID"))
            {
                return null;
            }
            if (project_contact_item == null)
            {
                return null;
            }
            if (project_contact_item.contact == null)
            {
                return null;
            }
            var contact_data = project_contact_item.contact;

            #region[EnumValue]
            EnumValue contact_status_enum = new EnumValue();

            if (!string.IsNullOrWhiteSpace(contact_data.contactStatus))
            {
                contact_status_enum.string_value = contact_data.contactStatus;
            }

            #endregion[EnumValue]

            #region [AttributeList]
            var attributes_list = AttributeList.Create(
                CreateAttrib("Contact Total Synergy ID", contact_data.id),
                CreateAttrib("Contact Is Staff", contact_data.isStaff),
                CreateAttrib("Contact Role", contact_data.rolesDisplay),
                CreateAttrib("Contact Job Title", contact_data.jobTitle),
                CreateAttrib("Contact Home Address", GetImportModelAddress(contact_data.addressHome)),
                CreateAttrib("Contact Work Address", GetImportModelAddress(contact_data.addressWork)),
                CreateAttrib("Contact Other Addess", GetImportModelAddress(contact_data.addressOther)),
                CreateAttrib("Contact Postal Address", GetImportModelAddress(contact_data.addressPostal)),
                CreateAttrib("Contact Web Site", contact_data.website),
                CreateAttrib("Contact Type", contact_data.typeDisplay),
                CreateAttrib("Contact Profile Image URL", contact_data.profileImageURL),
                CreateAttrib("Contact Mobile", contact_data.phones?.mobile),
                CreateAttrib("Contact Phone", contact_data.phones?.phone),
                CreateAttrib("Contact Work Phone", contact_data.phones?.phone2),
                CreateAttrib("Contact Other Phone", contact_data.phones?.phone3),
                CreateAttrib("Contact Twitter", contact_data.phones?.twitter),
                CreateAttrib("Contact LinkedIn", contact_data.phones?.linkedin),
                CreateAttrib("Contact Skype", contact_data.phones?.skypeName),
                CreateAttrib("Contact Salutation", contact_data.salutation),
                CreateAttrib("Contact Email2", contact_data.email2),
                CreateAttrib("Contact Email3", contact_data.email3),
                CreateAttrib("Contact Email4", contact_data.email4),
                CreateAttrib("Contact Unique ID (Modifiable)", contact_data.cardId),
                CreateAttrib("Contact Status", contact_status_enum)
                );

            #endregion [AttributeList]


            var project_contact = new Contact()
            {
                FirstName = contact_data.firstName,
                LastName = contact_data.lastName,
                Email = contact_data.email ?? "",
                Attributes = attributes_list
            };
            #region [Contact (MultipleIdentity)]
            project_contact.IdentifyByAttribute(ResolveMappedAttrib(project_contact, "Contact Total Synergy ID"));
            project_contact.IdentifyByProperty("Email");

            #endregion [Contact (MultipleIdentity)]

            #region [Custom Fields]
            if (contact_data.customFields != null && CustomFieldsAreMapped(ConnectorMappingEntityType.Contact))
            {
                foreach (var custom_field in contact_data.customFields)
                {
                    Attribute attribute = CreateAttributeForCustomField(custom_field);
                    if (attribute != null)
                    {
                        project_contact.Attributes.Add(attribute);
                    }
                }
            }
            #endregion [Custom Fields]

            return project_contact;
        }

        #endregion[Create Project Manager and Project Primary Contact]

        #region [Create Primary Contact Company]

        /// <summary>
        /// Builds a Company from the contact record of a project contact item, and returns null
        /// unless the company ID source field is mapped. The home, work, other and postal addresses
        /// feed the street, billing, other and postal company addresses. StaffContacts starts empty
        /// because staff are not known from this record.
        /// </summary>
        private Company CreateProjectCompany(ProjectContactItem project_company_item)
        {
            if (!IsSourceFieldMapped("Total Synergy Company ID"))
            {
                return null;
            }
            if (project_company_item?.contact == null)
            {
                return null;
            }

            var company_data = project_company_item.contact;

            #region[EnumValue]
            EnumValue company_status_enum = new EnumValue();

            if (!string.IsNullOrWhiteSpace(company_data.contactStatus))
            {
                company_status_enum.string_value = company_data.contactStatus;
            }

            #endregion[EnumValue]

            #region [AttributeList]
            var attributes_list = AttributeList.Create(
                CreateAttrib("Total Synergy Company ID", company_data.id),
                CreateAttrib("Company Role", company_data.rolesDisplay),
                CreateAttrib("Company Email Domain", company_data.emailDomain),
                CreateAttrib("Company Street Address", GetImportModelAddress(company_data.addressHome)),
                CreateAttrib("Company Billing Address", GetImportModelAddress(company_data.addressWork)),
                CreateAttrib("Company Other Addess", GetImportModelAddress(company_data.addressOther)),
                CreateAttrib("Company Postal Address", GetImportModelAddress(company_data.addressPostal)),
                CreateAttrib("Company Website", company_data.website),
                CreateAttrib("Company Profile Image URL", company_data.profileImageURL),
                CreateAttrib("Company Mobile", company_data.phones?.mobile),
                CreateAttrib("Company Phone", company_data.phones?.phone),
                CreateAttrib("Company Work Phone", company_data.phones?.phone2),
                CreateAttrib("Company Other Phone", company_data.phones?.phone3),
                CreateAttrib("Company Twitter", company_data.phones?.twitter),
                CreateAttrib("Company LinkedIn", company_data.phones?.linkedin),
                CreateAttrib("Company Skype", company_data.phones?.skypeName),
                CreateAttrib("Company ABN", company_data.abn),
                CreateAttrib("Company ACN", company_data.acn),
                CreateAttrib("Company Email2", company_data.email2),
                CreateAttrib("Company Email3", company_data.email3),
                CreateAttrib("Company Email4", company_data.email4),
                CreateAttrib("Company Status", company_status_enum)
                );

            #endregion [AttributeList]


            var project_company = new Company()
            {
                Name = company_data.name,
                Attributes = attributes_list,
                StaffContacts = new List<Contact> { }
            };
            #region [Contact (MultipleIdentity)]
            project_company.IdentifyByAttribute(ResolveMappedAttrib(project_company, "Total Synergy Company ID"));
            project_company.IdentifyByProperty("Name");
            #endregion [Contact (MultipleIdentity)]

            #region [Custom Fields]
            if (company_data.customFields!= null && CustomFieldsAreMapped(ConnectorMappingEntityType.Company))
            {
                foreach (var custom_field in company_data.customFields)
                {
                    Attribute attribute = CreateAttributeForCustomField(custom_field);
                    if (attribute != null)
                    {
                        project_company.Attributes?.Add(attribute);
                    }
                }
            }
            #endregion [Custom Fields]

            return project_company;
        }

        #endregion[Create Primary Contact Company]

        #region [Create Primary Contact Company via API]

        /// <summary>
        /// Builds a company from a contact record, using contact_data when it is supplied and
        /// otherwise fetching the record by id from Contacts/GetContact. Any blank argument returns
        /// null before a request is made. CreateCompany is called without a staff map, so the
        /// company gets no staff, and it returns null when the record's type is set but is not
        /// Company. Request or parse failures are logged and return null.
        /// </summary>
        private Company CreateProjectCompany(string token, string api_base_url, string org_name, string contact_id, ContactItem contact_data = null)
        {
            if (string.IsNullOrWhiteSpace(api_base_url) || string.IsNullOrWhiteSpace(org_name) || string.IsNullOrWhiteSpace(contact_id) || string.IsNullOrWhiteSpace(token))
            {
                return null;
            }
            string url = api_base_url + "/Organisation/" + org_name + "/Contacts/GetContact?ContactId=" + contact_id;
            try
            {
                ContactItem contact_data_item = contact_data;
                if (contact_data == null)
                {
                    var data_obj_json = _total_synergy_service?.GetData(url, token);
                    if (string.IsNullOrWhiteSpace(data_obj_json))
                    {
                        return null;
                    }
                    contact_data_item = JsonConvert.DeserializeObject<ContactItem>(data_obj_json);
                }
                return CreateCompany(contact_data_item, null);
            }
            catch (Exception ex)
            {
                _logger?.LogMessage(string.Format("Error in importing project primary contact company: {0}", ex), LogLevel.Error);
                if (!string.IsNullOrWhiteSpace(url))
                {
                    _logger?.LogMessage("Url when error happened: " + url, LogLevel.Error);
                }
            }
            return null;
        }

        #endregion[Create Primary Contact Company via API]

        #region [Create Notes]

        /// <summary>
        /// Attaches the notes gathered by GetProjectNotes to each project in the model whose first
        /// attribute identity matches a note's project id, replacing that project's Notes. Projects
        /// without matching notes keep their Notes unchanged.
        /// </summary>
        private void ImportNotes(string token, string api_base_url, string org_name)
        {


            _logger.LogMessage("Import notes started", LogLevel.Default);
            Dictionary<string, List<ProjectNote>> project_notes_dictionary = GetProjectNotes(token, api_base_url, org_name);
            foreach (Project project in _import_model.Projects)
            {
                if (project?.Identity is MultipleIdentity identity)
                {
                    var project_id_attribute = identity.Identities?.FirstOrDefault(x => x is AttributeIdentity);
                    var project_id = project_id_attribute?.UniqueID;
                    if (!string.IsNullOrWhiteSpace(project_id) && project_notes_dictionary.TryGetValue(project_id, out var project_notes))
                    {
                        project.Notes = project_notes;
                    }
                }
            }

            _logger.LogMessage("Import notes finished", LogLevel.Info);
        }

        /// <summary>
        /// Pages through all project-context notes and groups them by the project id on each note's
        /// first link. A note is kept only when its author's contact id is in _contacts, so
        /// contacts must be imported first; otherwise the note is logged and skipped. Notes for
        /// projects that were not imported are still collected but never attached. An error on a
        /// page is logged and ends paging, returning the notes gathered so far.
        /// </summary>
        private Dictionary<string, List<ProjectNote>> GetProjectNotes(string token, string api_base_url, string org_name)
        {
            Dictionary<string, List<ProjectNote>> result = new Dictionary<string, List<ProjectNote>>();
            try
            {
                string url = api_base_url + "/Organisation/" + org_name + "/Notes?criteria.contextType=project";
                bool has_next_page = true;
                while (has_next_page)
                {
                    try
                    {
                        // Cleared first so that a null page, which hits continue, or an exception
                        // both end the loop. Only a successful page with hasNext sets it again.
                        has_next_page = false;

                        NoteDataObject note_data_object = JsonConvert.DeserializeObject<NoteDataObject>(_total_synergy_service.GetData(url, token));
                        if (note_data_object == null || note_data_object.items == null) continue;
                        foreach (var item in note_data_object.items)
                        {
                            // Only the first link is read. A note without links, or without a
                            // project id on its first link, is skipped.
                            var project_id = item.links?.FirstOrDefault()?.projectId?.ToString();
                            if (!string.IsNullOrWhiteSpace(project_id))
                            {
                                // Missing text becomes empty, a missing date becomes
                                // DateTime.MinValue and a blank subject becomes Note. The note id
                                // becomes ExternalID, which is also the note's identity.
                                var project_note = new ProjectNote
                                {
                                    Body = item.text ?? string.Empty,
                                    CreatedDate = item.date ?? DateTime.MinValue,
                                    ExternalID = item.id,
                                    Subject = string.IsNullOrWhiteSpace(item.subject) ? "Note" : item.subject
                                };
                                if (!_contacts.TryGetValue(item.contactId, out Contact contact))
                                {
                                    if (_projects.TryGetValue(project_id, out Project project))
                                    {
                                        _logger.LogMessage("Unable to add note '" + project_note.Subject + "' for project '" + project.Name + "' to import model. Contact id '" + item.contactId + "' is missing or inactive.", LogLevel.Info);
                                    }
                                    else
                                    {
                                        _logger.LogMessage("Unable to add note '" + project_note.Subject + "' to import model. Contact id '" + item.contactId + "' is missing or inactive.", LogLevel.Info);
                                    }
                                    continue;
                                }
                                project_note.From = contact;
                                project_note.IdentifyByProperty("ExternalID");

                                if (!result.ContainsKey(project_id))
                                {
                                    result[project_id] = new List<ProjectNote>();
                                }
                                result[project_id].Add(project_note);



                            }
                        }
                        has_next_page = note_data_object.hasNext;

                        if (has_next_page)
                        {
                            // Note paging uses criteria.page instead of page and rebuilds the
                            // whole URL; for example, currentPage 1 requests criteria.page=2.
                            url = string.Format("{0}/Organisation/{1}/Notes?criteria.contextType=project&criteria.page={2}", api_base_url, org_name, note_data_object.currentPage + 1);
                            has_next_page = true;
                            _logger.LogMessage(string.Format("There are more notes to get. Next page:{0}\\{1}", note_data_object.currentPage + 1, note_data_object.totalPages), LogLevel.Info);

                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage(string.Format("Error in importing notes: {0}", ex), LogLevel.Error);
                        if (!string.IsNullOrWhiteSpace(url))
                        {
                            _logger.LogMessage("Url when error happened: " + url, LogLevel.Error);
                        }
                        has_next_page = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers failures outside the page loop. In either case, the dictionary gathered
                // so far is returned.
                _logger.LogMessage(string.Format("Error in importing notes: {0}", ex), LogLevel.Error);
            }
            return result;
        }

        #endregion [Create Notes]

        #region [Create Contacts]
        /// <summary>
        /// Creates the staff map and fills it with one pass over active contacts. A second pass
        /// over inactive contacts runs only when the configuration value for inactive contacts is
        /// exactly 1. company_staff is assigned before any early return, so the caller always
        /// receives a dictionary, which is empty when contacts are excluded or the contact ID field
        /// is unmapped.
        /// </summary>
        private void ImportContacts(string token, string api_base_url, string org_name, out Dictionary<string, List<Contact>> company_staff)
        {
            company_staff = new Dictionary<string, List<Contact>>();

            if (EntityIsExcluded(ConnectorMappingEntityType.Contact))
            {
                return;
            }
            if (!IsSourceFieldMapped("Contact Total Synergy ID"))
            {
                _logger.LogMessage("Import contacts skipped. Contact Total Synergy ID is not mapped.", LogLevel.Default);
                return;
            }
            bool importInactiveContacts = _connector_instance.configuration.FirstOrDefault(c => c.name == "Import inactive contacts")?.value == "1";

            try
            {
                ImportContacts(token, api_base_url, org_name, company_staff, true);
                if (importInactiveContacts)
                {
                    ImportContacts(token, api_base_url, org_name, company_staff, false);
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage(string.Format("Error in importing contacts: {0}", ex), LogLevel.Error);
            }
            _logger.LogMessage("Import contacts finished", LogLevel.Default);
        }

        /// <summary>
        /// Pages through individual, personnel and staff contacts but not companies, builds each
        /// with CreateContact and records it under its parent company id in company_staff. Every
        /// contact that is built is added to the model, while _contacts keeps the first contact per
        /// id. With an email filter, the request carries contactEmail and no active criterion.
        /// </summary>
        private void ImportContacts(string token, string api_base_url, string org_name, Dictionary<string, List<Contact>> company_staff, bool active_contacts, string contact_email_filter = null)
        {
            // activeId=0 asks for inactive contacts; the active pass adds no criterion.
            string active_only_criteria = active_contacts ? string.Empty : "&criteria.activeId=0";
            if (contact_email_filter != null)
            {
                contact_email_filter = WebUtility.UrlEncode(contact_email_filter);
            }
            string url_base = string.IsNullOrWhiteSpace(contact_email_filter) ? api_base_url + "/Organisation/" + org_name + "/Contacts?ShowCompany=false&ShowPersonnel=true&ShowIndividual=true&InvoiceContactsOnly=false&IncludeCustomFields=true&ShowStaff=true" + active_only_criteria : api_base_url + "/Organisation/" + org_name + "/Contacts?ShowCompany=false&ShowPersonnel=true&ShowIndividual=true&InvoiceContactsOnly=false&IncludeCustomFields=true&ShowStaff=true&contactEmail=" + contact_email_filter;
            _logger.LogMessage("Import " + (active_contacts ? "active" : "inactive") + " contacts started", LogLevel.Default);
            bool has_next_page = true;
            string url = url_base;
            while (has_next_page)
            {
                try
                {
                    _logger.LogMessage("Getting contact list started", LogLevel.Info);
                    has_next_page = false;
                    ContactDataObject contact_data_object = JsonConvert.DeserializeObject<ContactDataObject>(_total_synergy_service.GetData(url, token));

                    if (contact_data_object != null && contact_data_object.items != null)
                    {
                        foreach (var item in contact_data_object.items)
                        {
                            if (CreateContact(item) is Contact contact)
                            {
                                // A parentContactID that is blank or 0 means the contact has no
                                // parent company. Otherwise the contact joins that company's list,
                                // which ImportCompanies later assigns as StaffContacts.
                                if (!string.IsNullOrWhiteSpace(item.parentContactID) && !item.parentContactID.Equals("0"))
                                {
                                    if (company_staff.TryGetValue(item.parentContactID, out List<Contact> value))
                                    {
                                        value.Add(contact);
                                    }
                                    else
                                    {
                                        value = new List<Contact> { contact };
                                        company_staff.Add(item.parentContactID, value);
                                    }
                                }

                                _import_model.Contacts.Add(contact);
                                _logger.LogMessage("Contact " + contact.FirstName + " " + contact.LastName + " added to import", LogLevel.Info);
                                _contacts.TryAdd(item.id, contact);
                            }
                        }

                        // A page whose body or item list is null leaves has_next_page false and so
                        // ends paging.
                        has_next_page = contact_data_object.hasNext;

                        if (has_next_page)
                        {
                            url = string.Format("{0}&page={1}", url_base, contact_data_object.currentPage + 1);
                            has_next_page = true;
                        }
                    }

                }
                catch (Exception ex)
                {
                    // The logged URL is url_base, without the page parameter. Paging stops, and
                    // contacts from earlier pages remain in the model.
                    _logger.LogMessage(string.Format("Error in importing contacts: {0}", ex), LogLevel.Error);
                    if (!string.IsNullOrWhiteSpace(url_base))
                    {
                        _logger.LogMessage("Url when error happened: " + url_base, LogLevel.Error);
                    }
                    has_next_page = false;
                }
            }
        }
        #region [Create Staff contact for company]
        /// <summary>
        /// Replaces the company's StaffContacts with every contact whose parent is company_id,
        /// fetched page by page with parentContactId. Starting from a new list discards any staff
        /// attached earlier from company_staff. A contact already in _contacts is reused and not
        /// added to the model again; new contacts are built with CreateContact, added to the model
        /// and cached. company_id must be a key of _companies, or the first line throws.
        /// </summary>
        private void ImportStaffForCompany(string token, string api_base_url, string org_name, string company_id)
        {
            _companies[company_id].StaffContacts = new List<Contact>();

            var url_base = api_base_url + "/Organisation/" + org_name + "/Contacts?ShowCompany=false&ShowPersonnel=true&ShowIndividual=true&InvoiceContactsOnly=false&IncludeCustomFields=true&ShowStaff=true&parentContactId=" + company_id ;

            var has_next_page = true;
            var url = url_base;
            while (has_next_page)
            {
                try
                {
                    #region [Get Data]
                    has_next_page = false;
                    ContactDataObject contact_data_object = JsonConvert.DeserializeObject<ContactDataObject>(_total_synergy_service.GetData(url, token));
                    #endregion
                    #region[Create Staff Contacts]
                    // continue jumps to the loop test with has_next_page already false, so a null
                    // page ends paging.
                    if (contact_data_object?.items == null) continue;
                    foreach (var item in contact_data_object.items)
                    {
                        // TryGetValue sets value to null on a miss, so value == null below marks a
                        // contact built here rather than reused.
                        var contact = _contacts.TryGetValue(item.id, out Contact value) ? value : CreateContact(item);

                        if (contact != null)
                        {
                            if (value == null)
                            {
                                _import_model.Contacts.Add(contact);
                                _logger.LogMessage("Contact " + contact.FirstName + " " + contact.LastName + " added to import", LogLevel.Info);
                                _contacts.TryAdd(item.id, contact);
                            }

                            // The contact joins the staff list whether it was reused or newly
                            // built.
                            _companies[company_id].StaffContacts.Add(contact);

                        }
                    }


                    #endregion

                    #region [Check for more pages]
                    // Without hasNext the loop ends here. Otherwise the next page number is
                    // currentPage + 1.
                    if (!contact_data_object.hasNext) continue;
                    url = string.Format("{0}&page={1}", url_base, contact_data_object.currentPage + 1);
                        has_next_page = true;

                    #endregion
                }
                catch (Exception ex)
                {
                    _logger.LogMessage(string.Format("Error in importing contacts: {0}", ex), LogLevel.Error);
                    if (!string.IsNullOrWhiteSpace(url_base))
                    {
                        _logger.LogMessage("Url when error happened: " + url_base, LogLevel.Error);
                    }
                    has_next_page = false;
                }
            }
        }
        #endregion
        /// <summary>
        /// Returns null when the contact ID field is unmapped, when the item is null, or when
        /// typeDisplay is exactly Company, so company records in a contact list are skipped. A
        /// blank typeDisplay is accepted as a contact.
        /// </summary>
        private Contact CreateContact(ContactItem item)
        {
            if (!IsSourceFieldMapped("Contact Total Synergy ID"))
            {
                return null;
            }

            if (item == null || (!string.IsNullOrWhiteSpace(item.typeDisplay) && item.typeDisplay.Equals("Company")))
            {
                return null;
            }

            #region[EnumValue]
            EnumValue contact_status_enum = new EnumValue();

            if (!string.IsNullOrWhiteSpace(item.contactStatus))
            {
                contact_status_enum.string_value = item.contactStatus;
            }

            #endregion[EnumValue]

            #region [AttributeList]
            // The unique id comes from staffCardId for staff and from cardId for everyone else.
            // The staff type name attribute exists only on contacts built here.
            var attributes_list = AttributeList.Create(
                CreateAttrib("Contact Total Synergy ID", item.id),
                CreateAttrib("Contact Is Staff", item.isStaff),
                CreateAttrib("Contact Staff Type Name", item.staffTypeName),
                CreateAttrib("Contact Role", item.rolesDisplay),
                CreateAttrib("Contact Job Title", item.jobTitle),
                CreateAttrib("Contact Home Address", GetImportModelAddress(item.addressHome)),
                CreateAttrib("Contact Work Address", GetImportModelAddress(item.addressWork)),
                CreateAttrib("Contact Other Addess", GetImportModelAddress(item.addressOther)),
                CreateAttrib("Contact Postal Address", GetImportModelAddress(item.addressPostal)),
                CreateAttrib("Contact Web Site", item.website),
                CreateAttrib("Contact Type", item.typeDisplay),
                CreateAttrib("Contact Profile Image URL", item.profileImageURL),
                CreateAttrib("Contact Mobile", item.phones?.mobile),
                CreateAttrib("Contact Phone", item.phones?.phone),
                CreateAttrib("Contact Work Phone", item.phones?.phone2),
                CreateAttrib("Contact Other Phone", item.phones?.phone3),
                CreateAttrib("Contact Twitter", item.phones?.twitter),
                CreateAttrib("Contact LinkedIn", item.phones?.linkedin),
                CreateAttrib("Contact Skype", item.phones?.skypeName),
                CreateAttrib("Contact Salutation", item.salutation),
                CreateAttrib("Contact Email2", item.email2),
                CreateAttrib("Contact Email3", item.email3),
                CreateAttrib("Contact Email4", item.email4),
                CreateAttrib("Contact Unique ID (Modifiable)", (item.isStaff ? item.staffCardId : item.cardId)),
                CreateAttrib("Contact Status", contact_status_enum)
                );
            #endregion [AttributeList]

            var contact = new Contact()
            {
                FirstName = item.firstName,
                LastName = item.lastName,
                Email = item.email ?? "",
                Attributes = attributes_list
            };

            #region [Contact (MultipleIdentity)]
            // Identity is the ID attribute first and Email second; a missing email is stored as an
            // empty string.
            contact.IdentifyByAttribute(ResolveMappedAttrib(contact, "Contact Total Synergy ID"));
            contact.IdentifyByProperty("Email");
            #endregion [Contact (MultipleIdentity)]

            #region [Custom Fields]
            if (item.customFields != null && CustomFieldsAreMapped(ConnectorMappingEntityType.Contact))
            {
                foreach (var custom_field in item.customFields)
                {
                    Attribute attribute = CreateAttributeForCustomField(custom_field);
                    if (attribute != null)
                    {
                        contact.Attributes.Add(attribute);
                    }
                }
            }
            #endregion [Custom Fields]
            return contact;
        }
        #endregion [Create Contacts]

        #region [Create Companies]
        /// <summary>
        /// Mirrors CreateContact's type check: a record is rejected only when typeDisplay is
        /// non-blank and not exactly Company, so blank types are accepted as companies. Unlike
        /// CreateContact and CreateProjectCompany, it does not check whether its ID source field is
        /// mapped.
        /// </summary>
        private Company CreateCompany(ContactItem item, Dictionary<string, List<Contact>> company_staff)
        {
            if (item == null || (!string.IsNullOrWhiteSpace(item.typeDisplay) && !item.typeDisplay.Equals("Company")))
            {
                return null;
            }

            #region[EnumValue]
            EnumValue company_status_enum = new EnumValue();

            if (!string.IsNullOrWhiteSpace(item.contactStatus))
            {
                company_status_enum.string_value = item.contactStatus;
            }

            #endregion[EnumValue]

            #region [AttributeList]

            var attributes_list = AttributeList.Create(
                CreateAttrib("Total Synergy Company ID", item.id),
                CreateAttrib("Company Role", item.rolesDisplay),
                CreateAttrib("Company Email Domain", item.emailDomain),
                CreateAttrib("Company Street Address", GetImportModelAddress(item.addressHome)),
                CreateAttrib("Company Billing Address", GetImportModelAddress(item.addressWork)),
                CreateAttrib("Company Other Addess", GetImportModelAddress(item.addressOther)),
                CreateAttrib("Company Postal Address", GetImportModelAddress(item.addressPostal)),
                CreateAttrib("Company Website", item.website),
                CreateAttrib("Company Profile Image URL", item.profileImageURL),
                CreateAttrib("Company Mobile", item.phones?.mobile),
                CreateAttrib("Company Phone", item.phones?.phone),
                CreateAttrib("Company Work Phone", item.phones?.phone2),
                CreateAttrib("Company Other Phone", item.phones?.phone3),
                CreateAttrib("Company Twitter", item.phones?.twitter),
                CreateAttrib("Company LinkedIn", item.phones?.linkedin),
                CreateAttrib("Company Skype", item.phones?.skypeName),
                CreateAttrib("Company ABN", item.abn),
                CreateAttrib("Company ACN", item.acn),
                CreateAttrib("Company Email2", item.email2),
                CreateAttrib("Company Email3", item.email3),
                CreateAttrib("Company Email4", item.email4),
                CreateAttrib("Company Status", company_status_enum)
                );

            #endregion [AttributeList]

            var company = new Company()
            {
                Name = item.name,
                Attributes = attributes_list,
                StaffContacts = new List<Contact> { }
            };

            #region [Contact (MultipleIdentity)]
            company.IdentifyByAttribute(ResolveMappedAttrib(company, "Total Synergy Company ID"));
            company.IdentifyByProperty("Name");
            #endregion [Contact (MultipleIdentity)]

            #region [Custom Fields]
            if (item.customFields != null && CustomFieldsAreMapped(ConnectorMappingEntityType.Company))
            {
                foreach (var custom_field in item.customFields)
                {
                    Attribute attribute = CreateAttributeForCustomField(custom_field);
                    if (attribute != null)
                    {
                        company.Attributes?.Add(attribute);
                    }
                }
            }
            #endregion [Custom Fields]

            // Staff gathered by the contact import are attached by the company's id. With no map,
            // or no entry for this id, the empty list set above stays.
            if (company_staff != null && item.id != null && company_staff.TryGetValue(item.id, out var staff_contacts))
            {
                company.StaffContacts = staff_contacts;
            }
            return company;
        }

        /// <summary>
        /// Turns one custom field value into an attribute named after the field. It returns null
        /// for a null item or when no value is left. Dates become a date-only attribute, while
        /// single-select, number, text and rich text values, and values of unknown types, are
        /// passed on as strings.
        /// </summary>
        private Attribute CreateAttributeForCustomField(CustomFieldItem item)
        {
            if (item == null)
            {
                return null;
            }

            // Since we don't know what the rules are, 
            // we consider that for client facing apps
            // If you supply an option for a dropdown then this will be set not the dropdown value.

            string attribute_name = item.name;
            string value = item.value;

            switch (item.dataTypeId)
            {
                #region [Single Select Dropdown]
                case (int)TotalSynergyConstants.DataTypeId.SingleSelectDropDown:
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        // A dropdown value is cut after its first $ sign, so 3$Large becomes
                        // Large. When $ is the last character, as in abc$, the value is kept
                        // whole. A blank value falls back to item.number.
                        int index = value.IndexOf('$');
                        if (index >= 0 && value.Length > index + 1)
                        {
                            value = value.Substring(index + 1);
                        }
                    }
                    else
                    {
                        value = item.number;
                    }
                    break;
                #endregion [Single Select Dropdown]

                #region [Date]
                // Tries the day/month/year pattern first, then a general parse with the current
                // culture. If both fail, the case falls through with value unchanged, so the raw
                // text is returned as a string attribute.
                case (int)TotalSynergyConstants.DataTypeId.Date:
                    //"dataTypeValue":"Apr 29 2020 12:00AM"
                    if (DateTime.TryParseExact(item.value, "d/MM/yyyy", new DateTimeFormatInfo(), DateTimeStyles.None, out DateTime value_date) || DateTime.TryParse(item.value, out value_date))
                    {
                        return CreateAttrib(attribute_name, SpecifyDateKind(value_date, isDateOnly: true));
                    }
                    break;
                #endregion [Date]

                #region [Number]
                case (int)TotalSynergyConstants.DataTypeId.Number: // number
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        // An empty number value falls back to item.number. When both are null, the
                        // null check below drops the field.
                        value = item.number;
                    }
                    break;
                #endregion [Number]

                #region [Text]
                case (int)TotalSynergyConstants.DataTypeId.Text:
                    break;
                #endregion [Text]

                #region [Rich Text]
                case (int)TotalSynergyConstants.DataTypeId.Richtext:

                    break;
                #endregion [Rich Text]

            }
            // A null value, including a null text field, yields no attribute; an empty string
            // still produces one.
            if (value == null)
            {
                return null;
            }
            return CreateAttrib(attribute_name, value);
        }

        /// <summary>
        /// Maps an API address onto the import model address, with town going to Suburb and zipCode
        /// to PostCode. Coordinates are copied as they are, including 0.
        /// </summary>
        private ImportModelAddress GetImportModelAddress(Address address)
        {
            if (address == null)
            {
                return null;
            }
            return new ImportModelAddress
            {
                Address1 = address.address1,
                Address2 = address.address2,
                Suburb = address.town,
                State = address.state,
                PostCode = address.zipCode,
                Country = address.country,
                Latitude = address.latitude,
                Longitude = address.longitude
            };
        }

        /// <summary>
        /// Pages through company contacts only, builds each with CreateCompany and attaches staff
        /// from company_staff. With a name filter, the request adds a search term and then keeps
        /// only companies whose name equals the filter, ignoring case, so partial matches from the
        /// search are dropped. Every accepted company is added to the model, while _companies keeps
        /// the first per id.
        /// </summary>
        private void ImportCompanies(string token, string api_base_url, string org_name, Dictionary<string, List<Contact>> company_staff, string company_name_filter = null)
        {

            if (EntityIsExcluded(ConnectorMappingEntityType.Company))
                return;


            _logger.LogMessage("Import companies started", LogLevel.Default);
            try
            {
                string url = api_base_url + "/Organisation/" + org_name + "/Contacts?ShowCompany=true&ShowPersonnel=false&ShowIndividual=false&InvoiceContactsOnly=false&ShowStaff=false";
                if (!string.IsNullOrWhiteSpace(company_name_filter))
                {
                    var encoded_company_name = WebUtility.UrlEncode(company_name_filter);
                    url += "&search=" + encoded_company_name;
                }

                bool has_next_page = true;
                while (has_next_page)
                {
                    try
                    {
                        has_next_page = false;
                        ContactDataObject company_data_object = JsonConvert.DeserializeObject<ContactDataObject>(_total_synergy_service.GetData(url, token));

                        if (company_data_object != null && company_data_object.items != null)
                        {
                            foreach (var item in company_data_object.items)
                            {
                                if (!string.IsNullOrWhiteSpace(company_name_filter) && !company_name_filter.Equals(item.name, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    continue;
                                }
                                if (CreateCompany(item, company_staff) is Company company)
                                {
                                    _import_model.Companies.Add(company);
                                    _logger.LogMessage("Company " + item.name + " added to import", LogLevel.Info);
                                    _companies.TryAdd(item.id, company);
                                }
                            }

                            has_next_page = company_data_object.hasNext;

                            if (has_next_page)
                            {
                                // The next-page URL is rebuilt from the company flags and the page
                                // number alone, so it carries no search term. The name check above
                                // still applies to the items on those pages.
                                url = string.Format("{0}/Organisation/{1}/Contacts?page={2}&ShowCompany=true&ShowPersonnel=false&ShowIndividual=false&InvoiceContactsOnly=false&ShowStaff=false", api_base_url, org_name, company_data_object.currentPage + 1);
                                has_next_page = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage(string.Format("Error in importing contacts: {0}", ex), LogLevel.Error);
                        if (!string.IsNullOrWhiteSpace(url))
                        {
                            _logger.LogMessage("Url when error happened: " + url, LogLevel.Error);
                        }
                        has_next_page = false;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage(string.Format("Error in importing companies: {0}", ex), LogLevel.Error);
            }
            _logger.LogMessage("Importing companies finished", LogLevel.Default);
        }

        /// <summary>
        /// Fetches a single contact record by id and adds it to the model as a company when
        /// CreateCompany accepts it, with staff from company_staff. The company is not added to
        /// _companies. Failures are logged, and the partial import continues with the next id.
        /// </summary>
        private void ImportCompanyById(string token, string api_base_url, string org_name, Dictionary<string, List<Contact>> company_staff, string id)
        {

            if (EntityIsExcluded(ConnectorMappingEntityType.Company))
                return;


            _logger.LogMessage("Import companies started", LogLevel.Default);
            try
            {
                string url = api_base_url + "/Organisation/" + org_name + "/Contacts/GetContact?contactId=" + id + "&ShowCompany=true&ShowPersonnel=false&ShowIndividual=false&InvoiceContactsOnly=false&ShowStaff=false";

                try
                {
                    ContactItem contact_data = JsonConvert.DeserializeObject<ContactItem>(_total_synergy_service.GetData(url, token));

                 
                    if ( CreateCompany(contact_data, company_staff) is Company company)
                    {
                        _import_model.Companies.Add(company);
                        _logger.LogMessage("Company " + contact_data.name + " added to import", LogLevel.Info);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogMessage(string.Format("Error in importing company: {0}", ex), LogLevel.Error);
                    if (!string.IsNullOrWhiteSpace(url))
                    {
                        _logger.LogMessage("Url when error happened: " + url, LogLevel.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage(string.Format("Error in importing company: {0}", ex), LogLevel.Error);
            }
        }
        #endregion [Create Companies]

        #endregion [Connector Methods]

        #region [Helpers]
        
        /// <param name="project_name">The project name that may contain invalid chars</param>
        /// <returns>The return string does not contain invalid chars</returns>
        private string RemoveInvalidWindowsCharacters(string project_name)
        {
            // Each character that is invalid in a path or a file name is replaced by a space, not
            // removed, so A/B becomes A B. A null name throws at Replace.
            char[] invalidPathChars = Path.GetInvalidPathChars().Union(Path.GetInvalidFileNameChars()).ToArray();
            foreach (char windowsChar in invalidPathChars)
            {
                project_name = project_name.Replace(windowsChar, ' ');
            }
            return project_name;
        }

        /// <summary>
        /// Reports a fixed license id and marks this connector as requiring a license.
        /// </summary>
        public override ConnectorLicenseDetail GetLicenseDetail()
        {
            return new ConnectorLicenseDetail
            {
                ConnectorLicenseId = new Guid("30ef14a4-f594-49e5-a8d3-dd0284e88e3e"),
                RequiresLicense = true
            };
        }


        /// <summary>
        /// Acts only on manual runs, where extraction already limited the model to the filter
        /// values. It flags the model and the admin contact for test mode, then passes each
        /// company, contact and project to MarkFilterEntityIncluded with a predicate that matches
        /// on that entity's own Identity. _admin_user must already have been set by
        /// LoadAccessSettings.
        /// </summary>
        protected override void ApplyTestModeFiltering(ModelRoot data)
        {
            if (_connector_run_type != ConnectorRunType.Manual)
            {
                return;
            }

            _admin_user.IncludedInTestMode = true;
            data.IsTestMode = true;

            foreach (var company in data.Companies)
            {
                MarkFilterEntityIncluded<Company>(data.Companies, c => c.Identity == company.Identity);
            }

            foreach (var contact in data.Contacts)
            {
                MarkFilterEntityIncluded<Contact>(data.Contacts, c => c.Identity == contact.Identity);
            }

            foreach (var project in data.Projects)
            {
                MarkFilterEntityIncluded<Project>(data.Projects, c => c.Identity == project.Identity);
            }
        }

        /// <summary>
        /// Returns true when default custom field mappings exist, either for entity_type when one
        /// is given or at all when it is null, and at least one connector mapping with a non-null
        /// attributeid shares its source_field with a default mapping. The second check pairs
        /// mappings with the whole default list, not only the entries filtered by entity_type.
        /// </summary>
        private bool CustomFieldsAreMapped(ConnectorMappingEntityType? entity_type)
        {
            if (_connector_instance.custom_field_default_mappings != null)
            {
                var custom_field_default_mappings = entity_type.HasValue ? _connector_instance.custom_field_default_mappings.Where(m => m.entity_type == entity_type) : _connector_instance.custom_field_default_mappings;

                if (custom_field_default_mappings.Any())
                {
                    if (_connector_instance.mappings.SelectMany(m => _connector_instance.custom_field_default_mappings, (m, f) => new { m, f }).Where(c => c.m.source_field == c.f.source_field && c.m.attributeid != null).Select(c => c.f).Any())
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// An exact, case-sensitive match on source_field. A missing connector instance or mapping
        /// list counts as unmapped. Several builders return null when their ID field is unmapped,
        /// so this check decides whether those entities are created at all.
        /// </summary>
        private bool IsSourceFieldMapped(string source_field)
        {
            if (_connector_instance?.mappings == null)
            {
                return false;
            }

            return _connector_instance.mappings.Any(m => m.source_field == source_field);
        }

        /// <summary>
        /// Collects the trimmed, non-blank values of every manual mode setting with exactly this
        /// name into a set, so repeats collapse; with no settings the result is an empty set. For
        /// example, the values " 101 " and "101" give one entry, 101.
        /// </summary>
        private HashSet<string> GetTestModeSettingValues(string setting_name)
        {
            return _manual_mode_settings?.Where(s => s != null && s.Name == setting_name && !string.IsNullOrWhiteSpace(s.Value)).Select(s => s.Value.Trim()).ToHashSet() ?? new HashSet<string>();
        }

        /// <summary>
        /// Only relabels Kind, without shifting the clock: date-only values become Local and
        /// timestamps become Utc. A null date stays null.
        /// </summary>
        private DateTime? SpecifyDateKind(DateTime? date, bool isDateOnly)
        {
            if (date == null)
            {
                return null;
            }
            return DateTime.SpecifyKind(value: date.Value, kind: isDateOnly ? DateTimeKind.Local : DateTimeKind.Utc);
        }

        #endregion [Helpers]
    }
}
