using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using JalviVik;
using JalviVik.Example;
using Seltatra.Turn2;
using Xunit;

namespace JalviVik.Tests
{
    /// <summary>
    /// Lines a client printed, as the example prints them
    /// </summary>
    public class Log
    {
        private List<string> mLines = new List<string>();

        public void Add(string aLine)
        {
            // Lines arrive from the clients' own threads while the test thread reads them, so both
            // sides take this lock; Lines hands out a copy so WaitFor can scan it while more lines
            // come in.
            lock (mLines)
            {
                mLines.Add(aLine);
            }
        }

        public string[] Lines
        {
            get { lock (mLines) { return mLines.ToArray(); } }
        }

        /// <summary>
        /// Waits up to 5 s for a line that starts with aStart
        /// </summary>
        public void WaitFor(string aStart)
        {
            // Matches by prefix and fails the test, naming the missing prefix, if no such line
            // shows up within 5000 ms.
            Assert.True(SpinWait.SpinUntil(() => Lines.Any(aLine => aLine.StartsWith(aStart)), 5000), "No line " + aStart);
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port; the listener is stopped at once so the
            // device can bind the same port afterwards.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// One test a job: the device stand-in and two clients joined as the example joins them
    /// </summary>
    public class JobTests : IDisposable
    {
        private Turn2Device mDevice;
        private Log mA = new Log();
        private Log mB = new Log();
        private Seltatra_Turn2_Rest_Client mClientA;
        private Seltatra_Turn2_Rest_Client mClientB;

        public JobTests()
        {
            int port = Log.FreePort();
            mDevice = new Turn2Device(port, 25);
            mDevice.Start();
            mClientA = Program.CreateClient("127.0.0.1", port, "PanelA", mA.Add);
            mClientB = Program.CreateClient("127.0.0.1", port, "PanelB", mB.Add);
        }

        public void Dispose()
        {
            mDevice.Stop();
        }

        [Fact]
        public void SendDataReachesTheOtherClient()
        {
            mClientB.BeginStreaming();
            // Waits until B's stream is open: the device writes an event only to streams already
            // subscribed, so a PUT sent earlier would never reach B.
            mB.WaitFor("RefreshMessage");
            mClientA.SendData("50", "light/1", "value");
            mA.WaitFor("DebugMessage HTTP PUT request @SendValue(Uint16, string): Put Successful");
            // The trailing space is the third field, which carries on in the rule tests and is
            // empty here.
            mB.WaitFor("LightMessage 1 50 ");
        }

        [Fact]
        public void IncrementAndDecrementReachTheOtherClient()
        {
            mClientB.BeginStreaming();
            mB.WaitFor("RefreshMessage");
            mClientA.Increment("fan/1/1");
            mA.WaitFor("DebugMessage HTTP POST request @PostData(string, string): Post Successful");
            // The device turns the posted value into an increment or decrement action; the client
            // is expected to print 1 for increment and 2 for decrement.
            mB.WaitFor("UpDownMessage fan 1");
            mClientA.Decrement("fan/1/1");
            mB.WaitFor("UpDownMessage fan 2");
        }

        [Fact]
        public void ChannelStreamIgnoresOwnEventsAndEndsWithRestart()
        {
            mClientB.BeginStreaming();
            mB.WaitFor("RefreshMessage");
            mClientB.SendData("40", "shade/2", "value");
            mClientA.SendData("60", "shade/2", "value");
            mB.WaitFor("ShadeMessage 2 60 ");
            // 40 came from B's own PUT, so B must have ignored it while still printing A's 60.
            Assert.DoesNotContain("ShadeMessage 2 40 ", mB.Lines);
            mDevice.Stop();
            mB.WaitFor("RestartStreamEvent");
        }

        [Fact]
        public void SyncDeviceReadsTheChannelList()
        {
            mClientA.SendData("50", "light/1", "value");
            mClientA.SyncDevice();
            mA.WaitFor("DebugMessage SyncData OK - deserializing Json...");
        }

        [Fact]
        public void CelciusStreamFollowsTheReading()
        {
            mClientA.BeginCelciusStreaming();
            mA.WaitFor("RefreshMessage");
            mDevice.SetCelsius(30);
            mA.WaitFor("CelciusMessage 30 300");
            mDevice.Stop();
            mA.WaitFor("RestartCelciusStreamEvent");
        }

        [Fact]
        public void FahrenheitStreamFollowsTheReading()
        {
            mClientA.BeginFahrenheitStreaming();
            // The device opens the Fahrenheit stream with a bare newline instead of the ready
            // event it sends on the state stream, so this waits for the client's start line rather
            // than RefreshMessage.
            mA.WaitFor("DebugMessage Fahrenheit event stream started succesfully @127.0.0.1");
            mDevice.SetCelsius(30);
            // 30 °C gives 30 × 9 / 5 + 32 = 86, printed with its value times ten, 860.
            mA.WaitFor("FahrenheitMessage 86 860");
            mDevice.Stop();
            mA.WaitFor("RestartFahrenheitStreamEvent");
        }

        [Fact]
        public void GetCelciusReadsTheReading()
        {
            mDevice.SetCelsius(30);
            mClientA.GetCelcius();
            mA.WaitFor("CelciusMessage 30 300");
            mA.WaitFor("FahrenheitMessage 86 860");
        }
    }
}
