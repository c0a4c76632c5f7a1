/*
 * Checks the client's event parsing and error paths, mostly without a device. Event text is fed
 * straight into ProcessEvent, ProcessCelciusEvent, ProcessFahrenheitEvent and ProcessDiscrete, and
 * the printed lines are compared. The stream and request tests use a port on which nothing
 * listens, then start a Turn2Device or a bare HttpListener on it. Each test gets its own instance,
 * port and Log.
 */
using System.Linq;
using System.Net;
using System.Threading;
using JalviVik;
using JalviVik.Example;
using Seltatra.Turn2;
using Xunit;

namespace JalviVik.Tests
{
    /// <summary>
    /// The rules and error paths the jobs rest on
    /// </summary>
    public class RuleTests
    {
        private Log mLog = new Log();
        /// <summary>
        /// Picked once per instance and left unbound until a test binds it, so requests made before
        /// that find no server.
        /// </summary>
        private int mPort = Log.FreePort();
        private Seltatra_Turn2_Rest_Client mClient;

        public RuleTests()
        {
            mClient = Program.CreateClient("127.0.0.1", mPort, "PanelA", mLog.Add);
        }

        private string[] Feedback()
        {
            // Drops debug lines so only output handed to the feedback delegates is compared.
            return mLog.Lines.Where(aLine => !aLine.StartsWith("DebugMessage")).ToArray();
        }

        private void ProcessFromBothSenders(string aEvent, string aState)
        {
            // The same event goes in once as sent by PanelA, this client itself, and once as sent
            // by PanelB; exactly one expected line means the client skips its own events.
            mClient.ProcessEvent(aEvent, "data: {\"state\":" + aState + ",\"modifiedBy\":\"PanelA\"}");
            mClient.ProcessEvent(aEvent, "data: {\"state\":" + aState + ",\"modifiedBy\":\"PanelB\"}");
        }

        [Theory]
        [InlineData("light_scenes/1/2/state", "{\"value\":\"3\",\"on\":\"true\"}", "LightSceneMessage true 3")]
        [InlineData("source/1/3/state", "{\"value\":\"hdmi\"}", "SourceMessage hdmi 3")]
        [InlineData("shade_scenes/1/2/state", "{\"value\":\"2\",\"on\":\"false\"}", "ShadeSceneMessage false 2")]
        [InlineData("media/1/1/state", "{\"value\":\"40\"}", "VolumeMessage 40")]
        [InlineData("media/1/2/state", "{\"play_action\":\"1\"}", "MediaMessage  2")]
        [InlineData("media/1/2/state", "{\"pause_action\":\"1\"}", "MediaMessage  3")]
        [InlineData("media/1/5/state", "{\"value\":\"album\"}", "MediaMessage album 5")]
        [InlineData("media/1/6/state", "{\"value\":\"title\"}", "MediaMessage title 6")]
        [InlineData("light/3/state", "{\"value\":\"70\",\"on\":\"true\"}", "LightMessage 3 70 true")]
        [InlineData("shade/2/state", "{\"value\":\"40\",\"on\":\"false\"}", "ShadeMessage 2 40 false")]
        [InlineData("fan/1/2/state", "{\"value\":\"3\",\"on\":\"true\"}", "FanMessage true 3")]
        [InlineData("modes/1/2/state", "{\"value\":\"1\",\"on\":\"cool\"}", "ModesMessage cool 1")]
        [InlineData("temperature/1/1/state", "{\"value\":21.5}", "SetpointMessage 21.5 215")]
        [InlineData("temperature/1/2/state", "{\"value\":22.5}", "TemperatureMessage 22.5 225")]
        [InlineData("humidity/1/1/state", "{\"value\":45}", "HumidityMessage 45 450")]
        public void ProcessEventRoutesOtherSendersEventsToTheirDelegate(string aChannel, string aState, string aFeedback)
        {
            // For example, light/3/state with value 70 and on true must give LightMessage 3 70
            // true; in the media rows an action with no value leaves an empty field, hence the two
            // spaces.
            ProcessFromBothSenders("event: " + aChannel, aState);
            Assert.Equal(new[] { aFeedback }, Feedback());
        }

        [Theory]
        [InlineData("light_scenes", "light_scene")]
        [InlineData("shade_scenes", "shade_scene")]
        [InlineData("fan", "fan")]
        [InlineData("modes", "modes")]
        [InlineData("temperature", "temperature")]
        [InlineData("humidity", "humidity")]
        public void ProcessEventGivesUpDownForIncrementAndDecrement(string aFamily, string aName)
        {
            ProcessFromBothSenders("event: " + aFamily + "/1/1/increment_decrement", "{\"action\":\"increment\"}");
            ProcessFromBothSenders("event: " + aFamily + "/1/1/increment_decrement", "{\"action\":\"decrement\"}");
            // light_scenes and shade_scenes are printed in the singular, and increment must give 1
            // and decrement 2, in that order.
            Assert.Equal(new[] { "UpDownMessage " + aName + " 1", "UpDownMessage " + aName + " 2" }, Feedback());
        }

