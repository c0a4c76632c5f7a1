// Stand-in for a Seltatra TURN2 interface, the device that JalviVik drives. It is not the device:
// a small HTTP server on 127.0.0.1 answering the REST calls Seltatra_Turn2_Rest_Client makes,
// keeping the channels sent to it and one temperature reading, which each number typed changes.
// Usage: Seltatra.Turn2 <port> <celsius>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace Seltatra.Turn2
{
    public class Turn2Device
    {
        #region Privates
        private const string mApi = "/api/v1.0/control/";
        private const string mChannelEvents = mApi + "events/channels";
        private const string mStateEvents = mApi + "events/state";
        private const string mFahrenheitEvents = mApi + "events/state/internal_temperature/fahrenheit";

        private HttpListener mListener = new HttpListener();
        private double mCelsius;
        private List<string> mChannels = new List<string>();
        private Dictionary<string, List<Stream>> mStreams = new Dictionary<string, List<Stream>>
        {
            { mChannelEvents, new List<Stream>() },
            { mStateEvents, new List<Stream>() },
            { mFahrenheitEvents, new List<Stream>() }
        };
        #endregion

        /// <summary>
        /// Device on 127.0.0.1
        /// </summary>
        /// <param name="aPort">Port to listen on</param>
        /// <param name="aCelsius">First temperature reading</param>
        public Turn2Device(int aPort, double aCelsius)
        {
            mListener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", aPort));
            mCelsius = aCelsius;
        }

        public static void Main(string[] aArgs)
        {
            Turn2Device device = new Turn2Device(int.Parse(aArgs[0]), double.Parse(aArgs[1], CultureInfo.InvariantCulture));
            device.Start();
            Console.WriteLine("Seltatra TURN2 stand-in on 127.0.0.1:{0}; type a Celsius reading to change it", aArgs[0]);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                double celsius;
                if (double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out celsius))
                {
                    device.SetCelsius(celsius);
                }
            }
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            mListener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stops listening and ends every event stream
        /// </summary>
        public void Stop()
        {
            mListener.Close();
        }

        /// <summary>
        /// Takes a new reading and writes it to the temperature streams
        /// </summary>
        /// <param name="aCelsius">New reading</param>
        public void SetCelsius(double aCelsius)
        {
            mCelsius = aCelsius;
            Publish(mStateEvents, "internal_temperature", Format(mCelsius));
            Publish(mFahrenheitEvents, "fahrenheit", Format(Fahrenheit()));
        }

        #region Requests
        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = mListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Answer(context.Request, context.Response);
            }
        }

        private void Answer(HttpListenerRequest aRequest, HttpListenerResponse aResponse)
        {
            string path = aRequest.Url.AbsolutePath;
            string channel = path.Substring(0, path.LastIndexOf('/')).Replace(mApi + "channels/", "");
            string action = path.Substring(path.LastIndexOf('/') + 1);

            if (mStreams.ContainsKey(path))
            {
                aResponse.ContentType = "text/event-stream";
                aResponse.SendChunked = true;
                lock (mStreams)
                {
                    mStreams[path].Add(aResponse.OutputStream);
                    Write(aResponse.OutputStream, path == mStateEvents ? "event: ready\ndata: {}\n\n" : "\n");
                }
            }
            else if (path == mApi + "channels/" && aRequest.HttpMethod == "GET")
            {
                lock (mChannels)
                {
                    JsonArray any = new JsonArray(mChannels.Select(aChannel => (JsonNode)new JsonObject
                    {
                        ["id"] = aChannel,
                        ["description"] = aChannel,
                        ["channelType"] = aChannel.Split('/')[0],
                        ["channelPermission"] = "read_write",
                        ["dataType"] = "string"
                    }).ToArray());
                    Reply(aResponse, 200, new JsonObject { ["any"] = any }.ToJsonString());
                }
            }
            else if (path == mApi + "state/internal_temperature")
            {
                Reply(aResponse, 200, new JsonObject { ["value"] = mCelsius, ["fahrenheit"] = Fahrenheit() }.ToJsonString());
            }
            else if (path.StartsWith(mApi + "channels/") && (aRequest.HttpMethod == "PUT" && action == "state" || aRequest.HttpMethod == "POST" && action == "increment_decrement"))
            {
                JsonObject state;
                try
                {
                    state = JsonNode.Parse(new StreamReader(aRequest.InputStream).ReadToEnd()).AsObject();
                }
                catch (Exception)
                {
                    Reply(aResponse, 400, "");
                    return;
                }
                if (action == "increment_decrement")
                {
                    state = new JsonObject { ["action"] = (string)state["increment_decrement"] == "1" ? "increment" : "decrement" };
                }
                lock (mChannels)
                {
                    if (!mChannels.Contains(channel))
                    {
                        mChannels.Add(channel);
                    }
                }
                Reply(aResponse, action == "state" ? 204 : 200, "");
                Publish(mChannelEvents, channel + "/" + action, new JsonObject { ["state"] = state, ["modifiedBy"] = aRequest.Headers["Sender-Id"] }.ToJsonString());
            }
            else
            {
                Reply(aResponse, 404, "");
            }
        }

        private void Reply(HttpListenerResponse aResponse, int aCode, string aBody)
        {
            aResponse.StatusCode = aCode;
            aResponse.ContentType = "application/json";
            Write(aResponse.OutputStream, aBody);
            aResponse.Close();
        }
        #endregion

        #region Events
        /// <summary>
        /// Writes an event to every subscriber of a stream, dropping those that have gone
        /// </summary>
        private void Publish(string aStream, string aEvent, string aData)
        {
            lock (mStreams)
            {
                foreach (Stream stream in mStreams[aStream].ToList())
                {
                    try
                    {
                        Write(stream, string.Format("event: {0}\ndata: {1}\n\n", aEvent, aData));
                    }
                    catch (Exception)
                    {
                        mStreams[aStream].Remove(stream);
                    }
                }
            }
        }

        private static void Write(Stream aStream, string aText)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(aText);
            aStream.Write(bytes, 0, bytes.Length);
            aStream.Flush();
        }

        private double Fahrenheit()
        {
            return mCelsius * 9 / 5 + 32;
        }

        private static string Format(double aValue)
        {
            return aValue.ToString(CultureInfo.InvariantCulture);
        }
        #endregion
    }
}
