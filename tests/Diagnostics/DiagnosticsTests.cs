using NortaNo.Windows.Diagnostics;
using Xunit;

namespace NortaNo.Windows.Tests.Diagnostics;

public sealed class DiagnosticsTests : IDisposable
{
    private readonly string directory = Path.Combine(Path.GetTempPath(), "nortano-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(directory))
            Directory.Delete(directory, recursive: true);
    }

    [Fact]
    public void LogAppendsAndRotatesOncePastItsSize()
    {
        var path = Path.Combine(directory, "logs", "nortano.log");
        var log = new FileDiagnosticLog(path, maxBytes: 200);
        log.Info("first");
        log.Warning("second");
        Assert.Contains("[WARN] second", File.ReadAllText(path));

        for (var i = 0; i < 10; i++)
            log.Error(new InvalidOperationException("boom"), "failed " + i);

        Assert.True(File.Exists(path + ".1"));
        Assert.Contains("[ERROR] failed 9 InvalidOperationException: boom", File.ReadAllText(path));
        Assert.DoesNotContain("first", File.ReadAllText(path) + File.ReadAllText(path + ".1"));
        Assert.Equal(2, Directory.GetFiles(Path.GetDirectoryName(path)!).Length);
    }

    [Fact]
    public void PrivacyHidesContentUnlessAsked()
    {
        Assert.False(LogPrivacy.IncludeContent);
        Assert.Equal("<5 chars>", LogPrivacy.Text("hello"));
        Assert.Equal("'hello'", LogPrivacy.Text("hello", includeContent: true));
        Assert.Equal("<1 chars>", LogPrivacy.Text('x'));
        Assert.Equal("<hidden>", LogPrivacy.Title("Inbox - Alice"));
        Assert.Equal(string.Empty, LogPrivacy.Title(""));
        Assert.Equal("https://example.org/chat/1", LogPrivacy.Url("https://example.org/chat/1?token=secret#top"));
        Assert.Equal("https://example.org/chat/1", LogPrivacy.Url("https://alice:secret@example.org/chat/1"));
        Assert.Equal("<hidden>", LogPrivacy.Url("not a url"));
        Assert.Equal("not a url", LogPrivacy.Url("not a url", includeContent: true));
    }

    [Fact]
    public void MigrationScrubsLegacyLogsExactlyOnce()
    {
        var path = Path.Combine(directory, "nortano.log");
        Directory.CreateDirectory(directory);
        File.WriteAllText(path, "old");
        File.WriteAllText(path + ".1", "older");

        Assert.Equal(2, LogPrivacyMigration.ScrubLegacyLogsOnce(path));
        File.WriteAllText(path, "new");
        Assert.Equal(0, LogPrivacyMigration.ScrubLegacyLogsOnce(path));
        Assert.True(File.Exists(path));
        Assert.Equal(0, LogPrivacyMigration.ScrubLegacyLogsOnce("nortano.log"));
    }
}
