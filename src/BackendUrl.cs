namespace MauiApp2;

/// <summary>
/// The servers' address setting: when the environment variable CYBERSHIELD_BACKEND is set (for
/// example http://127.0.0.1:5080/), each server URL gets its scheme and host, path and query kept.
/// </summary>
public static class BackendUrl
{
    public static string For(string url)
    {
        var backend = Environment.GetEnvironmentVariable("CYBERSHIELD_BACKEND");
        if (string.IsNullOrEmpty(backend)) return url;
        var original = new Uri(url);
        var target = new Uri(backend);
        return new UriBuilder(original) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri.ToString();
    }
}
