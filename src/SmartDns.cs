using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DnsClient;

namespace QuameRo;

/// <summary>
/// Name resolution that still reaches the portal when the machine's DNS cannot (broken or filtered
/// resolvers are common on customer networks): a direct query to a public DNS server.
/// </summary>
static class SmartDns
{
    const string PublicDns = "8.8.8.8";

    public static async Task<List<string>> Resolve(string host)
    {
        var ips = await Local(host);
        return ips.Count > 0 ? ips : await Direct(host, PublicDns);
    }

    /// <summary>An A query sent straight to the server over UDP 53; a missing name answers an empty list.</summary>
    public static async Task<List<string>> Direct(string host, string dnsServer)
    {
        // KSA_DNS_SERVER (ip:port) stands in for every server the code names, e.g. a local dnsmasq.
        var s = (Environment.GetEnvironmentVariable("KSA_DNS_SERVER") ?? dnsServer).Split(':');
        var dns = new LookupClient(new IPEndPoint(IPAddress.Parse(s[0]), s.Length > 1 ? int.Parse(s[1]) : 53));
        var res = await dns.QueryAsync(host, QueryType.A);
        return res.Answers.ARecords().Select(a => a.Address.ToString()).ToList();
    }

    static async Task<List<string>> Local(string host)
    {
        try
        {
            return (await Dns.GetHostAddressesAsync(host))
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).ToList();
        }
        catch (SocketException) { return []; }
    }

    public static HttpMessageHandler Handler() => new ByAddress();

    /// <summary>
    /// net48 has no ConnectCallback, so a name only Direct knows is reached by sending the request to
    /// its address, with the name kept in the Host header and checked against the certificate.
    /// </summary>
    sealed class ByAddress : DelegatingHandler
    {
        const string Key = "SmartDns.Host";

        public ByAddress() => InnerHandler = new HttpClientHandler { ServerCertificateCustomValidationCallback = Check };

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            var u = req.RequestUri!;
            if (u.HostNameType == UriHostNameType.Dns && (await Local(u.Host)).Count == 0)
            {
                var ip = (await Direct(u.Host, PublicDns)).FirstOrDefault()
                    ?? throw new AgentError($"نشانی «{u.Host}» در DNS پیدا نشد");
                req.Headers.Host = u.Authority;
                req.Properties[Key] = u.Host;
                req.RequestUri = new UriBuilder(u) { Host = ip }.Uri;
            }
            return await base.SendAsync(req, ct);
        }

        // For a request sent to an address the only error allowed is the name mismatch against that
        // address; the certificate must then be valid for the original name.
        static bool Check(HttpRequestMessage req, X509Certificate2 cert, X509Chain chain, SslPolicyErrors errors) =>
            req.Properties.TryGetValue(Key, out var host)
                ? (errors & ~SslPolicyErrors.RemoteCertificateNameMismatch) == 0 && Names(cert).Any(n => Fits(n, (string)host!))
                : errors == SslPolicyErrors.None;
    }

    static bool Fits(string name, string host) =>
        string.Equals(name, host, StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("*.") && host.IndexOf('.') > 0
           && string.Equals(name.Substring(1), host.Substring(host.IndexOf('.')), StringComparison.OrdinalIgnoreCase);

    /// <summary>The certificate's DNS names: subjectAltName dNSName entries (tag 0x82), else its CN.</summary>
    static List<string> Names(X509Certificate2 cert)
    {
        var names = new List<string> { cert.GetNameInfo(X509NameType.DnsName, false) };
        var d = cert.Extensions["2.5.29.17"]?.RawData;
        if (d is null) return names;
        int Len(ref int i) // DER length at i, short or long form
        {
            int n = d[i++];
            if (n > 127) for (int k = n & 127, m = n = 0; m < k; m++) n = n << 8 | d[i++];
            return n;
        }
        int p = 1;
        Len(ref p);
        while (p < d.Length)
        {
            var tag = d[p++];
            var n = Len(ref p);
            if (tag == 0x82) names.Add(Encoding.ASCII.GetString(d, p, n));
            p += n;
        }
        return names;
    }
}
