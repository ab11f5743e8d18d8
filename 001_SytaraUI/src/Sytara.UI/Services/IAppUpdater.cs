/*
 * Declares the update contract, where ApplyAsync takes the AppUpdateInfo that CheckAsync returns
 * and reports integer progress, alongside several UI enumerations.
 */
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
/// <summary>
/// Compressed shares value 0 with Standard, so a switch cannot give them separate cases.
/// </summary>
public enum MediaQuality  { Standard, High, Original, Compressed = Standard }
/// <summary>
/// DirectMessage and GroupMessage are aliases with the same values as Message and Group.
/// </summary>
public enum SoundKind     { Message, Group, Mention, Ringtone, DirectMessage = Message, GroupMessage = Group }
public enum CallQuality   { Auto, DataSaver, Standard, HD }
/// <summary>
/// Locked has the same value as Blocked, so the two compare equal.
/// </summary>
public enum OrgAccountStatus { Active, Pending, Blocked, Locked = Blocked }
public enum LeftPanel     { Chats, NewChat, NewGroup, Profile, Settings, Archived, Starred, Security, ChatSettings, Design, Sounds }
public enum NavSection    { Chats, Calls, Channels, Admin, Settings, Contacts, Activity, Lists }
