using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalroTix.Projects;

/// <summary>
/// One entity found in a notebook cell: its name and the cell's text.
/// </summary>
public class LotnbEntity
{
    public string Name { get; set; } = "";
    public string Content { get; set; } = "";
}

/// <summary>
/// The entities of a project folder, by kind, and the problems met while reading it.
/// </summary>
public class LotnbParseResult
{
    public List<LotnbEntity> Models { get; } = new();
    public List<LotnbEntity> Actions { get; } = new();
    public List<LotnbEntity> Routes { get; } = new();
    public List<LotnbEntity> Rules { get; } = new();
    public List<LotnbEntity> PythonScripts { get; } = new();
    public List<LotnbEntity> Themes { get; } = new();
    public List<LotnbEntity> Panels { get; } = new();
    public List<string> Errors { get; } = new();

    public int TotalEntities =>
        Models.Count + Actions.Count + Routes.Count + Rules.Count + PythonScripts.Count + Themes.Count + Panels.Count;
}

/// <summary>
/// Reads the .lotnb notebooks of a project. Each code cell holds one entity: a python cell is a
/// script named by its "# Script Name: &lt;name&gt;" comment; a lot cell is the entity its first
/// DEFINE line opens (MODEL, ACTION, ROUTE, RULE, THEME or THEME_VARIANT, PANEL or VISU).
/// Markdown cells are skipped.
/// </summary>
public static class LotnbParser
{
    private const int CodeCellKind = 2;

    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    private static readonly Regex DefineLine = new(
        @"^\s*DEFINE\s+(THEME_VARIANT|MODEL|ACTION|ROUTE|RULE|THEME|PANEL|VISU)\s+""?([^""\s]+)""?",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    private static readonly Regex ScriptNameComment = new(
        @"^\s*#\s*Script\s+Name\s*:\s*([A-Za-z_][A-Za-z0-9_]*)",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    public static LotnbParseResult ParseDirectory(string directory)
    {
        var result = new LotnbParseResult();

        foreach (var file in FindLotnbFiles(directory))
        {
            List<LotnbCell> cells;
            try
            {
                cells = ReadCells(file);
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException || ex is UnauthorizedAccessException)
            {
                result.Errors.Add($"{Path.GetFileName(file)}: {ex.Message}");
                continue;
            }

            for (int i = 0; i < cells.Count; i++)
            {
                var cell = cells[i];
                if (cell.Kind != CodeCellKind || string.IsNullOrWhiteSpace(cell.Value))
                    continue;

                if (!TryIdentify(cell, out var entityType, out var name))
                {
                    result.Errors.Add($"{Path.GetFileName(file)}, cell {i + 1}: no DEFINE line or '# Script Name:' comment found.");
                    continue;
                }

                var entity = new LotnbEntity { Name = name, Content = cell.Value };
                switch (entityType)
                {
                    case LotEntityType.Model: result.Models.Add(entity); break;
                    case LotEntityType.Action: result.Actions.Add(entity); break;
                    case LotEntityType.Route: result.Routes.Add(entity); break;
                    case LotEntityType.Rule: result.Rules.Add(entity); break;
                    case LotEntityType.Python: result.PythonScripts.Add(entity); break;
                    case LotEntityType.Theme: result.Themes.Add(entity); break;
                    case LotEntityType.Panel: result.Panels.Add(entity); break;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// All .lotnb files under the directory, its subfolders included, in ordinal path order.
    /// </summary>
    public static string[] FindLotnbFiles(string directory)
    {
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            return Array.Empty<string>();

        var files = Directory.GetFiles(directory, "*.lotnb", SearchOption.AllDirectories);
        Array.Sort(files, StringComparer.Ordinal);
        return files;
    }

    /// <summary>
    /// Index of the cell in the file that holds the named entity of that kind, or -1.
    /// </summary>
    public static int FindEntityCellIndex(string file, LotEntityType entityType, string entityName)
    {
        List<LotnbCell> cells;
        try
        {
            cells = ReadCells(file);
        }
        catch (Exception ex) when (ex is JsonException || ex is IOException || ex is UnauthorizedAccessException)
        {
            return -1;
        }

        for (int i = 0; i < cells.Count; i++)
        {
            if (cells[i].Kind == CodeCellKind
                && TryIdentify(cells[i], out var type, out var name)
                && type == entityType
                && string.Equals(name, entityName, StringComparison.Ordinal))
                return i;
        }
        return -1;
    }

    private static List<LotnbCell> ReadCells(string file)
    {
        return JsonSerializer.Deserialize<List<LotnbCell>>(File.ReadAllText(file), ReadOptions) ?? new List<LotnbCell>();
    }

    private static bool TryIdentify(LotnbCell cell, out LotEntityType entityType, out string name)
    {
        entityType = default;
        name = "";
        var text = cell.Value ?? "";

        if (string.Equals(cell.Language, "python", StringComparison.OrdinalIgnoreCase))
        {
            var script = ScriptNameComment.Match(text);
            if (!script.Success)
                return false;
            entityType = LotEntityType.Python;
            name = script.Groups[1].Value;
            return true;
        }

        var define = DefineLine.Match(text);
        if (!define.Success)
            return false;

        switch (define.Groups[1].Value.ToUpperInvariant())
        {
            case "MODEL": entityType = LotEntityType.Model; break;
            case "ACTION": entityType = LotEntityType.Action; break;
            case "ROUTE": entityType = LotEntityType.Route; break;
            case "RULE": entityType = LotEntityType.Rule; break;
            case "THEME":
            case "THEME_VARIANT": entityType = LotEntityType.Theme; break;
            default: entityType = LotEntityType.Panel; break;
        }
        name = define.Groups[2].Value;
        return true;
    }
}
