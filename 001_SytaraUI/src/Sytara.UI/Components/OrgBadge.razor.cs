using Microsoft.AspNetCore.Components;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>
/// Oznacza pochodzenie wiadomości kropką w kolorze organizacji i jej skrótem.
/// Przy podanym <see cref="Id"/> znacznik pokazuje się tylko wtedy, gdy jest kilka kont.
/// </summary>
public partial class OrgBadge
{
    [Inject] private AccountManager Accounts { get; set; } = null!;

    /// <summary>Id organizacji rozmówcy — od niej bierze się kolor i nazwa.</summary>
    [Parameter] public string? Id { get; set; }

    /// <summary>Organizacja wprost — zamiast <see cref="Id"/>.</summary>
    [Parameter] public OrgAccount? Account { get; set; }

    /// <summary>Zwarta odmiana znacznika.</summary>
    [Parameter] public bool Compact { get; set; }

    /// <summary>Sama kropka, bez skrótu organizacji.</summary>
    [Parameter] public bool DotOnly { get; set; }

    /// <summary>
    /// Account wins over Id. Only with no Account is the organisation looked up by Id, and with
    /// neither set the badge has no organisation (null).
    /// </summary>
    private OrgAccount? Org => Account ?? (Id is null ? null : Accounts.OrgOf(Id));
}
