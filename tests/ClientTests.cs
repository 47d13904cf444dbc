/*
 * Runs the client commands version, test and ui through Program with environment overrides. The
 * default environment loads the client library named by BOON_JV_LINK_DLL. A path that does not
 * exist gives each command's missing output, and an empty path makes the commands demand a 32-bit
 * process. Exit codes are checked too: version exits 0 when the library is missing, while test and
 * ui exit 1.
 */
using Xunit;

// The commands that create the client, here the stand-in of stubs/JvLink.
public class ClientTests
{
    private static Program Missing()
    {
        var p = new Program();
        // The file does not exist, so loading the library fails.
        p.Env["BOON_JV_LINK_DLL"] = "/nonexistent/JvLinkStandIn.dll";
        return p;
    }

    [Fact]
    public void VersionPrintsTheClientsVersionOrUnknown()
    {
        Assert.Equal(new[] { "stand-in 1.0" }, new Program().Run("version").Lines);
        var missing = Missing().Run("version");
        Assert.Equal(new[] { "不明" }, missing.Lines);
        Assert.Equal(0, missing.Code);
    }

    [Fact]
    public void TestChecksInitAndTheServiceKey()
    {
        Assert.Equal(new[] { "test_init\t0" }, new Program().Run("test").Lines);
        var noKey = new Program();
        // An empty service key stops test before init runs.
        noKey.Env["JV_LINK_SERVICE_KEY"] = "";
        Assert.Equal(new[] { "test_key_missing" }, noKey.Run("test").Lines);
        Assert.Equal(1, noKey.Code);
        Assert.Equal(new[] { "test_missing" }, Missing().Run("test").Lines);
    }

    [Fact]
    public void UiOpensTheSettings()
    {
        Assert.Equal(new[] { "ui_open", "ui_result\t0" }, new Program().Run("ui").Lines);
        var missing = Missing().Run("ui");
        Assert.Equal(new[] { "ui_missing" }, missing.Lines);
        Assert.Equal(1, missing.Code);
    }

    [Fact]
    public void WithoutTheStandInClientCommandsNeedA32BitProcess()
    {
        foreach (string command in new[] { "version", "latest", "master" })
        {
            var p = new Program();
            // An empty value means no library is given, so every client command ends with the
            // 32-bit message and exit code 1.
            p.Env["BOON_JV_LINK_DLL"] = "";
            p.Run(command);
            Assert.Equal(new[] { "32bit のプロセスで実行する" }, p.Lines);
            Assert.Equal(1, p.Code);
        }
    }
}
