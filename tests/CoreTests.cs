/*
 * Checks the core pieces on their own: agent key validation and its protected storage through
 * ConfigStore, the journal's recovery outcomes, its pending and last-confirmed queries over a
 * folder of records, and server address normalization. Each test that writes to disk works in a
 * fresh folder of its own.
 */
using Jalbevia.Print.Core;
using WelroLia;
using Xunit;

namespace WelroLia.Tests;

public class CoreTests
{
    /// <summary>
    /// A well-formed agent key that SetToken must accept.
    /// </summary>
    const string Key = "pa_7_0123456789abcdef01234567_abcdefghijABCDEFGHIJ0123456789-_abcdefgh";

    /// <summary>
    /// A new GUID per call gives every test a separate folder, so records and config never leak
    /// between tests.
    /// </summary>
    static string TempDir() => Path.Combine(Path.GetTempPath(), "welrolia-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void KeyIsCheckedAndStoredProtected()
    {
        var bad = Assert.Throws<ArgumentException>(() => new Config().SetToken("pa_7_short"));
        Assert.Equal("Неверный формат ключа агента", bad.Message);
        var store = new ConfigStore(TempDir());
        var c = store.Load();
        // The spaces around the key are expected to be gone after the reload below, since Token()
        // must equal the bare Key.
        c.SetToken(" " + Key + " ");
        store.Save(c);
        Assert.Equal(Key, store.Load().Token());
        Assert.Equal(c.InstanceId, store.Load().InstanceId);
        // The saved config.json must not hold the key as plain text.
        Assert.DoesNotContain(Key, File.ReadAllText(Path.Combine(store.DirectoryPath, "config.json")));
    }

    [Theory]
    [InlineData("prepared", "continue")]
    [InlineData("confirmed", "skip")]
    [InlineData("started", "uncertain")]
    [InlineData("spooled", "done")]
    [InlineData("error", "error")]
    public void RecoveryOutcomes(string state, string outcome) => Assert.Equal(outcome, Journal.RecoveryOutcome(state));

    [Fact]
    public void PendingAndLastConfirmedComeFromTheJournalFolder()
    {
        var dir = TempDir();
        var journal = new Journal(dir);
        journal.Save(new Receipt { JobId = 12 });
        // An unknown state such as "started" still counts as pending, because Pending keeps
        // everything whose state is not "confirmed".
        journal.Save(new Receipt { JobId = 3, State = "started" });
        journal.Save(new Receipt { JobId = 5, State = "confirmed", ConfirmedAt = "2026-12-01T10:00:00" });
        journal.Save(new Receipt { JobId = 4, State = "confirmed", ConfirmedAt = "2026-12-02T09:00:00" });
        Assert.Null(new Journal(TempDir()).LastConfirmed());
        var again = new Journal(dir);
        // Job 12 has the default "prepared" state, so the pending jobs are 3 and 12, sorted by id.
        Assert.Equal(new[] { 3, 12 }, again.Pending().Select(r => r.JobId));
        // LastConfirmed compares the ConfirmedAt text ordinally, so the later stamp on job 4 wins
        // even though job 5 has the higher id.
        Assert.Equal(4, again.LastConfirmed()!.JobId);
        Assert.True(again.Exists(12));
        Assert.False(again.Exists(6));
        Assert.Equal("started", again.Load(3).State);
        // AtomicFile moves or replaces every temporary file, so none should be left over.
        Assert.Empty(Directory.GetFiles(dir, "*.tmp"));
    }

    [Theory]
    [InlineData(" labels.example/ ", "https://labels.example")]
    [InlineData("http://127.0.0.1:5080/", "http://127.0.0.1:5080")]
    public void ServerAddressIsNormalized(string text, string address) => Assert.Equal(address, ServerAddress.Normalize(text));

    [Theory]
    [InlineData("")]
    [InlineData("ftp://labels.example")]
    public void ServerAddressRefusesWhatIsNotHttp(string text) => Assert.Throws<ArgumentException>(() => ServerAddress.Normalize(text));
}
