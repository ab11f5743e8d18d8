namespace Sytara.UI.Services;

/// <summary>Информация о новой версии: номер версии и заметки.</summary>
public sealed record AppUpdateInfo(string Version, string Notes);

/// <summary>Заглушка по умолчанию для веба: обновление деска на клиенте неподдерживаемо.</summary>
public sealed class NoAppUpdater : IAppUpdater
{
    public bool IsSupported => false;
    public string CurrentVersion => "";
    /// <summary>
    /// Always yields null, so callers always see that no update is available.
    /// </summary>
    public Task<AppUpdateInfo?> CheckAsync(CancellationToken ct = default) => Task.FromResult<AppUpdateInfo?>(null);
    /// <summary>
    /// Completes immediately without touching the update or reporting progress.
    /// </summary>
    public Task ApplyAsync(AppUpdateInfo update, IProgress<int> progress, CancellationToken ct = default) => Task.CompletedTask;
}
