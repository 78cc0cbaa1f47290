using System.Text.Json;

namespace Jalbevia.Print.Core;

public sealed class Receipt
{
    public int JobId { get; set; }
    public string ClaimToken { get; set; } = "";
    public string State { get; set; } = "prepared";
    public string Detail { get; set; } = "";
    public string SpoolId { get; set; } = "";
    public string ConfirmedAt { get; set; } = "";
    public string Payload { get; set; } = "";
    public string Envelope { get; set; } = "";
}

public sealed class Journal
{
    readonly string directory;
    public Journal(string directory)
    {
        this.directory = directory;
        Directory.CreateDirectory(directory);
    }
    string FileOf(int jobId) => Path.Combine(directory, jobId + ".json");
    public void Save(Receipt r) => AtomicFile.Write(FileOf(r.JobId), JsonSerializer.Serialize(r));
    public Receipt Load(int jobId) => JsonSerializer.Deserialize<Receipt>(File.ReadAllText(FileOf(jobId)))!;
    public bool Exists(int jobId) => File.Exists(FileOf(jobId));
    IEnumerable<Receipt> All() => Directory.GetFiles(directory, "*.json").Select(f => JsonSerializer.Deserialize<Receipt>(File.ReadAllText(f))!);
    public IEnumerable<Receipt> Pending() => All().Where(r => r.State != "confirmed").OrderBy(r => r.JobId);
    public Receipt? LastConfirmed() => All().Where(r => r.State == "confirmed").OrderByDescending(r => r.ConfirmedAt, StringComparer.Ordinal).FirstOrDefault();
    /// <summary>
    /// What a record found in the journal leads to: "continue" processes it, "skip" drops it, and
    /// any other value is the final acknowledgement status. A state that is not known is treated as
    /// uncertain, so nothing is printed twice by guesswork.
    /// </summary>
    public static string RecoveryOutcome(string state) => state switch
    {
        "prepared" => "continue",
        "confirmed" => "skip",
        "spooled" => "done",
        "error" => "error",
        _ => "uncertain",
    };
}
