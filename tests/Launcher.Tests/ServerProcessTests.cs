/*
 * Starts the stub server from the test output folder and checks that the process service tells
 * processes apart by full executable path. A same-named path in another folder neither matches it
 * nor stops it. The finally block stops the real path even when an assertion fails.
 */
using Launcher.Services;

namespace Launcher.Tests;

public class ServerProcessTests
{
    [Fact]
    public async Task LocalServerIsMatchedByItsFullPath()
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "StubServer");
        var workDir = TestHost.NewDir();
        // Port 0 in the server's settings lets it take any free port.
        File.WriteAllText(Path.Combine(workDir, "appsettings.json"), """{"Urls":"http://127.0.0.1:0"}""");
        var service = new ServerProcessService();
        try
        {
            Assert.True(await service.EnsureRunningAsync(exe, workDir, startupWaitMs: 1000));
            Assert.True(service.IsRunning(exe));
            Assert.False(service.IsRunning(Path.Combine(workDir, "StubServer")));
            service.Stop(Path.Combine(workDir, "StubServer"));
            Assert.True(service.IsRunning(exe));
        }
        finally
        {
            service.Stop(exe);
        }
    }
}
