// Stand-in for the Sytara server: small helpers shared by the REST endpoints.
using Sytara.Shared;

namespace SytaraServer;

public static class Api
{
    /// <summary>A problem body the client reads: <c>detail</c> as the message, <c>code</c> as the machine code.</summary>
    public static IResult Problem(int status, string detail, string? code = null) =>
        Results.Problem(detail: detail, statusCode: status,
            extensions: code is null ? null : new Dictionary<string, object?> { ["code"] = code });

    public static string NormalizePhone(string? phone)
    {
        var d = ServerStore.Digits(phone);
        return d.Length == 9 ? "+48" + d : "+" + d;
    }

    static readonly string[] Palette = ["#2F7D6D", "#B5562B", "#5B5FC7", "#A23B72", "#3D7EA6", "#8A6D1F", "#4E7A2E"];

    public static SytaraUser NewUser(string phone, string displayName, UserRole role, string? department = null, string? jobTitle = null) => new()
    {
        Id = ServerStore.NewId("u"), Phone = NormalizePhone(phone), DisplayName = displayName.Trim(), About = "",
        Role = role, Department = department, JobTitle = jobTitle, IsActive = true, Presence = Presence.Offline,
        AvatarColor = Palette[Random.Shared.Next(Palette.Length)],
    };

    /// <summary>Sets a property that the shared models declare init-only (the stand-in keeps and edits one copy).</summary>
    public static T Init<T>(this T obj, string property, object? value) where T : class
    {
        typeof(T).GetProperty(property)!.SetValue(obj, value);
        return obj;
    }

    /// <summary>The signed-in account of a request under the store's lock, or null.</summary>
    public static Account? Me(this ServerStore store, HttpContext ctx) => store.Accounts.GetValueOrDefault(ctx.User.Uid());
}
