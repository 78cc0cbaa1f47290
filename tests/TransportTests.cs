/*
 * Drives Transport against the CUPS queue that Device describes. Raw TSPL must reach the device
 * byte for byte and show up in lpstat. Driver images must become one PostScript page per image and
 * copy. DeviceStatus must follow the queue's state, and Preflight must refuse driver payloads when
 * its last argument is true.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Text.Json;
using Xunit;

namespace WelroLia.Tests;

/// <summary>
/// WorkerTests uses the same collection name, so xUnit runs the two classes one after the other.
/// This matters because both snapshot and read the same device folder.
/// </summary>
[Collection(Device.Queue)]
public class TransportTests
{
    static JsonElement Payload(object value) => JsonSerializer.SerializeToElement(value);

    [Fact]
    public void RawTsplReachesTheDeviceAsSent()
    {
        var tspl = Encoding.ASCII.GetBytes("SIZE 58 mm,40 mm\r\nCLS\r\nTEXT 20,20,\"3\",0,1,1,\"Test\"\r\nPRINT 1\r\n");
        var before = Device.Files();
        var spoolId = Transport.Submit(Device.Queue, 41, Payload(new { mode = "tspl", raw = Convert.ToBase64String(tspl) }));
        // The predicate waits until the file is at least as long as what was sent, and only then
        // are the exact bytes compared.
        Assert.Equal(tspl, Device.NextJob(before, b => b.Length >= tspl.Length));
        // lpstat lists jobs as queue-id. The trailing space stops id 1 from also matching 12.
        Assert.Contains(Device.Queue + "-" + spoolId + " ", Device.Run("lpstat", "-W all -o " + Device.Queue));
    }

    [Fact]
    public void DriverLabelsArePrintedOnePagePerImageAndCopy()
    {
        string Png(Color color)
        {
            using var image = new Bitmap(464, 320);
            using (var g = Graphics.FromImage(image)) g.Clear(color);
            using var stream = new MemoryStream();
            image.Save(stream, ImageFormat.Png);
            return Convert.ToBase64String(stream.ToArray());
        }
        var before = Device.Files();
        Transport.Submit(Device.Queue, 42, Payload(new { mode = "driver", images = new[] { Png(Color.Black), Png(Color.Gray) }, copies = 2 }));
        var postScript = Encoding.ASCII.GetString(Device.NextJob(before, b => Encoding.ASCII.GetString(b).Contains("%%EOF")));
        // Two images times two copies gives 4 "%%Page:" markers. Splitting on the marker yields
        // one more part than that, hence the minus one.
        Assert.Equal(4, postScript.Split(new[] { "%%Page:" }, StringSplitOptions.None).Length - 1);
    }

    [Fact]
    public void DeviceStatusFollowsTheQueue()
    {
        // A queue that is enabled and present reports an empty status.
        Assert.Equal("", Transport.DeviceStatus(Device.Queue));
        Device.Run("cupsdisable", Device.Queue);
        try { Assert.Equal("Принтер приостановлен", Transport.DeviceStatus(Device.Queue)); }
        finally { Device.Run("cupsenable", Device.Queue); }
        // A queue name that CUPS does not know gives the unavailable-printer message.
        Assert.Equal("Принтер Windows недоступен", Transport.DeviceStatus("NoSuchQueue"));
    }

    [Fact]
    public void ServiceRefusesDriverPayloads()
    {
        var e = Assert.Throws<InvalidOperationException>(() => Transport.Preflight(Device.Queue, Payload(new { mode = "driver" }), true));
        Assert.Equal("Режим службы поддерживает TSPL. Для драйвера Windows запустите агент в трее.", e.Message);
    }
}
