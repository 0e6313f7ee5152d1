using Newtonsoft.Json;

namespace Sylavo.Core;

/// <summary>
/// アクセス権を付与された Google ファイルの ID 一覧。
/// </summary>
public sealed class GoogleGrantedFileRecord
{
    /// <summary>
    /// The JSON key is snake_case and must stay as it is to read records that were saved earlier.
    /// </summary>
    [JsonProperty("file_ids")]
    public List<string> FileIds { get; set; } = new();
}