        [Theory]
        [InlineData("celcius", "event: ready", "data: {}", "RefreshMessage")]
        [InlineData("celcius", "event: internal_temperature", "data: 21.5", "CelciusMessage 21.5 215")]
        [InlineData("celcius", "event: internal_temperature", "data: warm", "DebugMessage Unable to process Celcius: event: internal_temperature : data: warm")]
        [InlineData("fahrenheit", "event: fahrenheit", "data: 70.7", "FahrenheitMessage 70.7 707")]
        [InlineData("fahrenheit", "event: fahrenheit", "data: warm", "DebugMessage Unable to process Fahrenheit: event: fahrenheit : data: warm")]
        [InlineData("discrete", "", "{\"value\":21.5,\"fahrenheit\":70.7}", "CelciusMessage 21.5 215|FahrenheitMessage 70.7 707")]
        [InlineData("discrete", "", "{\"value\":\"warm\"}", "DebugMessage Error extracting Celcius/Fahrenheit in ProcessDiscrete")]
        public void ReadingsGiveTheirValueTimesTenOrAnError(string aProcess, string aEvent, string aData, string aLines)
        {
            if (aProcess == "celcius")
            {
                mClient.ProcessCelciusEvent(aEvent, aData);
            }
            else if (aProcess == "fahrenheit")
            {
                mClient.ProcessFahrenheitEvent(aEvent, aData);
            }
            else
            {
                mClient.ProcessDiscrete(aData);
            }
            // Lines holding Event Received are filtered out but other debug lines stay, since the
            // error rows expect them; when several lines are expected they are joined with |.
            Assert.Equal(aLines, string.Join("|", mLog.Lines.Where(aLine => !aLine.Contains("Event Received"))));
        }

        [Theory]
        [InlineData("", "RestartStreamEvent", "DebugMessage Event stream started")]
        [InlineData("Celcius ", "RestartCelciusStreamEvent", "DebugMessage Celcius event stream started")]
        [InlineData("Fahrenheit ", "RestartFahrenheitStreamEvent", "DebugMessage Fahrenheit event stream started")]
        public void StreamIsBegunAgainAfterNoAnswerAndSemaphoredWhileRunning(string aStream, string aRestart, string aStarted)
        {
            // With no server the response is null. The stream name carries its own trailing space
            // so it fits the message: Celcius gives Error in Celcius streaming response, and the
            // channel stream gives Error in streaming response.
            Begin(aStream);
            mLog.WaitFor("DebugMessage Error in " + aStream + "streaming response @BeginStreaming(): response is null, check IP Address and re-initiliase module");
            mLog.WaitFor(aRestart);
            // A device now listens on the same port, so the next Begin opens the stream.
            Turn2Device device = new Turn2Device(mPort, 25);
            device.Start();
            Begin(aStream);
            mLog.WaitFor(aStarted);
            // Beginning a stream that is already open is expected to print Semaphored instead of
            // opening another.
            Begin(aStream);
            mLog.WaitFor("DebugMessage " + aStream + "Semaphored");
            // Ends the open stream and frees the port.
            device.Stop();
        }

        private void Begin(string aStream)
        {
            if (aStream == "")
            {
                mClient.BeginStreaming();
            }
            else if (aStream == "Celcius ")
            {
                mClient.BeginCelciusStreaming();
            }
            else
            {
                mClient.BeginFahrenheitStreaming();
            }
        }

        [Theory]
        [InlineData("send light/1 value 50", "DebugMessage HTTP PUT request @SendValue(Uint16, string): error = ")]
        [InlineData("inc light/1", "DebugMessage HTTP POST request @PostData(string, string): error = ")]
        [InlineData("sync", "DebugMessage Error in SyncData: HttpResponse is null")]
        [InlineData("celcius", "DebugMessage Error in GetCelcius: HttpResponse is null")]
        public void DeviceThatIsDownGivesAnError(string aCommand, string aError)
        {
            // Nothing listens on mPort, so every command fails. The PUT and POST rows stop at
            // error = because WaitFor matches by prefix, so the exception text after it is not
            // pinned.
            Program.Command(mClient, aCommand);
            mLog.WaitFor(aError);
        }

        [Theory]
        [InlineData("sync", "DebugMessage Error in SyncData: HttpResonse is empty")]
        [InlineData("celcius", "DebugMessage Error in GetCelcius: HttpResonse is empty")]
        public void EmptyAnswerGivesAnError(string aCommand, string aError)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + mPort + "/");
            // Started before the command so the request is accepted, not refused.
            listener.Start();
            Program.Command(mClient, aCommand);
            // Blocks until the client's request arrives, then closes the response with no body and
            // the default status 200, which the client must report as empty.
            listener.GetContext().Response.Close();
            mLog.WaitFor(aError);
            listener.Close();
        }
    }
}
