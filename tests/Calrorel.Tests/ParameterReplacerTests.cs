using TalroTix.Routes.Base;
using Xunit;

namespace Calrorel.Tests;

public class ParameterReplacerTests
{
    [Fact]
    public void EventQueryGetsPayloadAndTopicFromTheIncomingMessage()
    {
        var parameters = ParameterReplacer.CreateStandardParameters("42", "plant/line3/temp");

        var query = ParameterReplacer.ReplaceParameters(
            "INSERT INTO readings (topic, value) VALUES ('{source_topic}', {payload}) -- {unknown}", parameters);

        Assert.Equal("INSERT INTO readings (topic, value) VALUES ('plant/line3/temp', 42) -- {unknown}", query);
        Assert.Equal("{\"table\": \"readings\"}", ParameterReplacer.ConvertCleanJsonToProperJson("CLEAN:{table: readings}"));
    }
}
