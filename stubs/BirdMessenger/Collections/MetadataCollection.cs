// Stand-in for the BirdMessenger tus client library: the Upload-Metadata collection.
using System.Text;

namespace BirdMessenger.Collections;

/// <summary>Key/value pairs sent as the tus Upload-Metadata header.</summary>
public class MetadataCollection : Dictionary<string, string>
{
    /// <summary>Gives "key base64(utf8 value)" pairs joined by commas.</summary>
    public string Serialize() =>
        string.Join(",", this.Select(p => p.Key + " " + Convert.ToBase64String(Encoding.UTF8.GetBytes(p.Value ?? string.Empty))));
}
