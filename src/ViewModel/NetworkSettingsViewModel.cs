/*
 * Fills an observable list of wifi network names, strongest signal first, for a view that also
 * binds a selected name; every instance shares one static scanner.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SimpleWifi;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Evmevik.Application.UploadBadgeOffline.ViewModel;

public partial class NetworkSettingsViewModel : ObservableObject
{
    [ObservableProperty]
    private string _selectedWifi;

    [ObservableProperty]
    private ObservableCollection<string> _wifiList = new();

    private static Wifi wifi = new Wifi();

    public async Task LoadWifiListAsync()
    {
        var accessPoints = wifi.GetAccessPoints().OrderByDescending(x => x.SignalStrength);
        // Blank names are dropped, and Distinct keeps the first entry for each name, which is the
        // strongest one.
        foreach (var item in accessPoints.Where(x => !string.IsNullOrWhiteSpace(x.Name)).Select(x => x.Name).Distinct())
        {
            WifiList.Add(item);
        }
        await Task.CompletedTask;
    }
}
