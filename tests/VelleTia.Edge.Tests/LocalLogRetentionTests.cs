using Microsoft.Extensions.Logging.Abstractions;
using VelleTia.Edge.Diagnostics;
using VelleTia.Edge.Hosting;

namespace VelleTia.Edge.Tests;

public class LocalLogRetentionTests
{
    [Fact]
    public void PrunesOnlyThisProductsOldLogsAndLeftoverDownloads()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var logs = Directory.CreateDirectory(Path.Combine(root, "logs")).FullName;
        var tmp = Directory.CreateDirectory(Path.Combine(root, "tmp")).FullName;
        string File(string directory, string name, int daysOld)
        {
            var path = Path.Combine(directory, name);
            System.IO.File.WriteAllText(path, "x");
            System.IO.File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysOld));
            return path;
        }

        var oldBridge = File(logs, "bridge-20200101.log", 40);
        var oldLauncher = File(logs, "launcher-20200101.log", 40);
        var newBridge = File(logs, "bridge-20260101.log", 1);
        var other = File(logs, "agent-20200101.log", 40);
        var download = File(tmp, "pelvotor-bridge-1.2.3.4-abc.zip", 0);

        new LocalLogRetention(EdgeProduct.Bridge, logs, root, 30, TimeProvider.System, NullLogger.Instance).Prune();

        Assert.False(System.IO.File.Exists(oldBridge));
        Assert.False(System.IO.File.Exists(oldLauncher));
        Assert.False(System.IO.File.Exists(download));
        Assert.True(System.IO.File.Exists(newBridge));
        Assert.True(System.IO.File.Exists(other));
    }
}
