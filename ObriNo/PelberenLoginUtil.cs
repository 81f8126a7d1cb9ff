/*
 * Static helpers that talk to a remote account service over HTTP and keep no state besides
 * constant endpoint strings. Login and SimpleLogin post credentials as JSON and return the string
 * in the response's top-level "token" property, or null on any failure. ValidateToken and
 * ValidateTokenAsync send that token back as a Bearer header to a session endpoint and report
 * whether it answered with a success status. A caller therefore gets a token from one of the login
 * methods before validating it. Each call builds and disposes its own HttpClient.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ObriNo
{
    public class PelberenLoginUtil
    {
        private const string AuthenticationServer = "https://community.vendor.example/api/users/login";
        private const string TokenValidationServer = "https://community.vendor.example/api/session-alive";
        private const string SimpleLoginServer = "https://community.vendor.example/api/slogin";
        private const string ServerAliveUrl = "https://community.vendor.example/";

        /// <summary>
        /// Returns the token only when the reply status is 2xx and the JSON root has a "token"
        /// property; a JSON null value yields null as well.
        /// </summary>
        public static string? Login(string orderNo, string password, string deviceName)
        {
            try
            {
                using var client = new HttpClient();
                // The anonymous object serializes with its property names as written, giving a
                // body like {"orderNo":"…","password":"…","deviceName":"…"}.
                var payload = new { orderNo, password, deviceName };
                var json = JsonSerializer.Serialize(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // Blocks the calling thread until the reply arrives; no timeout is set, so
                // HttpClient's default of 100 seconds applies.
                var response = client.PostAsync(AuthenticationServer, content).GetAwaiter().GetResult();

                if (response.IsSuccessStatusCode)
                {
                    string responseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    using var doc = JsonDocument.Parse(responseBody);
                    if (doc.RootElement.TryGetProperty("token", out var token))
                    {
                        return token.GetString();
                    }
                }

                response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                return null;
            }
            catch (Exception ex)
            {
                // Every exception ends here, including a non-JSON body or a root that is not an
                // object, so a null result does not tell bad credentials from a network failure.
                return null;
            }
        }

        /// <summary>
        /// Simple login with email and password only (Data: {email, password})
        /// </summary>
        public static string? SimpleLogin(string email, string password)
        {
            // Same flow and result rules as Login, but with a body holding only "email" and
            // "password".
            try
            {
                using var client = new HttpClient();
                var payload = new { email, password };
                var json = JsonSerializer.Serialize(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = client.PostAsync(SimpleLoginServer, content).GetAwaiter().GetResult();

                if (response.IsSuccessStatusCode)
                {
                    string responseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    using var doc = JsonDocument.Parse(responseBody);
                    if (doc.RootElement.TryGetProperty("token", out var token))
                    {
                        return token.GetString();
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Validates token with 15 second timeout, throws on timeout
        /// </summary>
        public static bool ValidateToken(string token)
        {
            // When the 15-second timeout elapses, HttpClient throws TaskCanceledException, which
            // the filter below lets through to the caller; any other exception gives false.
            try
            {
                // With redirects disabled, a 3xx reply is returned as is and counts as invalid;
                // for example, a 302 gives false.
                var handler = new HttpClientHandler
                {
                    AllowAutoRedirect = false
                };

                using (handler)
                using (var client = new HttpClient(handler))
                {
                    // Set 15 second timeout
                    client.Timeout = TimeSpan.FromSeconds(15);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                    // Validate token
                    var tokenResponse = client.GetAsync(TokenValidationServer).GetAwaiter().GetResult();

                    // Only a status from 200 to 299 returns true.
                    return tokenResponse.IsSuccessStatusCode;
                }
            }
            catch (Exception ex) when (ex is not TaskCanceledException)
            {
                return false;
            }
        }

        /// <summary>
        /// Async version with 15 second timeout
        /// </summary>
        public static async Task<bool> ValidateTokenAsync(string token)
        {
            // Same rules as ValidateToken: a timeout or cancellation propagates as
            // TaskCanceledException, other errors give false, and redirects count as failure.
            try
            {
                var handler = new HttpClientHandler
                {
                    AllowAutoRedirect = false
                };

                using (handler)
                using (var client = new HttpClient(handler))
                {
                    client.Timeout = TimeSpan.FromSeconds(15);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                    // Validate token
                    var tokenResponse = await client.GetAsync(TokenValidationServer);

                    return tokenResponse.IsSuccessStatusCode;
                }
            }
            catch (Exception ex) when (ex is not TaskCanceledException)
            {
                return false;
            }
        }
    }
}
