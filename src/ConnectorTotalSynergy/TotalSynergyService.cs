/*
 * Calls a remote HTTP API for OAuth-style tokens and JSON data. Both token methods build a form
 * and pass it to RequestToken, which posts it and reads access token, refresh token and expiry
 * from the JSON reply. GetData sends an authenticated GET. Every request goes through Send, which
 * runs it synchronously on one shared client and throws on any non-success status.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;

namespace ConnectorTotalSynergy
{
    public class TotalSynergyService : ITotalSynergyService
    {
        #region [Fields]
        /// <summary>
        /// Static, so all instances share one client and its connection pool. It is never disposed.
        /// </summary>
        private static readonly HttpClient _http_client = new HttpClient();
        /// <summary>
        /// Used with the invariant culture, so tt yields AM or PM. The string has no time zone
        /// marker, so readers must treat it as UTC.
        /// </summary>
        private readonly string _date_format = "d/MM/yyyy h:mm:ss tt";
        #endregion [Fields]

        #region [Token Methods]
        public string GetToken(string public_key, string private_key, string token_url, string request_token, out string token_expiry, out string refresh_token)
        {
            return RequestToken(token_url, new Dictionary<string, string>
            {
                { "grant_type", "authorization_code" },
                { "code", request_token },
                { "client_id", public_key },
                { "client_secret", private_key }
            }, out token_expiry, out refresh_token);
        }

        public string RefreshToken(string public_key, string private_key, string refresh_token_url, string refresh_token, out string token_expiry, out string new_refresh_token)
        {
            return RequestToken(refresh_token_url, new Dictionary<string, string>
            {
                { "grant_type", "refresh_token" },
                { "refresh_token", refresh_token },
                { "client_id", public_key },
                { "client_secret", private_key }
            }, out token_expiry, out new_refresh_token);
        }

        private string RequestToken(string url, Dictionary<string, string> form, out string token_expiry, out string refresh_token)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new FormUrlEncodedContent(form)
            };
            JObject token_response = JObject.Parse(Send(request));
            refresh_token = (string)token_response["refresh_token"];
            // The expires_in seconds are added to the current UTC time, so 3600 gives an expiry
            // one hour from now. A missing expires_in makes the double cast throw, while missing
            // string fields just come back null.
            token_expiry = DateTime.UtcNow.AddSeconds((double)token_response["expires_in"]).ToString(_date_format, CultureInfo.InvariantCulture);
            return (string)token_response["access_token"];
        }
        #endregion [Token Methods]

        #region [Data Methods]
        public string GetData(string url, string token)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("Accept", "application/json");
            // The token goes in an access-token header rather than an Authorization bearer header.
            request.Headers.Add("access-token", token);
            return Send(request);
        }

        private string Send(HttpRequestMessage request)
        {
            // Disposing the request also disposes the form content attached to it.
            using (request)
            using (HttpResponseMessage response = _http_client.Send(request))
            using (StreamReader reader = new StreamReader(response.Content.ReadAsStream()))
            {
                // The body is read before the status check so that an error can report what the
                // server said.
                string body = reader.ReadToEnd();
                if (!response.IsSuccessStatusCode)
                {
                    // The status code is passed to the exception so callers can tell, for example,
                    // 401 from 500 without parsing the message.
                    throw new HttpRequestException("Total Synergy answered " + (int)response.StatusCode + " for " + request.RequestUri + ": " + body, null, response.StatusCode);
                }
                return body;
            }
        }
        #endregion [Data Methods]
    }
}
