/*
 * Runs Worker end to end against a LabelServer hosted in this process on a free loopback port,
 * with its config kept in a temporary ConfigStore. The tests then look at the server's in-memory
 * job states, the device folder, the journal records and the worker's status text. Each test gets
 * a new instance, so each has its own config folder and server.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Jalbevia.Print.Core;
using Stubs;
using Xunit;

namespace WelroLia.Tests;

/// <summary>Worker as Program joins it, against the label server stand-in hosted here.</summary>
[Collection(Device.Queue)]
public class WorkerTests : IDisposable
{
    readonly string key = LabelServer.NewKey();
    readonly LabelServer server;
    readonly string address;
    readonly ConfigStore store = new(Path.Combine(Path.GetTempPath(), "welrolia-" + Guid.NewGuid().ToString("N")));
    string JournalRoot => Path.Combine(store.DirectoryPath, "journal");

    public WorkerTests()
    {
        (server, address) = Host(key);
        // Every test starts enrolled against its own server with the device queue, not paused, and
        // holding the fresh key.
        Enroll(address, key);
    }

    public void Dispose() => server.Dispose();

    static (LabelServer, string) Host(string key)
    {
        // Port 0 lets the system pick a free port. The probe is then stopped so that the
        // HttpListener can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // HttpListener prefixes must end with '/', while the bare address is what the config
        // stores.
        return (new LabelServer(address + "/", key), address);
    }

    void Enroll(string server, string key, bool paused = false)
    {
        var c = store.Load();
        c.Server = server;
        c.Printer = Device.Queue;
        c.Paused = paused;
        c.SetToken(key);
        store.Save(c);
    }

    static void Until(Func<bool> condition)
    {
        // Polls every 100 ms and throws TimeoutException once 30 seconds have passed.
        for (var deadline = DateTime.Now.AddSeconds(30); !condition(); Thread.Sleep(100))
            if (DateTime.Now > deadline) throw new TimeoutException();
    }

    static string Tspl(string text) => JsonSerializer.Serialize(new { mode = "tspl", raw = Convert.ToBase64String(Encoding.ASCII.GetBytes(text)) });

    Receipt Record(int id)
    {
        // The search covers all subfolders because the journal keeps a folder per enrollment, as
        // the last test shows.
        var file = Directory.GetFiles(JournalRoot, id + ".json", SearchOption.AllDirectories).Single();
        return new Journal(Path.GetDirectoryName(file)!).Load(id);
    }

    [Fact]
    public void QueuedTsplJobIsPrintedAndAcknowledged()
    {
        var tspl = "SIZE 58 mm,40 mm\r\nCLS\r\nTEXT 20,20,\"3\",0,1,1,\"Worker\"\r\nPRINT 1\r\n";
        var job = server.Queue(Tspl(tspl));
        var before = Device.Files();
        using var worker = new Worker(store);
        worker.Start();
        // LastResult stays empty until the worker has finished a job.
        Until(() => worker.LastResult != "");
        // job is the server's own object, so its Status shows what the worker acknowledged.
        Assert.Equal("done", job.Status);
        Assert.Equal(Encoding.ASCII.GetBytes(tspl), Device.NextJob(before, b => b.Length >= tspl.Length));
        Assert.Contains(Device.Queue + "-" + job.SpoolId + " ", Device.Run("lpstat", "-W all -o " + Device.Queue));
        Assert.Equal("confirmed", Record(job.Id).State);
        Assert.StartsWith("Последнее задание #" + job.Id + " · ", worker.LastResult);
    }

    [Fact]
    public async Task TestLabelIsQueuedAndPrinted()
    {
        var before = Device.Files();
        using var worker = new Worker(store);
        // Test only asks the server to queue a test label, so that job is the only one and the
        // worker prints it once started.
        await worker.Test();
        worker.Start();
        Until(() => server.Jobs.Single().Status == "done");
        Assert.Contains("QRCODE", Encoding.ASCII.GetString(Device.NextJob(before, b => Encoding.ASCII.GetString(b).Contains("PRINT 1"))));
    }

    [Fact]
    public void PauseAndDisabledQueueHoldNewWork()
    {
        var job = server.Queue(Tspl("PRINT 1\r\n"));
        Enroll(address, key, paused: true);
        using (var worker = new Worker(store))
        {
            worker.Start();
            // While paused, the worker still sends heartbeats, which carry "paused", but it claims
            // nothing.
            Until(() => worker.Status == "Подключено · получение новых заданий приостановлено");
            Assert.Equal("paused", server.Heartbeat!.Value.GetProperty("status").GetString());
        }
        Enroll(address, key);
        Device.Run("cupsdisable", Device.Queue);
        try
        {
            using var worker = new Worker(store);
            worker.Start();
            Until(() => worker.Status == "Принтер приостановлен");
            Assert.Equal("error", server.Heartbeat!.Value.GetProperty("status").GetString());
        }
        finally { Device.Run("cupsenable", Device.Queue); }
        // The job is still queued after both runs, so neither the paused worker nor the one facing
        // a disabled queue claimed it.
        Assert.Equal("queued", job.Status);
    }

    [Fact]
    public void ServiceRefusesDriverJobBeforeBegin()
    {
        var job = server.Queue(JsonSerializer.Serialize(new { mode = "driver", images = new string[0], copies = 1 }));
        // With true as the second argument, the worker is expected to refuse the driver job with
        // the same text that Transport.Preflight gives in service mode.
        using var worker = new Worker(store, true);
        worker.Start();
        Until(() => job.Status == "error");
        Assert.Equal("Режим службы поддерживает TSPL. Для драйвера Windows запустите агент в трее.", job.Detail);
    }

    [Fact]
    public void RecoveryNeverSendsAJobTwice()
    {
        using (var first = new Worker(store))
        {
            first.Start();
            // This first run creates the enrollment's journal folder and stores the instance id
            // that the jobs below are tied to.
            Until(() => first.Status == "Подключено · очередь пуста");
        }
        var journal = new Journal(Directory.GetDirectories(JournalRoot).Single());
        var instance = store.Load().InstanceId;
        var started = server.Queue(Tspl("PRINT 1\r\n"));
        var orphan = server.Queue(Tspl("PRINT 2\r\n"));
        var cancelled = server.Queue(Tspl("PRINT 3\r\n"));
        var requeued = server.Queue(Tspl("PRINT 4\r\n"));
        (started.Status, started.ClaimToken, started.InstanceId) = ("printing", "t1", instance);
        (orphan.Status, orphan.ClaimToken, orphan.InstanceId) = ("printing", "t2", instance);
        (cancelled.Status, cancelled.ClaimToken) = ("cancelled", "t3");
        journal.Save(new Receipt { JobId = started.Id, ClaimToken = "t1", State = "started" });
        journal.Save(new Receipt { JobId = cancelled.Id, ClaimToken = "t3" });
        journal.Save(new Receipt { JobId = requeued.Id, ClaimToken = "t4", State = "confirmed" });
        var before = Device.Files();
        using var worker = new Worker(store);
        worker.Start();
        Until(() => worker.Status.EndsWith("Нужна проверка оператора."));
        Assert.Equal(("uncertain", "Агент перезапущен во время передачи. Проверьте очередь Windows и этикетки; задание не отправляется повторно."), (started.Status, started.Detail));
        Assert.Equal(("uncertain", "Сервер уже начал передачу, но локальная запись отсутствует. Автоматический повтор запрещён."), (orphan.Status, orphan.Detail));
        Assert.Equal("cancelled", cancelled.Status);
        // Every record has been resolved, so nothing is left pending.
        Assert.Empty(journal.Pending());
        // The requeued job is claimed anew, yet the check below expects no new device file at all.
        Assert.Equal("claimed", requeued.Status);
        Assert.Empty(Device.Files().Except(before));
    }

    [Fact]
    public void ServerTimeoutDoesNotEndTheLoop()
    {
        // This listener never reads or replies, so each request hangs until the client timeout
        // runs out.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            Enroll("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port, key);
            var job = server.Queue(Tspl("PRINT 1\r\n"));
            using var worker = new Worker(store);
            // The 90-second client timeout, shortened so that the silent server makes it run out.
            var client = (HttpClient)typeof(Worker).GetField("client", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(worker)!;
            client.Timeout = TimeSpan.FromSeconds(1);
            worker.Start();
            Until(() => worker.Status.StartsWith("Нет связи / ошибка: "));
            // Enrolling the live server while the worker runs checks that the loop survived the
            // timeout and picks up the new config.
            Enroll(address, key);
            Until(() => job.Status == "done");
        }
        finally { silent.Stop(); }
    }

    [Fact]
    public void SecondEnrollmentKeepsItsOwnJournal()
    {
        var otherKey = LabelServer.NewKey();
        var (other, otherAddress) = Host(otherKey);
        using (other)
        {
            var first = server.Queue(Tspl("PRINT 1\r\n"));
            var second = other.Queue(Tspl("PRINT 1\r\n"));
            using var worker = new Worker(store);
            worker.Start();
            Until(() => first.Status == "done");
            Enroll(otherAddress, otherKey);
            Until(() => second.Status == "done");
            // Each server numbers jobs from 1, so both jobs have the same id. Keeping a journal
            // folder per enrollment stops the second record from colliding with the first.
            Assert.Equal(first.Id, second.Id);
            Assert.Equal(2, Directory.GetDirectories(JournalRoot).Length);
        }
    }
}
