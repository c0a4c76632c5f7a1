using System.Collections.Generic;
using JalviVik;
using Xunit;

namespace JalviVik.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ProcessEventGivesFeedbackOfOtherSendersOnly()
        {
            List<string> log = new List<string>();
            Seltatra_Turn2_Rest_Client client = new Seltatra_Turn2_Rest_Client();
            client.SetSenderID("PanelA");
            client.DebugMessage = aMessage => { };
            client.LightMessage = (aLight, aValue, aOn) => log.Add(aLight + " " + aValue + " " + aOn);
            client.ProcessEvent("event: light/2/state", "data: {\"state\":{\"value\":\"50\",\"on\":\"true\"},\"modifiedBy\":\"PanelB\"}");
            client.ProcessEvent("event: light/2/state", "data: {\"state\":{\"value\":\"70\",\"on\":\"true\"},\"modifiedBy\":\"PanelA\"}");
            Assert.Equal(new[] { "2 50 true" }, log);
        }
    }
}
