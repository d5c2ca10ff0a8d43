using System.Net;

namespace QuameRo.Tests;

/// <summary>Runs with KSA_DNS_SERVER set to dnsmasq, which alone knows portal.test (the test command's setting).</summary>
public class SmartDnsTests
{
    [Fact]
    public async Task Direct_and_Resolve_answer_from_dnsmasq()
    {
        Assert.Equal("127.0.0.1", string.Join(",", await SmartDns.Direct("portal.test", "8.8.8.8")));
        // The system resolver doesn't know the name, so Resolve falls back to Direct.
        Assert.Equal("127.0.0.1", string.Join(",", await SmartDns.Resolve("portal.test")));
        Assert.Empty(await SmartDns.Direct("nosuch.test", "8.8.8.8"));
    }

    [Fact]
    public async Task Handler_reaches_a_name_only_dnsmasq_knows()
    {
        var http = new HttpClient(SmartDns.Handler());
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("http://portal.test:5080/login")).StatusCode);
        // Sent to 127.0.0.1, yet the certificate is checked against portal.test.
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("https://portal.test/login")).StatusCode);
    }

    [Fact]
    public Task Handler_refuses_a_name_no_resolver_knows() =>
        Assert.ThrowsAsync<AgentError>(() => new HttpClient(SmartDns.Handler()).GetAsync("https://nosuch.test/login"));
}
