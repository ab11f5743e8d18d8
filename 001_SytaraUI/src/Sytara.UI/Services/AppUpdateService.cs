using System.Diagnostics;
using System.Net.Http.Json;
using Microsoft.JSInterop;

namespace Sytara.UI.Services;

public interface IAppUpdater
{
    bool IsSupported { get; }
    string CurrentVersion { get; }
    Task<AppUpdateInfo?> CheckAsync(CancellationToken ct = default);
    Task ApplyAsync(AppUpdateInfo update, IProgress<int> progress, CancellationToken ct = default);
}

public enum AutoDownload  { Always, WifiOnly, Never }
public enum MediaQuality  { Standard, High, Original }
public enum SoundKind     { Message, Group, Mention, Ringtone }
public enum CallQuality   { Auto, DataSaver, Standard, HD }
public enum OrgAccountStatus { Active, Pending, Blocked }
public enum LeftPanel     { Chats, NewChat, NewGroup, Profile, Settings, Archived, Starred }
public enum NavSection    { Chats, Calls, Channels, Admin, Settings, Contacts, Activity, Lists }
