using Microsoft.Extensions.Configuration;

namespace Lorvatec.WeighStation.App.Configuration
{
    /// <summary>
    /// Refuses a configuration that would answer outside the machine.
    ///
    /// The operator views ask for no password, so keeping the service on
    /// loopback is what makes that a posture rather than an embarrassment, and the binding is
    /// checked rather than assumed. (ADR 0007.)
    /// </summary>
    public static class LoopbackBinding
    {
        private const string EndpointsSection = "Kestrel:Endpoints";
        private const string UrlsKey = "urls";

        /// <summary>
        /// Meant to run at startup, before the host starts listening. It throws on the first
        /// non-loopback address and checks nothing after it.
        /// </summary>
        public static void Validate(IConfiguration configuration)
        {
            ArgumentNullException.ThrowIfNull(configuration);

            foreach (var (key, address) in ConfiguredAddresses(configuration))
            {
                if (!IsLoopback(address))
                {
                    throw new InvalidOperationException(
                        $"'{key}' binds to '{address}', which is not loopback. This service answers on " +
                        "127.0.0.1 only: there is no sign-in on the operator views, so the binding is the " +
                        "access control (ADR 0007). Remote maintenance goes through the machine's " +
                        "maintenance access, not through an open binding.");
                }
            }
        }

        public static bool IsLoopback(string? address) =>
            Uri.TryCreate(address?.Trim(), UriKind.Absolute, out var uri) && uri.IsLoopback;

        private static IEnumerable<(string Key, string Address)> ConfiguredAddresses(IConfiguration configuration)
        {
            // Endpoint entries without a Url are skipped here rather than refused.
            foreach (var endpoint in configuration.GetSection(EndpointsSection).GetChildren())
            {
                var url = endpoint["Url"];
                if (!string.IsNullOrWhiteSpace(url))
                {
                    // Yields the full configuration path so the error names the exact key to
                    // change.
                    yield return ($"{EndpointsSection}:{endpoint.Key}:Url", url);
                }
            }

            var urls = configuration[UrlsKey];
            if (string.IsNullOrWhiteSpace(urls))
            {
                yield break;
            }

            foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                yield return (UrlsKey, url);
            }
        }
    }
}
