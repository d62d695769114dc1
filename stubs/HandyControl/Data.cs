// Stand-in for the HandyControl WPF control library: data types.
namespace HandyControl.Data;

public enum TitlePlacementType
{
    Top,
    Left
}

public enum InfoType
{
    Info,
    Error
}

public class GrowlInfo
{
    public InfoType Type { get; set; } = InfoType.Info;

    public string Message { get; set; } = "";

    /// <summary>Seconds the notice stays open.</summary>
    public int WaitTime { get; set; } = 5;

    public string Token { get; set; } = "";
}
