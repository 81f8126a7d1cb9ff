/*
 * Finds the machine's public IP address by asking two public lookup services in turn and caches
 * the first valid answer for the rest of the process.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace ObriNo
{
    public class NetUtils
    {
        private static string? _publicIpCache;
        /// <summary>
        /// A cached value is returned with no network call. Nothing is cached on failure, so a
        /// later call tries again.
        /// </summary>
        public static async Task<string> GetPublicIpAsync()
        {
            if (!string.IsNullOrWhiteSpace(_publicIpCache))
            {
                return _publicIpCache;
            }

            using var client = new HttpClient();

            // Any exception, or a trimmed reply that does not parse as an IP address, gives null,
            // which sends the ?? on to the second service.
            async Task<string?> SafeGetAsync(string url)
            {
                try
                {
                    var response = await client.GetStringAsync(url);
                    var candidate = response.Trim();
                    return IPAddress.TryParse(candidate, out _) ? candidate : null;
                }
                catch
                {
                    return null;
                }
            }

            var ip =
                await SafeGetAsync("https://api.ipify.org")
                ?? await SafeGetAsync("https://checkip.amazonaws.com");

            if (string.IsNullOrWhiteSpace(ip))
            {
                // Reached only when both services failed or returned something that is not an
                // address.
                throw new InvalidOperationException("Unable to determine public IP address.");
            }

            _publicIpCache = ip;
            return ip;
        }
    }
}
