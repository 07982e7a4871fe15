using TalroTix.Projects;
using Xunit;

namespace Calrorel.Tests.Projects;

public class LotnbParserTests
{
    [Fact]
    public void NotebookThatIsNotJsonIsReportedAndTheOthersStillParse()
    {
        var dir = Directory.CreateTempSubdirectory("calrorel-lotnb-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(dir, "bad.lotnb"), "{ not json");
            File.WriteAllText(Path.Combine(dir, "good.lotnb"), ProjectJobTests.Notebook(
                (2, "lot", "DEFINE THEME Plant\n    SET COLOR_BG WITH \"#fff\"\n"), (2, "python", "print(1)"), (2, "python", "# Script Name: probe\nx = 1\n")));

            var result = LotnbParser.ParseDirectory(dir);

            Assert.Equal("Plant", result.Themes.Single().Name);
            Assert.Equal("probe", result.PythonScripts.Single().Name);
            Assert.Equal(2, result.Errors.Count);
            Assert.StartsWith("bad.lotnb:", result.Errors[0]);
            Assert.Equal("good.lotnb, cell 2: no DEFINE line or '# Script Name:' comment found.", result.Errors[1]);
            Assert.Equal(2, LotnbParser.FindEntityCellIndex(Path.Combine(dir, "good.lotnb"), LotEntityType.Python, "probe"));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
