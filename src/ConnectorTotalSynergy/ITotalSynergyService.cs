/*
 * Contract for getting and refreshing access tokens and fetching raw response bodies, with token
 * expiry and refresh token returned through out parameters.
 */
namespace ConnectorTotalSynergy
{
    public interface ITotalSynergyService
    {
        string GetToken(string public_key, string private_key, string token_url, string request_token, out string token_expiry, out string refresh_token);

        string RefreshToken(string public_key, string private_key, string refresh_token_url, string refresh_token, out string token_expiry, out string new_refresh_token);

        string GetData(string url, string token);
    }
}
