using TalroTix.LOT;
using TalroTix.Routes;
using TalroTix.Station;
using Xunit;

namespace Calrorel.Tests.Routes;

/// <summary>
/// The route commands (-addRoute, -routeCode, -listTemplates, -removeRoute ...) through the
/// RouteHandler methods the command dispatcher calls.
/// </summary>
[Collection("Routes")]
public class RouteCommandTests
{
    public RouteCommandTests()
    {
        StationRuntime.CFBasePath ??= Directory.CreateTempSubdirectory("calrorel-routes-").FullName;
    }

    [Fact]
    public void EveryTemplateParsesAsTheRouteOfItsType()
    {
        foreach (var type in RouteTemplates.GetSupportedTypes())
        {
            var template = RouteTemplates.GetTemplate(type);
            var route = (RouteProvider)new ASTParser(new Lexer().Tokenize(template)).Parse(template, ParseType.Route).RunActions;
            Assert.Equal(type, route.Type);
            Assert.NotEmpty(route.Configs);
        }
    }

    [Fact]
    public void RouteCodeAndListTemplatesAnswerWithTemplateAndMetadata()
    {
        var code = RouteHandler.GetRouteTemplate("postgresql");
        Assert.True(code.Success, code.Message);
        Assert.Contains("WITH TYPE POSTGRESQL", code.Message);
        Assert.Contains("Stores publishes as rows in PostgreSQL", code.Message);

        Assert.False(RouteHandler.GetRouteTemplate("NO_SUCH_TYPE").Success);
        Assert.Equal(RouteTemplates.GetTemplate("MSSQL"), RouteTemplates.GetTemplate("SQLSERVER"));
        Assert.DoesNotContain("METADATA", RouteTemplates.GetTemplateForAgent("mqtt_bridge"));

        var list = RouteHandler.GetAllRouteTemplatesJson("");
        Assert.True(list.Success, list.Message);
        var json = Newtonsoft.Json.Linq.JObject.Parse(list.Message);
        Assert.Equal(RouteTemplates.GetSupportedTypes().Count(), json.Count);
        Assert.Equal("STABLE", (string)json["FILE_STORAGE"]!["metadata"]!["status"]!);
    }

    [Fact]
    public void RouteWithMissingRequiredSettingIsRefusedWithItsMessage()
    {
        var result = RouteHandler.AddRoute("""
            DEFINE ROUTE NoDatabase WITH TYPE POSTGRESQL
                ADD SQL_CONFIG
                    WITH SERVER "localhost"
                    WITH USERNAME "calrorel"
                    WITH PASSWORD "x"
            """);

        Assert.False(result.Success);
        Assert.Equal("Missing required parameters for POSTGRESQL route: DATABASE", result.Message);
        Assert.DoesNotContain(RouteHandler.Routes, r => r.Name == "NoDatabase");
    }
}
