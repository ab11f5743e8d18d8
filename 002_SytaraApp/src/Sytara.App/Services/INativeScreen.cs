namespace Sytara.App.Services;

// Natywne przechwytywanie ekranu (nadawanie ekranu).
public interface INativeScreen
{
    Task<bool> StartAsync();
    void Stop();
    /// <summary>
    /// Each call returns one captured frame as a string.
    /// </summary>
    string TakeFrame();
}
