using System.Net;
using System.Net.Http;
using Xunit;

namespace BetterScreenShot.Tests;

public sealed class UpdateServiceTests
{
    private static readonly Uri Manifest = new("http://127.0.0.1/version.json");

    [Fact]
    public async Task NewerVersionComesBackWithItsDisplayVersion()
    {
        var updates = Service(HttpStatusCode.OK, """{"version": "1.4.2"}""");

        var release = await updates.CheckManualAsync(CancellationToken.None);

        Assert.Equal("1.4.2", release?.DisplayVersion);
    }

    [Fact]
    public async Task SameVersionGivesNull()
    {
        var updates = Service(HttpStatusCode.OK, """{"version": "1.0"}""");

        Assert.Null(await updates.CheckManualAsync(CancellationToken.None));
    }

    [Fact]
    public async Task SecondCheckInsideTheWaitIsThrottled()
    {
        var updates = Service(HttpStatusCode.OK, """{"version": "1.0.0"}""");
        Assert.Equal(TimeSpan.Zero, updates.ManualCheckRetryAfter);

        await updates.CheckManualAsync(CancellationToken.None);

        Assert.True(updates.ManualCheckRetryAfter > TimeSpan.Zero);
        await Assert.ThrowsAsync<UpdateCheckThrottledException>(() => updates.CheckManualAsync(CancellationToken.None));
    }

    [Fact]
    public async Task FailedRequestThrowsAndAllowsAnotherCheck()
    {
        var updates = Service(HttpStatusCode.InternalServerError, "");

        await Assert.ThrowsAsync<HttpRequestException>(() => updates.CheckManualAsync(CancellationToken.None));
        Assert.Equal(TimeSpan.Zero, updates.ManualCheckRetryAfter);
    }

    private static UpdateService Service(HttpStatusCode status, string body) =>
        new(new HttpClient(new ManifestHandler(status, body)), Manifest);

    private sealed class ManifestHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Assert.Equal(Manifest, request.RequestUri);
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
        }
    }
}
