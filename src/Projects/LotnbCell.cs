using System.Text.Json.Serialization;

namespace TalroTix.Projects;

/// <summary>
/// One cell of a .lotnb notebook (the file is a JSON array of cells). Kind 2 is a code cell, 1 a
/// markdown cell; Language is "lot" or "python"; Value is the cell's text.
/// </summary>
public class LotnbCell
{
    [JsonPropertyName("kind")]
    public int Kind { get; set; }

    [JsonPropertyName("language")]
    public string Language { get; set; } = "";

    [JsonPropertyName("value")]
    public string Value { get; set; } = "";
}
