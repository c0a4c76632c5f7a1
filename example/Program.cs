// Does the SIMPL+ module's part: creates the client, prints every delegate it is handed and
// turns typed commands into the client's public calls.
// Usage: JalviVik.Example <device address> <port> <sender id>
using System;
using System.Threading;
using JalviVik;

namespace JalviVik.Example
{
    public static class Program
    {
        /// <summary>
        /// Pause before a stream that has ended is begun again
        /// </summary>
        private const int mRestartPause = 3000;
        private const string mUsage = "commands: send <channel> <body> <value> | post <channel> <action> <body> <value> | inc <channel> | dec <channel> | incdec <channel> <value> | sync | celcius | quit";

        public static void Main(string[] aArgs)
        {
            // A missing argument throws IndexOutOfRangeException and a port that is not a number
            // throws FormatException, both before any client exists.
            Seltatra_Turn2_Rest_Client client = CreateClient(aArgs[0], int.Parse(aArgs[1]), aArgs[2], Console.WriteLine);
            // CreateClient has already added printing handlers to these events, so each end is
            // printed first, then this handler waits three seconds on the raising thread and
            // begins the same stream again.
            client.RestartStreamEvent += (aSender, aEventArgs) => { Thread.Sleep(mRestartPause); client.BeginStreaming(); };
            client.RestartCelciusStreamEvent += (aSender, aEventArgs) => { Thread.Sleep(mRestartPause); client.BeginCelciusStreaming(); };
            client.RestartFahrenheitStreamEvent += (aSender, aEventArgs) => { Thread.Sleep(mRestartPause); client.BeginFahrenheitStreaming(); };
            // The handlers are attached before any stream begins, so a restart raised as soon as a
            // stream starts still finds them.
            client.BeginStreaming();
            client.BeginCelciusStreaming();
            client.BeginFahrenheitStreaming();

            string line;
            // The loop ends at end of input, where ReadLine returns null, or on "quit" with
            // surrounding spaces trimmed; "quit now" is not matched and reaches Command, which
            // prints the usage.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Command(client, line);
            }
        }

        /// <summary>
        /// Turns one typed command into the client's call
        /// </summary>
        /// <param name="aClient">Client to call</param>
        /// <param name="aLine">Command and its arguments</param>
        public static void Command(Seltatra_Turn2_Rest_Client aClient, string aLine)
        {
            // Empty entries are dropped, so "inc   5" gives ["inc", "5"]; a blank line gives an
            // empty array, and words[0] then throws the exception caught below.
            string[] words = aLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (words[0])
                {
                    // The typed order differs from the call's order: "send 4 on 1" calls
                    // SendData("1", "4", "on"). Words beyond those used are ignored.
                    case "send": aClient.SendData(words[3], words[1], words[2]); break;
                    // "post 4 set on 1" calls PostData("set", "4", "on", "1").
                    case "post": aClient.PostData(words[2], words[1], words[3], words[4]); break;
                    case "inc": aClient.Increment(words[1]); break;
                    case "dec": aClient.Decrement(words[1]); break;
                    case "incdec": aClient.IncDec(words[1], words[2]); break;
                    case "sync": aClient.SyncDevice(); break;
                    case "celcius": aClient.GetCelcius(); break;
                    default: Console.WriteLine(mUsage); break;
                }
            }
            catch (IndexOutOfRangeException)
            {
                // Only too few words land here; any other exception thrown by the client leaves
                // Command and ends Main.
                Console.WriteLine(mUsage);
            }
        }

        /// <summary>
        /// Creates the client with every delegate and event printing its name and values
        /// </summary>
        /// <param name="aAddress">Address of the device</param>
        /// <param name="aPort">Port of the device</param>
        /// <param name="aSenderID">Sender ID of this client</param>
        /// <param name="aPrint">Where each line goes</param>
        public static Seltatra_Turn2_Rest_Client CreateClient(string aAddress, int aPort, string aSenderID, Action<string> aPrint)
        {
            Seltatra_Turn2_Rest_Client client = new Seltatra_Turn2_Rest_Client();
            client.SetIPDetails(aAddress, aPort);
            client.SetSenderID(aSenderID);
            // Each delegate prints its own name first, so every output line shows which callback
            // produced it, with the values joined by single spaces.
            client.DebugMessage = aMessage => aPrint("DebugMessage " + aMessage);
            client.LightSceneMessage = (aData, aValue) => aPrint("LightSceneMessage " + aData + " " + aValue);
            client.ShadeSceneMessage = (aData, aValue) => aPrint("ShadeSceneMessage " + aData + " " + aValue);
            client.VolumeMessage = aValue => aPrint("VolumeMessage " + aValue);
            client.FanMessage = (aData, aValue) => aPrint("FanMessage " + aData + " " + aValue);
            client.ModesMessage = (aData, aValue) => aPrint("ModesMessage " + aData + " " + aValue);
            // LightMessage and ShadeMessage take their two values before the data, and print them
            // in that order.
            client.LightMessage = (aValueA, aValueB, aData) => aPrint("LightMessage " + aValueA + " " + aValueB + " " + aData);
            client.ShadeMessage = (aValueA, aValueB, aData) => aPrint("ShadeMessage " + aValueA + " " + aValueB + " " + aData);
            client.TemperatureMessage = (aData, aValue) => aPrint("TemperatureMessage " + aData + " " + aValue);
            client.SetpointMessage = (aData, aValue) => aPrint("SetpointMessage " + aData + " " + aValue);
            client.HumidityMessage = (aData, aValue) => aPrint("HumidityMessage " + aData + " " + aValue);
            client.MediaMessage = (aData, aValue) => aPrint("MediaMessage " + aData + " " + aValue);
            client.SourceMessage = (aData, aValue) => aPrint("SourceMessage " + aData + " " + aValue);
            client.RefreshMessage = () => aPrint("RefreshMessage");
            client.UpDownMessage = (aData, aValue) => aPrint("UpDownMessage " + aData + " " + aValue);
            client.CelciusMessage = (aData, aValue) => aPrint("CelciusMessage " + aData + " " + aValue);
            client.FahrenheitMessage = (aData, aValue) => aPrint("FahrenheitMessage " + aData + " " + aValue);
            // The events are joined with += so Main's restart handlers add to these printers,
            // while the delegates above are set with =, so assigning one again would replace its
            // printer.
            client.RestartStreamEvent += (aSender, aArgs) => aPrint("RestartStreamEvent");
            client.RestartCelciusStreamEvent += (aSender, aArgs) => aPrint("RestartCelciusStreamEvent");
            client.RestartFahrenheitStreamEvent += (aSender, aArgs) => aPrint("RestartFahrenheitStreamEvent");
            return client;
        }
    }
}
