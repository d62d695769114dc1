// Stand-in for the SimpleWifi library: lists visible Wi-Fi networks by running and parsing
// "netsh wlan show networks mode=bssid" (Windows). Without netsh or a wireless interface the list is empty.
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace SimpleWifi;

public class Wifi
{
    private static readonly TimeSpan NetshTimeout = TimeSpan.FromSeconds(15);

    /// <summary>One access point per visible network, with the strongest signal seen among its BSSIDs.</summary>
    public List<AccessPoint> GetAccessPoints()
    {
        try
        {
            var output = RunNetsh();
            return output is null ? [] : Parse(output);
        }
        catch (Exception)
        {
            return [];
        }
    }

    private static string? RunNetsh()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        var info = new ProcessStartInfo("netsh", "wlan show networks mode=bssid")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = OemEncoding(),
        };
        using var process = Process.Start(info);
        if (process is null)
        {
            return null;
        }
        var reading = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(NetshTimeout))
        {
            process.Kill(true);
            return null;
        }
        return reading.GetAwaiter().GetResult();
    }

    private static Encoding OemEncoding()
    {
        try
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
        }
        catch (Exception)
        {
            return Encoding.UTF8;
        }
    }

    /// <summary>
    /// Reads "SSID n : name" lines as the start of a network and "label : 85%" lines as the signal
    /// of one of its BSSIDs (the label is localized, so only the value is checked).
    /// </summary>
    internal static List<AccessPoint> Parse(string output)
    {
        var strongest = new Dictionary<string, uint>(StringComparer.Ordinal);
        string? current = null;
        foreach (var line in output.Split('\n'))
        {
            var colon = line.IndexOf(':');
            if (colon < 0)
            {
                continue;
            }
            var label = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            if (label.StartsWith("SSID", StringComparison.OrdinalIgnoreCase))
            {
                current = value;
                strongest.TryAdd(current, 0);
            }
            else if (current is not null && value.EndsWith('%')
                && uint.TryParse(value.AsSpan(0, value.Length - 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var signal))
            {
                strongest[current] = Math.Max(strongest[current], Math.Min(signal, 100u));
            }
        }
        return strongest.Select(x => new AccessPoint(x.Key, x.Value)).ToList();
    }
}
