/*
 * These tests point TACTICAL_UPDATE_URL at a local VersionServer or at a port with no server
 * behind it. Ask is replaced by a delegate that counts calls, records the text and answers no.
 * CheckAsync runs with manual false, so no failure or up-to-date message box appears.
 */
using System;
using System.Threading.Tasks;
using Xunit;

public class UpdateManagerTests : IDisposable
{
    string _asked;
    int _asks;

    public UpdateManagerTests()
    {
        // Answering false means Process.Start is never reached.
        UpdateManager.Ask = delegate(System.Windows.Forms.IWin32Window owner, string text) { _asks++; _asked = text; return false; };
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TACTICAL_UPDATE_URL", null);
    }

    static Task Check(string url)
    {
        Environment.SetEnvironmentVariable("TACTICAL_UPDATE_URL", url);
        return UpdateManager.CheckAsync(false, null);
    }

    [Fact]
    public async Task ANewerVersionAsksToOpenTheDownloadPage()
    {
        using (var server = new VersionServer("9.1.0\r\nhttps://127.0.0.1/download\r\n"))
            await Check(server.Url);
        Assert.Equal(1, _asks);
        Assert.Equal("Tactical Display 9.1.0 is available (this is " + typeof(UpdateManager).Assembly.GetName().Version
            + "). Open the download page?", _asked);
    }

    [Theory]
    [InlineData("1.0.0\nhttps://127.0.0.1/download")]
    [InlineData("9.1.0")]
    [InlineData("9.1.0\nftp://127.0.0.1/download")]
    [InlineData("<html>not found</html>\nhttps://127.0.0.1/")]
    [InlineData(null)]
    public async Task AnEqualVersionOrABadSourceEndsQuietly(string body)
    {
        // A free port with no listener makes the download fail, which must end as quietly as a
        // malformed file.
        if (body == null) await Check("http://127.0.0.1:" + TestSupport.FreePort() + "/version.txt");
        else using (var server = new VersionServer(body)) await Check(server.Url);
        Assert.Equal(0, _asks);
    }

    [Fact]
    public async Task ACheckWhileAnotherIsAskingDoesNotAskAgain()
    {
        using (var server = new VersionServer("9.1.0\nhttps://127.0.0.1/download"))
        {
            UpdateManager.Ask = delegate
            {
                _asks++;
                // The nested check runs while _asking is still true. It downloads the file, giving
                // the second request, and then returns without asking. Wait holds Ask open until
                // the nested check is done.
                Task.Run(() => UpdateManager.CheckAsync(false, null)).Wait();
                return false;
            };
            await Check(server.Url);
            Assert.Equal(2, server.Requests);
        }
        Assert.Equal(1, _asks);
    }
}
