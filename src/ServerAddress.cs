namespace Jalbevia.Print.Core;

public static class ServerAddress
{
    /// <summary>
    /// Trims the text, adds https:// when no scheme is given and drops a trailing '/'. Anything
    /// that is then not an absolute http or https address is refused.
    /// </summary>
    public static string Normalize(string text)
    {
        var value = text.Trim();
        if (!value.Contains("://")) value = "https://" + value;
        value = value.TrimEnd('/');
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new ArgumentException("Неверный адрес сервера: " + text);
        return value;
    }
}
