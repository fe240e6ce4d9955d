namespace SalonCheckin.Services.Onboarding;

/// <summary>The cloud sign-in token of this kiosk, kept across restarts in the app data folder.</summary>
public sealed class CloudSessionStore
{
    private readonly object _sync = new();
    private readonly string _filePath;
    private string? _token;

    public CloudSessionStore()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SalonCheckin");
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "cloud-session.txt");
        try
        {
            _token = File.Exists(_filePath) ? NullIfBlank(File.ReadAllText(_filePath)) : null;
        }
        catch (Exception)
        {
            _token = null;
        }
    }

    public string? AuthToken
    {
        get { lock (_sync) return _token; }
    }

    /// <summary>Null or blank signs out (the file is removed).</summary>
    public void SaveAuthToken(string? token)
    {
        lock (_sync)
        {
            _token = NullIfBlank(token);
            try
            {
                if (_token is null)
                    File.Delete(_filePath);
                else
                    File.WriteAllText(_filePath, _token);
            }
            catch (Exception)
            {
                // The token still holds for this session.
            }
        }
    }

    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
