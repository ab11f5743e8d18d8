/*
 * Lets an admin toggle the calendar, free/busy and presence features for each linked tenant in the
 * overview passed in. A change is applied to a copy and sent to the API, and it is written back to
 * the displayed row only when the call succeeds, so a failure leaves the row unchanged and shows
 * an error toast.
 */
using Microsoft.AspNetCore.Components;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

public partial class AdminM365Features
{
    [CascadingParameter] public AdminPanel? Panel { get; set; }
    [Parameter, EditorRequired] public IntegrationsOverview Overview { get; set; } = null!;

    private bool busy;

    /// <summary>
    /// Rebuilt on every access, so rows follow the current Overview.
    /// </summary>
    private List<M365TenantFeatures> Rows => Overview.M365.Where(m => m.TenantId != null).ToList();

    private async Task Set(M365TenantFeatures f, Action<M365TenantFeatures> change)
    {
        if (Panel.Api is null) return;
        // LastError is not copied, because only the three flags are sent.
        var copy = new M365TenantFeatures { CompanyId = f.CompanyId, CalendarPush = f.CalendarPush, FreeBusy = f.FreeBusy, PresenceSync = f.PresenceSync };
        change(copy);
        busy = true;
        try
        {
            await Panel.Api.SetM365FeaturesAsync(copy);
            // Only the three flags are written back, and LastError is cleared after a successful
            // save.
            f.CalendarPush = copy.CalendarPush; f.FreeBusy = copy.FreeBusy; f.PresenceSync = copy.PresenceSync;
            f.LastError = null;
            Panel.Toast("Zapisano", false);
        }
        catch (AdminOperationException ex) { Panel.Toast(ex.Message, true); }
        busy = false;
    }
}
