using System.Threading.Tasks;
using System.Windows;
using WelmeTor.Services;
using WelmeTor.Services.Jallelia;

namespace WelmeTor.Windows
{
    public partial class MainWindow : Window
    {
        // Unified "a vendor update just landed" hook.
        // Runs the Jallelia lifecycle on an Jallelia product id, the player sync on a GSPro
        // one, and nothing for the rest. Returns the player sync's result for GSPro when the
        // sync is available, otherwise null.
        private Task<bool?> AfterVendorApplyAsync(string product, VendorUpdateStatus status)
        {
            if (product is "jallelia-launcher" or "jallelia-view")
            {
                _jalleliaLifecycle.AfterVendorApply("vendor install");
                return Task.FromResult<bool?>(null);
            }
            if (product is "gspro" or "gspro-beta")
            {
                if (_playerSync != null)
                    return Task.FromResult<bool?>(_playerSync.AfterVendorApply(status.Folder));
            }
            return Task.FromResult<bool?>(null);
        }

        // Winget app wire id (catalog "app") → software id: "gspro" for GSPro, the Jallelia
        // launcher id for every other app.
        private static string AppSoftwareId(string app) => app == "gspro" ? "gspro" : "jallelia_launcher";
    }
}
