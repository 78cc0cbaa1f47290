/*
 * Adds, as C# extension members, static helpers on Convert, SHA256 and Environment and a
 * HttpContent.ReadAsStringAsync overload that takes a token, plus a WinForms start-up that turns
 * on visual styles and sets the default text rendering.
 */
using System.Reflection;
using System.Security.Cryptography;

namespace WelroLia;

// .NET 5/6 members that net48 lacks, for the first commit's lines that call them.
static class Compat
{
    extension(Convert)
    {
        // BitConverter gives pairs such as "0A-FF", so dropping the dashes leaves upper-case hex,
        // "0AFF".
        public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
    }
    extension(SHA256)
    {
        public static byte[] HashData(byte[] data)
        {
            using var sha = SHA256.Create();
            return sha.ComputeHash(data);
        }
    }
    extension(Environment)
    {
        public static string ProcessPath => Assembly.GetEntryAssembly()!.Location;
    }
    public static Task<string> ReadAsStringAsync(this HttpContent content, CancellationToken token) => content.ReadAsStringAsync();
}

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
