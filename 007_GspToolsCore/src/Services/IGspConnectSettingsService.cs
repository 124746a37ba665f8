using GspTools.Core.Models;

namespace GspTools.Core.Services;

public interface IGspConnectSettingsService
{
    string ResolveUserConfigPath();
    GspConnectSettings Read(string? path = null);
    string PinConnector(GspConnectConnector connector, string? path = null, bool backup = true, bool force = false);
    string ClearConnector(string? path = null, bool backup = true, bool force = false);
    void AcknowledgeForesightPrompt(DateTime? asOf = null, string? path = null, bool backup = true, bool force = false);
    /// <summary>
    /// Sets one raw value under the datapane. These are GSPro's own field names
    /// (open_tab, preferred_display, draggable, x, y, ...).
    /// </summary>
    string SetValue(string name, string value, string? path = null, bool backup = true, bool force = false);
}
