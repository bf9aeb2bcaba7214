// Stand-in for the Total Synergy web API: serves one organisation from data.json on the address --urls gives,
// with OAuth tokens kept in memory and list answers in pages of --page-size items.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace TotalSynergyApi
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Create(args).Run();
        }

        public static WebApplication Create(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            JsonNode data = JsonNode.Parse(File.ReadAllText(builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json")));
            int page_size = int.Parse(builder.Configuration["page-size"] ?? "50");
            int token_lifetime = int.Parse(builder.Configuration["token-lifetime"] ?? "1800");
            ConcurrentDictionary<string, DateTime> access_tokens = new ConcurrentDictionary<string, DateTime>();
            ConcurrentDictionary<string, bool> refresh_tokens = new ConcurrentDictionary<string, bool>();
            WebApplication app = builder.Build();

            #region [Token]
            app.MapPost("/oauth/token", async (HttpRequest request) =>
            {
                IFormCollection form = await request.ReadFormAsync();
                bool known_client = data["clients"].AsArray().Any(c => Text(c, "client_id") == form["client_id"] && Text(c, "client_secret") == form["client_secret"]);
                bool granted = form["grant_type"] == "authorization_code" ? data["codes"].AsArray().Any(c => c.ToString() == form["code"])
                    : form["grant_type"] == "refresh_token" && refresh_tokens.TryRemove(form["refresh_token"].ToString(), out _);
                if (!known_client || !granted)
                {
                    return Results.BadRequest(new { error = "invalid_grant" });
                }
                string access_token = Guid.NewGuid().ToString("N");
                string refresh_token = Guid.NewGuid().ToString("N");
                access_tokens[access_token] = DateTime.UtcNow.AddSeconds(token_lifetime);
                refresh_tokens[refresh_token] = true;
                return Results.Json(new { access_token, refresh_token, expires_in = token_lifetime });
            });
            #endregion [Token]

            RouteGroupBuilder organisation = app.MapGroup("/Organisation/{org}").AddEndpointFilter(async (context, next) =>
            {
                string token = context.HttpContext.Request.Headers["access-token"];
                if (token == null || !access_tokens.TryGetValue(token, out DateTime expiry) || expiry <= DateTime.UtcNow)
                {
                    return Results.Unauthorized();
                }
                if (!string.Equals(context.HttpContext.GetRouteValue("org")?.ToString(), Text(data, "organisation"), StringComparison.OrdinalIgnoreCase))
                {
                    return Results.NotFound();
                }
                return await next(context);
            });

            #region [Data]
            organisation.MapGet("/CustomFields", (HttpRequest request) =>
                Page(Items(data, "customFields").Where(f => Query(request, "ActiveId") != "1" || f["isActive"]?.GetValue<bool>() == true), request, "page", page_size));

            organisation.MapGet("/Projects", (HttpRequest request) =>
                Page(Items(data, "projects").Where(p => Matches(request, "projectNumber", p, "projectNumber")
                    && (Query(request, "UpdatedDate") == null || DateTime.Parse(Text(p, "updatedDate")) >= DateTime.Parse(Query(request, "UpdatedDate")))), request, "page", page_size));

            organisation.MapGet("/Contacts", (HttpRequest request) =>
                Page(Items(data, "contacts").Where(c => Shown(request, c)
                    && (c["isActive"]?.GetValue<bool>() == true) == (Query(request, "criteria.activeId") != "0")
                    && Matches(request, "contactEmail", c, "email")
                    && Matches(request, "parentContactId", c, "parentContactID")
                    && (Query(request, "search") == null || (Text(c, "name") ?? "").Contains(Query(request, "search"), StringComparison.OrdinalIgnoreCase))), request, "page", page_size));

            organisation.MapGet("/Contacts/GetContact", (HttpRequest request) =>
            {
                JsonNode contact = Items(data, "contacts").FirstOrDefault(c => Text(c, "id") == Query(request, "contactId"));
                return contact == null ? Results.NotFound() : Results.Text(contact.ToJsonString(), "application/json");
            });

            organisation.MapGet("/ProjectContacts", (HttpRequest request) =>
            {
                string contact_id = Query(request, "ContactId");
                JsonNode project = Items(data, "projects").FirstOrDefault(p => Text(p, "id") == Query(request, "ProjectId"));
                JsonNode contact = Items(data, "contacts").FirstOrDefault(c => Text(c, "id") == contact_id);
                bool is_manager = project != null && Text(project, "managerId") == contact_id;
                bool is_primary = project != null && Text(project, "primaryContactId") == contact_id;
                JsonArray items = new JsonArray();
                if (contact != null && (is_manager || is_primary))
                {
                    items.Add(new JsonObject
                    {
                        ["contactId"] = contact_id,
                        ["name"] = Text(contact, "name"),
                        ["contactTypeId"] = contact["contactTypeId"]?.DeepClone(),
                        ["projectId"] = Text(project, "id"),
                        ["isManager"] = is_manager,
                        ["isPrimary"] = is_primary,
                        ["contact"] = contact.DeepClone()
                    });
                }
                return Results.Text(new JsonObject { ["items"] = items }.ToJsonString(), "application/json");
            });

            organisation.MapGet("/Notes", (HttpRequest request) =>
                Page(Items(data, "notes").Where(n => Query(request, "criteria.contextType") != "project" || n["links"].AsArray().Any(l => l["projectId"] != null)), request, "criteria.page", page_size));
            #endregion [Data]

            return app;
        }

        #region [Helpers]
        private static IEnumerable<JsonNode> Items(JsonNode data, string name)
        {
            return data[name].AsArray();
        }

        private static string Text(JsonNode node, string name)
        {
            return node[name]?.ToString();
        }

        private static string Query(HttpRequest request, string key)
        {
            return request.Query.TryGetValue(key, out var value) ? value.ToString() : null;
        }

        // True when the query doesn't name the key, or names the node's value.
        private static bool Matches(HttpRequest request, string key, JsonNode node, string name)
        {
            return Query(request, key) == null || string.Equals(Text(node, name), Query(request, key), StringComparison.OrdinalIgnoreCase);
        }

        // Companies, staff, personnel (people under a company) and individuals each come by their Show flag.
        private static bool Shown(HttpRequest request, JsonNode contact)
        {
            string parent = Text(contact, "parentContactID");
            string flag = Text(contact, "typeDisplay") == "Company" ? "ShowCompany"
                : contact["isStaff"]?.GetValue<bool>() == true ? "ShowStaff"
                : string.IsNullOrEmpty(parent) || parent == "0" ? "ShowIndividual" : "ShowPersonnel";
            return string.Equals(Query(request, flag), "true", StringComparison.OrdinalIgnoreCase);
        }

        private static IResult Page(IEnumerable<JsonNode> items, HttpRequest request, string page_key, int page_size)
        {
            List<JsonNode> all = items.ToList();
            int page = int.Parse(Query(request, page_key) ?? "1");
            int total_pages = Math.Max(1, (all.Count + page_size - 1) / page_size);
            JsonObject result = new JsonObject
            {
                ["items"] = new JsonArray(all.Skip((page - 1) * page_size).Take(page_size).Select(i => i.DeepClone()).ToArray()),
                ["currentPage"] = page,
                ["hasNext"] = page < total_pages,
                ["totalPages"] = total_pages
            };
            return Results.Text(result.ToJsonString(), "application/json");
        }
        #endregion [Helpers]
    }
}
