using System.Diagnostics;

namespace WelroLia.Tests;

/// <summary>The CUPS queue Label58x40 and the device behind it, as stubs/setup.sh leaves them.</summary>
static class Device
{
    public const string Queue = "Label58x40";
    const string Folder = "/tmp/label-printer";

    public static string[] Files() => Directory.GetFiles(Folder);

    /// <summary>Waits for a job file that was not there before and holds a whole job.</summary>
    public static byte[] NextJob(string[] before, Func<byte[], bool> whole)
    {
        for (var deadline = DateTime.Now.AddSeconds(60); DateTime.Now < deadline; Thread.Sleep(200))
            foreach (var file in Files().Except(before))
            {
                var bytes = File.ReadAllBytes(file);
                if (whole(bytes)) return bytes;
            }
        throw new TimeoutException("No job reached the device");
    }

    public static string Run(string command, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}
