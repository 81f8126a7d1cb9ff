/*
 * Checks sign-in, token validation, order login and the public address lookup against the
 * services, using the credential pair listed for them.
 */
using System.Threading.Tasks;
using ObriNo;

namespace ObriNo.Tests;

/// <summary>Run through stubs/run: the https services are its stand-ins, with the pair in stubs/users.json.</summary>
public class ServiceTests
{
    [Fact]
    public void SimpleLogin_GivesATokenOnlyForAListedPair()
    {
        Assert.False(string.IsNullOrEmpty(PelberenLoginUtil.SimpleLogin("user@example.com", "correct-password")));
        Assert.Null(PelberenLoginUtil.SimpleLogin("user@example.com", "wrong-password"));
    }

    [Fact]
    public async Task ValidateToken_AcceptsOnlyAnIssuedToken()
    {
        string token = PelberenLoginUtil.SimpleLogin("user@example.com", "correct-password")!;

        Assert.True(PelberenLoginUtil.ValidateToken(token));
        Assert.True(await PelberenLoginUtil.ValidateTokenAsync(token));
        // Prefixing "not-" gives a token that was never issued; the sync and async checks must
        // both reject it.
        Assert.False(PelberenLoginUtil.ValidateToken("not-" + token));
        Assert.False(await PelberenLoginUtil.ValidateTokenAsync("not-" + token));
    }

    [Fact]
    public void OrderLogin_IsRefused()
    {
        // Order login with these values is expected to return null.
        Assert.Null(PelberenLoginUtil.Login("100200", "order-password", "bench"));
    }

    [Fact]
    public async Task PublicIp_IsTheCallersAddress()
    {
        // Expects the loopback address, the one the service sees for this caller.
        Assert.Equal("127.0.0.1", await NetUtils.GetPublicIpAsync());
    }
}
