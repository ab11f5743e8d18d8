using System.Collections.Generic;
using System.Text.Json;

namespace Sytara.Shared.Contracts;

/// <summary>
/// Uprawnienia wynikające z roli użytkownika.
/// </summary>
public static class RolePermissions
{
    /// <summary>Czy ta rola może zakładać grupy.</summary>
    public static bool CanCreateGroup(UserRole r)
        => r != UserRole.Guest;

    /// <summary>Kanały ogłoszeniowe zakłada administrator oraz kierownik.</summary>
    public static bool CanCreateChannel(UserRole r)
        => r == UserRole.Admin || r == UserRole.Manager;

    /// <summary>Kto może zapraszać osoby.</summary>
    public static bool CanInvite(UserRole r)
        => r != UserRole.Guest;

    /// <summary>Czy ta rola widzi katalog pracowników.</summary>
    public static bool CanSeeDirectory(UserRole r)
        => r != UserRole.Guest;

    /// <summary>Czy ta rola zarządza grupami i kanałami swojej firmy.</summary>
    public static bool ManagesCompanyChats(UserRole r)
        => r == UserRole.Manager;

    /// <summary>Zarządca konkretnego czatu: kierownik jego firmy, gdy jest tam członkiem.</summary>
    public static bool ManagesChat(SytaraUser me, Chat c)
        => me != null && c != null
           && ManagesCompanyChats(me.Role)
           && c.Kind != ChatKind.Direct
           && c.CompanyId != null && c.CompanyId == me.CompanyId
           && c.MemberIds.Contains(me.Id);

    /// <summary>Czy tę osobę traktujemy jako administratora czatu — z czatu albo z roli organizacyjnej.</summary>
    public static bool IsChatManager(SytaraUser me, Chat c)
        => me != null && c != null &&
           (c.AdminIds.Contains(me.Id) || me.Role == UserRole.Admin || ManagesChat(me, c));

    /// <summary>Nazwa roli do wyświetlania.</summary>
    public static string Name(UserRole r) => r switch
    {
        UserRole.Admin   => "Administrator",
        UserRole.Manager => "Kierownik",
        UserRole.Guest   => "Gość",
        _                => "Pracownik"
    };

    /// <summary>Co uprawnia rola — do podpowiedzi przy jej wyborze.</summary>
    public static IReadOnlyList<string> Describe(UserRole r) => r switch
    {
        UserRole.Admin   => new[]
        {
            "Pełny dostęp do panelu administracyjnego i ustawień organizacji",
            "Widzi całą organizację (wszystkie spółki)",
            "Zarządza użytkownikami, grupami, kanałami, zaproszeniami i bezpieczeństwem"
        },
        UserRole.Manager => new[]
        {
            "Tworzy grupy i kanały ogłoszeniowe",
            "Publikuje w kanałach swojej firmy (bez nadawania uprawnień admina kanału)",
            "Zarządza grupami i kanałami swojej firmy, w których jest członkiem: członkowie, uprawnienia, link zapraszający, prośby o dołączenie",
            "Widzi katalog i godziny pracy osób ze swojej firmy"
        },
        UserRole.Guest   => new[]
        {
            "Widzi tylko osoby, z którymi ma wspólny czat (bez katalogu firmy)",
            "Nie może zakładać grup ani kanałów",
            "Nie może rozpoczynać czatów z osobami spoza wspólnych czatów",
            "Nie może dodawać osób ani tworzyć linków zapraszających"
        },
        _                 => new[]
        {
            "Pisze w czatach 1:1 i grupach, tworzy grupy",
            "Widzi katalog swojej firmy (zasięg kontaktów ustawia administrator)",
            "W kanałach tylko czyta (publikują administratorzy kanału i kierownicy firmy)"
        }
    };
}
