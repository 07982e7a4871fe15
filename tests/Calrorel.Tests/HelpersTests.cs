using TalroTix.Helpers;
using Xunit;

namespace Calrorel.Tests;

public class HelpersTests
{
    [Fact]
    public void MqttWildcardsMatchLikeTheBrokerAndTheRegexAgrees()
    {
        var cases = new (string Filter, string Topic, bool Match)[]
        {
            ("plant/+/temp", "plant/boiler/temp", true),
            ("plant/+/temp", "plant/boiler/room/temp", false),
            ("plant/#", "plant", true),
            ("plant/#", "plant/boiler/temp", true),
            ("plant/#", "plants/boiler", false),
            ("#", "any/topic/at/all", true),
            ("$SYS/Calrorel/Command", "$SYS/Calrorel/Command", true),
            ("plant/boiler", "plant/boiler/temp", false),
        };

        foreach (var (filter, topic, match) in cases)
        {
            Assert.True(match == Helpers.IsAllowedTopic(filter, topic), $"IsAllowedTopic({filter}, {topic})");
            Assert.True(match == Helpers.CompileMqttWildcard(filter).IsMatch(topic), $"CompileMqttWildcard({filter}) on {topic}");
        }
    }
}
