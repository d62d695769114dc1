// Stand-in for the SimpleWifi library: one visible Wi-Fi network.
namespace SimpleWifi;

public sealed record AccessPoint(string Name, uint SignalStrength);
