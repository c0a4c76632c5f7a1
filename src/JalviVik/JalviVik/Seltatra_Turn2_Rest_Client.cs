/*
 * Talks to a device's HTTP control API: it sends channel changes as PUT or POST requests, pulls
 * device state on demand, and holds three event streams open (channel events, state events and
 * Fahrenheit temperature), turning each "event"/"data" line pair into calls on the host's delegate
 * properties. SetIPDetails and SetSenderID must run first, since every URL and every Sender-Id
 * header is built from those fields at call time. Each stream has its own client, a busy flag (the
 * *Sem fields) and a started flag. When a stream ends, its Restart event is raised with the busy
 * flag cleared, so the matching Begin method will accept a new start.
 */
using System;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net.Http;
using Newtonsoft.Json;

namespace JalviVik
{
    /// <summary>
    /// Every delegate property and event is invoked without a null check, so the host must assign
    /// all of them before starting streams or sending commands, or the first call throws
    /// NullReferenceException.
    /// </summary>
    public class Seltatra_Turn2_Rest_Client
    {
        #region Privates
        /// <summary>
        /// Client and request for the channel event stream; created once on the first
        /// BeginStreaming and reused on every restart.
        /// </summary>
        private HttpClient mHttpClient;
        private HttpClientRequest mHttpClientRequest;

        /// <summary>
        /// Client and request for the state event stream that carries Celsius readings and "ready"
        /// events.
        /// </summary>
        private HttpClient mCelciusHttpClient;
        private HttpClientRequest mCelciusHttpClientRequest;

        /// <summary>
        /// Client and request for the Fahrenheit temperature event stream.
        /// </summary>
        private HttpClient mFahrenheitHttpClient;
        private HttpClientRequest mFahrenheitHttpClientRequest;

        /// <summary>
        /// Shared by SendData, PostData and SyncDevice; each call replaces both objects with fresh
        /// ones, so none of them reuses another's headers or body.
        /// </summary>
        private HttpClient mPostClient;
        private HttpClientRequest mPostClientRequest;

        /// <summary>
        /// Client and request for the one-shot temperature query in GetCelcius; created once and
        /// reused.
        /// </summary>
        private HttpClient mCelciusGetClient;
        private HttpClientRequest mCelciusGetClientRequest;

        /// <summary>
        /// Host address and port that every request URL is formatted from; until SetIPDetails runs
        /// they give an empty host and port 0.
        /// </summary>
        private string mIPAddress = "";
        private int mIPPort = 0;
        /// <summary>
        /// Sent as the Sender-Id header on commands and queries, and used in ProcessEvent to drop
        /// events whose data contains it; it must be set before events arrive, because
        /// string.Contains(null) throws.
        /// </summary>
        private string mSenderID;

        /// <summary>
        /// True once a stream has delivered a response; it stays true across restarts after an
        /// exception, so the "started" log and RefreshMessage only run on a first or clean start.
        /// </summary>
        private bool mStreaming = false;
        private bool mCelciusStreaming = false;
        private bool mFahrenheitStreaming = false;

        /// <summary>
        /// Busy flag for the channel stream: 1 from BeginStreaming until the response handler
        /// finishes or fails, 0 otherwise; while it is 1, further BeginStreaming calls only log.
        /// </summary>
        private int mSem = 0;
        private int mCelciusSem = 0;
        private int mFahrenheitSem = 0;

        /// <summary>
        /// One-shot timer that holds back Fahrenheit events by 400 ms before they are processed.
        /// </summary>
        private CTimer mFahrenheitDelay;
        /// <summary>
        /// Last event and data lines read from the Fahrenheit stream; FahrenheitDelay reads them
        /// when the timer fires, then clears them.
        /// </summary>
        private string mFahrenheitEvent;
        private string mFahrenheitData;
        #endregion

        #region Events
        /// <summary>
        /// Raised at the end of StreamResponse on every path, including a null response, after mSem
        /// is back at 0, so a subscriber can call BeginStreaming again straight away.
        /// </summary>
        public event EventHandler RestartStreamEvent;
        public event EventHandler RestartCelciusStreamEvent;
        public event EventHandler RestartFahrenheitStreamEvent;
        #endregion
        #region Public
        /// <summary>
        /// Event that fires when a Message is received from the device
        /// </summary>
        public MessageDelegate DebugMessage { get; set; }
        /// <summary>
        /// Event that fires when Feedback for the Light Scenes has to be updated
        /// </summary>
        public StringIntegerDelegate LightSceneMessage { get; set; }
        /// <summary>
        /// Event that fires when Feedback for the Shade Scenes has to be updated
        /// </summary>
        public StringIntegerDelegate ShadeSceneMessage { get; set; }
        /// <summary>
        /// Event that fires when Feedback of the media volume has to be updated
        /// </summary>
        public IntegerDelegate VolumeMessage { get; set; }
        /// <summary>
        /// Event that fires when Feedback for the Fan has to be updated
        /// </summary>
        public StringIntegerDelegate FanMessage { get; set; }
        /// <summary>
        ///  Event that fires when Feedback for the Modes has to be updated
        /// </summary>
        public StringIntegerDelegate ModesMessage { get; set; }
        /// <summary>
        ///  Event that fires when Feedback for the Lights has to be updated
        /// </summary>
        public IntegerIntegerStringDelegate LightMessage { get; set; }
        /// <summary>
        ///  Event that fires when Feedback for the Shades has to be updated
        /// </summary>
        public IntegerIntegerStringDelegate ShadeMessage { get; set; }
        /// <summary>
        /// Event that fires when Feedback for the Temperature has to be updated
        /// </summary>
        public StringIntegerDelegate TemperatureMessage { get; set; }
        /// <summary>
        /// Event that fires when Feedback for the Temperature Setpoint has to be updated
        /// </summary>
        public StringIntegerDelegate SetpointMessage { get; set; }
        /// <summary>
        /// Event that fires when Feedback for the Humidity has to be updated
        /// </summary>
        public StringIntegerDelegate HumidityMessage { get; set; }
        /// <summary>
        /// Event that fires when Feedback for the Media Status has to be updated
        /// </summary>
        public StringIntegerDelegate MediaMessage { get; set; }
        /// <summary>
        /// Event that fires when Feedback for the Source Status has to be updated
        /// </summary>
        public StringIntegerDelegate SourceMessage { get; set; }
        /// <summary>
        /// Event that fires when the device has to be refreshed with new data
        /// </summary>
        public NoArgsDelegate RefreshMessage { get; set; }
        /// <summary>
        /// Event that fires when the device has to increment/decrement up/down buttons
        /// </summary>
        public StringIntegerDelegate UpDownMessage { get; set; }
        /// <summary>
        /// Event that fires when a Temperature Message is received from the device
        /// </summary>
        public StringIntegerDelegate CelciusMessage { get; set; }
        /// <summary>
        /// Event that fires when a Temperature Message is received from the device
        /// </summary>
        public StringIntegerDelegate FahrenheitMessage { get; set; }


        #region Configuration Methods
        /// <summary>
        /// Method to set IP Info for the device
        /// </summary>
        /// <param name="aIPAddress"> IP Address of Seltatra interface</param>
        /// <param name="aIPPort"> Programmed Port of the Seltatra interface. </param>
        public void SetIPDetails(string aIPAddress, int aIPPort)
        {
            // Only stored here; no connection is made until a stream or command method builds its
            // URL from these values.
            mIPAddress = aIPAddress;
            mIPPort = aIPPort;
        }
        /// <summary>
        /// Method to set Sender ID of the device
        /// </summary>
        /// <param name="aSenderID"> ID of sender </param>
        public void SetSenderID(string aSenderID)
        {
            mSenderID = aSenderID;
        }
        #endregion
        #region Messages
        /// <summary>
        /// Method to send Data for volume/playaction/pauseaction implemented separately
        /// </summary>
        /// <param name="aValue"> value we wish to send to controller</param>
        /// <param name="aChannel"> channel number we wish to control</param>
        /// <param name="aBody"> action we wish to perform on controller</param>
        public void SendData(string aValue, string aChannel, string aBody)
        {
            // The first try only builds the request; if building fails, the second try still
            // dispatches whatever mPostClient and mPostClientRequest hold.
            try
            {
                mPostClient = new HttpClient();
                mPostClientRequest = new HttpClientRequest();
                mPostClient.UserAgent = "Chrome/24.0.1312.57";
                mPostClient.EnableNagle = true;
                // PUT to channels/{aChannel}/state; for example, aChannel "7" gives
                // .../api/v1.0/control/channels/7/state.
                mPostClientRequest.Url.Parse(string.Format("http://{0}:{1}/api/v1.0/control/channels/{2}/state", mIPAddress, mIPPort, aChannel));
                mPostClientRequest.RequestType = RequestType.Put;
                mPostClientRequest.Header.AddHeader(new HttpHeader("Content-Type", "application/json"));
                mPostClientRequest.Header.AddHeader(new HttpHeader("Sender-Id", mSenderID));
                mPostClientRequest.Header.AddHeader(new HttpHeader("Accept", "*/*"));
                mPostClientRequest.KeepAlive = false;
                mPostClientRequest.ContentSource = ContentSource.ContentString;
                // The doubled braces are literal braces in string.Format, so aBody "play_action"
                // and aValue "1" produce {"play_action": "1"}, with the value always sent as a
                // JSON string.
                mPostClientRequest.ContentString = string.Format("{{\"{0}\": \"{1}\"}}", aBody, aValue);
            }

            catch (Exception e)
            {
                DebugMessage("Exception thrown @SendValue(Uint16, string): " + e.Message);
            }

            try
            {
                try
                {
                    // Dispatch blocks until the device answers; only 204 (No Content) is logged as
                    // success, and any other status is ignored without a message.
                    HttpClientResponse r = mPostClient.Dispatch(mPostClientRequest);
                    if (r.Code == 204)
                    {
                        DebugMessage("HTTP PUT request @SendValue(Uint16, string): Put Successful");
                    }
                }
                catch (Exception e)
                {
                    // The inner catch handles every exception from Dispatch, including a non-HTTP
                    // status, so the outer catch and its URL logging run only if DebugMessage
                    // itself throws.
                    DebugMessage("HTTP PUT request @SendValue(Uint16, string): error = " + e.Message);
                }
            }

            catch (Exception e)
            {
                DebugMessage("HTTP PUT request @SendValue(Uint16, string): error = " + e.Message);
                DebugMessage(string.Format("http://{0}:{1}/api/v1.0/control/channels/{2}/state", mIPAddress, mIPPort, aChannel));
            }
        }
        #endregion

        #region Streaming
        /// <summary>
        /// Method to Start Response from the HttpClient position
        /// </summary>
        /// <param name="r">returnable @HttpClientRequest</param>
        /// <param name="e">ignorable contextual call back sent by the webserver</param>
        public void StreamResponse(HttpClientResponse r, HTTP_CALLBACK_ERROR e)
        {
            // A null response means the connection could not be made; both flags are reset so the
            // next BeginStreaming starts over and logs the start again.
            if (r == null)
            {
                DebugMessage("Error in streaming response @BeginStreaming(): response is null, check IP Address and re-initiliase module");
                mSem = 0;
                mStreaming = false;
            }

            else
            {
                if (!mStreaming)
                {

                    // First successful response: mark the stream as live and raise RefreshMessage
                    // so the host can re-read state it may have missed while disconnected.
                    mStreaming = true;
                    DebugMessage("Event stream started succesfully @" + mIPAddress);
                    RefreshMessage();
                }
                try
                {
                    // Blocks on this callback thread for as long as the socket stays open, reading
                    // Server-Sent Events lines one at a time.
                    while (r.DataConnection.DataSocketConnected)
                    {
                        string Event = r.DataConnection.ReadLine();

                        // A line with "event" is taken as the event name, and the very next line
                        // must contain "data" to be processed; lines that match neither, such as
                        // blank separators, are skipped.
                        if (Event.Contains("event"))
                        {
                            string Data = r.DataConnection.ReadLine();

                            if (Data.Contains("data"))
                            {
                                ProcessEvent(Event, Data);
                            }
                        }
                    }
                    DebugMessage("Connection over");
                    // A clean close clears both flags, so the next start logs and refreshes as a
                    // first start.
                    mSem = 0;
                    mStreaming = false;
                }
                catch (Exception)
                {
                    // On an exception only the busy flag is cleared; mStreaming stays true, so a
                    // restart after an error skips the "started" log and RefreshMessage.
                    mSem = 0;
                }
            }
            RestartStreamEvent(this, null);
        }

        /// <summary>
        /// Method to Initiate Streaming
        /// </summary>
        public void BeginStreaming()
        {
            // Prevents two streams from being dispatched at once: mSem is set before DispatchAsync
            // and only cleared by StreamResponse.
            if (mSem == 1)
            {
                DebugMessage("Semaphored");
            }
            else
            {
                // The client and request are built once and kept, so a restart reuses them and
                // sets their properties again.
                if (mHttpClient == null)
                {
                    mHttpClient = new HttpClient();
                    mHttpClientRequest = new HttpClientRequest();
                }
                mSem = 1;
                mHttpClient.UserAgent = "Chrome/24.0.1312.57";
                mHttpClient.EnableNagle = true;
                mHttpClientRequest.Url.Parse(string.Format("http://{0}:{1}/api/v1.0/control/events/channels", mIPAddress, mIPPort));
                mHttpClientRequest.RequestType = RequestType.Get;
                // Asks for a Server-Sent Events stream; combined with KeepAlive on the request,
                // the response stays open and StreamResponse reads it line by line.
                mHttpClientRequest.Header.AddHeader(new HttpHeader("Accept", "text/event-stream"));
                mHttpClientRequest.KeepAlive = true;
                mHttpClientRequest.ContentSource = ContentSource.ContentStream;
                mHttpClientRequest.ContentString = string.Format("http://{0}:{1}/api/v1.0/control/events/channels", mIPAddress, mIPPort);
                if (!mStreaming)
                {
                    DebugMessage("Starting event stream, please wait...");
                }
                mHttpClient.TimeoutEnabled = true;
                mHttpClient.KeepAlive = false;
                mHttpClient.AllowAutoRedirect = false;
                // Returns at once; StreamResponse runs on a callback thread when the response
                // arrives, or with a null response if the connection fails.
                mHttpClient.DispatchAsync(mHttpClientRequest, StreamResponse);
            }

        }
        #endregion

        #region Messages from Controller
        /// <summary>
        /// Method to extract Http Client response
        /// </summary>
        /// <param name="aJson">@HttpClientResponse to extract Data from</param>
        public void DeserializeJson(string aJson)
        {
            JsonConvert.DeserializeObject<Json_All_List>(aJson);
        }
        /// <summary>
        /// Method to process incoming Events from the device
        /// </summary>
        /// <param name="aEventType">The type of event received</param>
        /// <param name="aData">The source of the event received</param>
        public void ProcessEvent(string aEventType, string aData)
        {
            // Events are matched by substring tests on the event name, so the order of the else-if
            // branches matters: "light_scenes" and "shade_scenes" are tested before "light" and
            // "shade", because those shorter words also appear inside the scene names.
            DebugMessage("Event Received: " + aEventType + aData);

            // Events whose data contains this client's sender ID are dropped, so changes made with
            // this client's own Sender-Id header are not fed back as feedback.
            if (!aData.Contains(mSenderID))
            {
                if (aEventType.Contains("light_scenes"))
                {
                    // Skips the "data" label: for "data: {...}" IndexOf(':') is 4 and 4 + 2 = 6,
                    // which starts the substring at the JSON; if there is no colon, IndexOf
                    // returns -1 and the substring starts at index 1.
                    Json_RootObject rootJson = JsonConvert.DeserializeObject<Json_RootObject>(aData.Substring(aData.IndexOf(':') + 2));

                    // Only event names that continue past "light_scenes/1/1/" and whose data
                    // mentions increment or decrement count as up/down presses: increment passes
                    // 1, decrement passes 2; any other scene event passes the on text and the
                    // value converted to UInt16.
                    if (aEventType.Contains("light_scenes/1/1/") && aData.Contains("increment"))
                    {
                        UpDownMessage("light_scene", 1);
                    }
                    else if (aEventType.Contains("light_scenes/1/1/") && aData.Contains("decrement"))
                    {
                        UpDownMessage("light_scene", 2);
                    }
                    else
                    {
                        LightSceneMessage(rootJson.state.on, Convert.ToUInt16(rootJson.state.value));
                    }
                }
                else if (aEventType.Contains("source"))
                {
                    Json_RootObject rootJson = JsonConvert.DeserializeObject<Json_RootObject>(aData.Substring(aData.IndexOf(':') + 2));

                    // The source tests are separate ifs, not else-ifs, so an event name that
                    // contains more than one of these paths raises SourceMessage once for each
                    // match, with the source number 1 to 8 as the second argument.
                    if (aEventType.Contains("source/1/1"))
                    {
                        SourceMessage(rootJson.state.value, 1);
                    }
                    if (aEventType.Contains("source/1/2"))
                    {
                        SourceMessage(rootJson.state.value, 2);
                    }
                    if (aEventType.Contains("source/1/3"))
                    {
                        SourceMessage(rootJson.state.value, 3);
                    }
                    if (aEventType.Contains("source/1/4"))
                    {
                        SourceMessage(rootJson.state.value, 4);
                    }
                    if (aEventType.Contains("source/1/5"))
                    {
                        SourceMessage(rootJson.state.value, 5);
                    }
                    if (aEventType.Contains("source/1/6"))
                    {
                        SourceMessage(rootJson.state.value, 6);
                    }
                    if (aEventType.Contains("source/1/7"))
                    {
                        SourceMessage(rootJson.state.value, 7);
                    }
                    if (aEventType.Contains("source/1/8"))
                    {
                        SourceMessage(rootJson.state.value, 8);
                    }
                }

                else if (aEventType.Contains("shade_scenes"))
                {
                    // Shade scenes are handled the same way as light scenes: up/down presses on
                    // "shade_scenes/1/1/" pass 1 or 2, and anything else passes the on text and
                    // the value.
                    Json_RootObject rootJson = JsonConvert.DeserializeObject<Json_RootObject>(aData.Substring(aData.IndexOf(':') + 2));

                    if (aEventType.Contains("shade_scenes/1/1/") && aData.Contains("increment"))
                    {
                        UpDownMessage("shade_scene", 1);
                    }
                    else if (aEventType.Contains("shade_scenes/1/1/") && aData.Contains("decrement"))
                    {
                        UpDownMessage("shade_scene", 2);
                    }
                    else
                    {
                        ShadeSceneMessage(rootJson.state.on, Convert.ToUInt16(rootJson.state.value));
                    }
                }

                else if (aEventType.Contains("media"))
                {
                    Json_RootObject rootJson = JsonConvert.DeserializeObject<Json_RootObject>(aData.Substring(aData.IndexOf(':') + 2));

                    // "media/1/1" carries volume, converted with Convert.ToUInt16; for example, a
                    // state value of "35" gives 35, and a value that is not a whole number throws
                    // out of ProcessEvent.
                    if (aEventType.Contains("media/1/1"))
                    {
                        VolumeMessage(Convert.ToUInt16(rootJson.state.value));
                    }

                    // On "media/1/2" the data decides the code: "play_action":"1" gives 2 and
                    // "pause_action":"1" gives 3; the match is on exact text with no spaces, so
                    // other spacing raises neither.
                    if (aEventType.Contains("media/1/2") && aData.Contains("\"play_action\":\"1\""))
                    {
                        MediaMessage(rootJson.state.value, 2);
                    }

                    if (aEventType.Contains("media/1/2") && aData.Contains("\"pause_action\":\"1\""))
                    {
                        MediaMessage(rootJson.state.value, 3);
                    }

                    if (aEventType.Contains("media/1/5"))
                    {
                        MediaMessage(rootJson.state.value, 5);
                    }

                    if (aEventType.Contains("media/1/6"))
                    {
                        MediaMessage(rootJson.state.value, 6);
                    }
                }

                else if (aEventType.Contains("light"))
                {
                    // Reached only when the name holds "light" but not "light_scenes"; each light
                    // number 1 to 5 is a separate test, and the number becomes the first argument
                    // of LightMessage.
                    Json_RootObject rootJson = JsonConvert.DeserializeObject<Json_RootObject>(aData.Substring(aData.IndexOf(':') + 2));

                    if (aEventType.Contains("light/1"))
                    {
                        LightMessage(1, Convert.ToUInt16(rootJson.state.value), rootJson.state.on);

                    }
                    if (aEventType.Contains("light/2"))
                    {
                        LightMessage(2, Convert.ToUInt16(rootJson.state.value), rootJson.state.on);

                    }
                    if (aEventType.Contains("light/3"))
                    {
                        LightMessage(3, Convert.ToUInt16(rootJson.state.value), rootJson.state.on);

                    }
                    if (aEventType.Contains("light/4"))
                    {
                        LightMessage(4, Convert.ToUInt16(rootJson.state.value), rootJson.state.on);

                    }
                    if (aEventType.Contains("light/5"))
                    {
                        LightMessage(5, Convert.ToUInt16(rootJson.state.value), rootJson.state.on);

                    }
                }

                else if (aEventType.Contains("shade"))
                {
                    // Reached only when the name holds "shade" but not "shade_scenes"; it maps
                    // shade numbers 1 to 5 the same way the light branch maps lights.
                    Json_RootObject rootJson = JsonConvert.DeserializeObject<Json_RootObject>(aData.Substring(aData.IndexOf(':') + 2));

                    if (aEventType.Contains("shade/1"))
                    {
                        ShadeMessage(1, Convert.ToUInt16(rootJson.state.value), rootJson.state.on);
                    }
                    if (aEventType.Contains("shade/2"))
                    {
                        ShadeMessage(2, Convert.ToUInt16(rootJson.state.value), rootJson.state.on);
                    }
                    if (aEventType.Contains("shade/3"))
                    {
                        ShadeMessage(3, Convert.ToUInt16(rootJson.state.value), rootJson.state.on);
                    }
                    if (aEventType.Contains("shade/4"))
                    {
                        ShadeMessage(4, Convert.ToUInt16(rootJson.state.value), rootJson.state.on);
                    }
                    if (aEventType.Contains("shade/5"))
                    {
                        ShadeMessage(5, Convert.ToUInt16(rootJson.state.value), rootJson.state.on);
                    }
                }

                else if (aEventType.Contains("fan"))
                {
                    // Fan events use the same up/down test on "fan/1/1/" as the scene branches;
                    // anything else passes the on text and the value as UInt16.
                    Json_RootObject rootJson = JsonConvert.DeserializeObject<Json_RootObject>(aData.Substring(aData.IndexOf(':') + 2));

                    if (aEventType.Contains("fan/1/1/") && aData.Contains("increment"))
                    {
                        UpDownMessage("fan", 1);
                    }
                    else if (aEventType.Contains("fan/1/1/") && aData.Contains("decrement"))
                    {
                        UpDownMessage("fan", 2);
                    }
                    else
                    {
                        FanMessage(rootJson.state.on, Convert.ToUInt16(rootJson.state.value));
                    }
                }

                else if (aEventType.Contains("modes"))
                {
                    // Mode events use the same up/down test on "modes/1/1/"; anything else passes
                    // the on text and the value as UInt16.
                    Json_RootObject rootJson = JsonConvert.DeserializeObject<Json_RootObject>(aData.Substring(aData.IndexOf(':') + 2));

                    if (aEventType.Contains("modes/1/1/") && aData.Contains("increment"))
                    {
                        UpDownMessage("modes", 1);
                    }
                    else if (aEventType.Contains("modes/1/1/") && aData.Contains("decrement"))
                    {
                        UpDownMessage("modes", 2);
                    }

                    else
                    {
                        ModesMessage(rootJson.state.on, Convert.ToUInt16(rootJson.state.value));
                    }
                }

                else if (aEventType.Contains("temperature"))
                {
                    // Temperature data is read into the double-valued root object so that decimal
                    // readings survive.
                    Json_RootObjectDouble rootJson = JsonConvert.DeserializeObject<Json_RootObjectDouble>(aData.Substring(aData.IndexOf(':') + 2));

                    if (aEventType.Contains("temperature/1/1/") && aData.Contains("increment"))
                    {
                        UpDownMessage("temperature", 1);
                    }
                    else if (aEventType.Contains("temperature/1/1/") && aData.Contains("decrement"))
                    {
                        UpDownMessage("temperature", 2);
                    }
                    else
                    {
                        // "temperature/1/1" is the setpoint and "temperature/1/2" the measured
                        // temperature; both send the value as text and as tenths, so 21.5 gives
                        // "21.5" and 215.
                        if (aEventType.Contains("temperature/1/1"))
                        {
                            SetpointMessage(Convert.ToString(rootJson.state.value), (ushort)(rootJson.state.value * 10));
                        }

                        else if (aEventType.Contains("temperature/1/2"))
                        {
                            TemperatureMessage(Convert.ToString(rootJson.state.value), (ushort)(rootJson.state.value * 10));
                        }
                    }
                }

                else if (aEventType.Contains("humidity"))
                {
                    // Humidity uses the same double-valued object and up/down test; only
                    // "humidity/1/1" raises HumidityMessage, again as text plus tenths, so 45.5
                    // gives 455.
                    Json_RootObjectDouble rootJson = JsonConvert.DeserializeObject<Json_RootObjectDouble>(aData.Substring(aData.IndexOf(':') + 2));

                    if (aEventType.Contains("humidity/1/1/") && aData.Contains("increment"))
                    {
                        UpDownMessage("humidity", 1);
                    }
                    else if (aEventType.Contains("humidity/1/1/") && aData.Contains("decrement"))
                    {
                        UpDownMessage("humidity", 2);
                    }
                    else
                    {
                        if (aEventType.Contains("humidity/1/1"))
                        {
                            HumidityMessage(Convert.ToString(rootJson.state.value), (ushort)(rootJson.state.value * 10));
                        }
                    }
                }
            }
        }
        #endregion

        #region increment/dec
        /// <summary>
        /// Method to Up with a Value
        /// </summary>
        /// <param name="aChannel">@Channel to be Controlled</param>
        public void Increment(string aChannel)
        {
            // Increment("5") POSTs {"increment_decrement": "1"} to
            // .../channels/5/increment_decrement.
            PostData("increment_decrement", aChannel, "increment_decrement", "1");
        }

        /// <summary>
        ///  Method to Down with a Value
        /// </summary>
        /// <param name="aChannel">@Channel to be Controlled</param>
        public void Decrement(string aChannel)
        {
            // Same request as Increment but with "0" as the value.
            PostData("increment_decrement", aChannel, "increment_decrement", "0");
        }

        /// <summary>
        /// Same request as Increment and Decrement, but the caller supplies the value string
        /// unchanged.
        /// </summary>
        public void IncDec(string aChannel, string aValue)
        {
            PostData("increment_decrement", aChannel, "increment_decrement", aValue);
        }

        #endregion

        /// <summary>
        /// Method to Post Data to a given Action, Channel and Body
        /// </summary>
        /// <param name="aAction">Action to Perform</param>
        /// <param name="aChannel">Channel to control</param>
        /// <param name="aBody">Body to perform action</param>
        /// <param name="aValue">Value to perform action</param>
        public void PostData(string aAction, string aChannel, string aBody, string aValue)
        {
            // Builds a fresh POST each call; the URL is channels/{aChannel}/{aAction} and the body
            // is {"aBody": "aValue"}, with the value always quoted as a string.
            try
            {
                mPostClient = new HttpClient();
                mPostClientRequest = new HttpClientRequest();
                mPostClient.UserAgent = "Chrome/24.0.1312.57";
                mPostClient.EnableNagle = true;
                mPostClientRequest.Url.Parse(string.Format("http://{0}:{1}/api/v1.0/control/channels/{2}/{3}", mIPAddress, mIPPort, aChannel, aAction));
                mPostClientRequest.RequestType = RequestType.Post;
                mPostClientRequest.Header.AddHeader(new HttpHeader("Content-Type", "application/json"));
                mPostClientRequest.Header.AddHeader(new HttpHeader("Sender-Id", mSenderID));
                mPostClientRequest.Header.AddHeader(new HttpHeader("Accept", "*/*"));
                mPostClientRequest.KeepAlive = false;
                mPostClientRequest.ContentSource = ContentSource.ContentString;
                mPostClientRequest.ContentString = string.Format("{{\"{0}\": \"{1}\"}}", aBody, aValue);
            }

            catch (Exception e)
            {
                DebugMessage("Exception thrown @PostData(string, string): " + e.Message);
            }
            try
            {
                // Blocks until the device answers; only 200 is logged as success.
                HttpClientResponse r = mPostClient.Dispatch(mPostClientRequest);
                if (r.Code == 200)
                {
                    DebugMessage("HTTP POST request @PostData(string, string): Post Successful");
                }


            }
            catch (HttpException e)
            {
                // Only HttpException is caught here, so any other exception from Dispatch reaches
                // the caller.
                DebugMessage("HTTP POST request @PostData(string, string): error = " + e.Message);
            }
        }
        /// <summary>
        /// Method to get the latest device state
        /// </summary>
        public void SyncDevice()
        {
            try
            {
                // Builds a fresh GET for the whole channels list, carrying the same Sender-Id and
                // Accept headers as the commands.
                mPostClient = new HttpClient();
                mPostClientRequest = new HttpClientRequest();
                mPostClient.UserAgent = "Chrome/24.0.1312.57";
                mPostClient.EnableNagle = true;
                mPostClientRequest.Url.Parse(string.Format("http://{0}:{1}/api/v1.0/control/channels/", mIPAddress, mIPPort));
                mPostClientRequest.RequestType = RequestType.Get;
                mPostClientRequest.Header.AddHeader(new HttpHeader("Content-Type", "application/json"));
                mPostClientRequest.Header.AddHeader(new HttpHeader("Sender-Id", mSenderID));
                mPostClientRequest.Header.AddHeader(new HttpHeader("Accept", "*/*"));
                mPostClientRequest.KeepAlive = false;
                mPostClientRequest.ContentSource = ContentSource.ContentString;
                mPostClientRequest.ContentString = string.Format("http://{0}:{1}/api/v1.0/control/channels/", mIPAddress, mIPPort);
            }

            catch (Exception e)
            {
                DebugMessage("Exception thrown @SyncDevice(): " + e.Message);
            }
            try
            {

                // Async: the lambda runs on a callback thread; a null response or an empty body is
                // only logged, and a non-empty body is passed to DeserializeJson.
                mPostClient.DispatchAsync(mPostClientRequest, (r, e) =>
                {
                    if (r == null)
                    {
                        DebugMessage("Error in SyncData: HttpResponse is null");
                    }

                    else
                    {
                        if (r.ContentString.Length > 0)
                        {

                            DebugMessage("SyncData OK - deserializing Json...");

                            DeserializeJson(r.ContentString);
                        }
                        else
                        {
                            DebugMessage("Error in SyncData: HttpResonse is empty");
                        }
                    }

                });
            }
            catch (HttpException e)
            {
                DebugMessage("HTTP PUT error: " + e.Message);
            }
        }
        /// <summary>
        /// Method to process Celcius Event response from controler
        /// </summary>
        /// <param name="e">Celcius Event response from controller</param>
        public void CelciusStreamResponse(HttpClientResponse r, HTTP_CALLBACK_ERROR e)
        {
            // Same life cycle as StreamResponse, with its own flags and restart event, but it does
            // not raise RefreshMessage on start; that happens when a "ready" event arrives, in
            // ProcessCelciusEvent.
            if (r == null)
            {
                DebugMessage("Error in Celcius streaming response @BeginStreaming(): response is null, check IP Address and re-initiliase module");
                mCelciusSem = 0;
                mCelciusStreaming = false;
            }

            else
            {
                if (!mCelciusStreaming)
                {
                    mCelciusStreaming = true;
                    DebugMessage("Celcius event stream started succesfully @" + mIPAddress);
                }
                try
                {
                    // Reads "event"/"data" pairs the same way as the channel stream, blocking this
                    // callback thread until the socket closes.
                    while (r.DataConnection.DataSocketConnected)
                    {
                        string Event = r.DataConnection.ReadLine();

                        if (Event.Contains("event"))
                        {
                            string Data = r.DataConnection.ReadLine();

                            if (Data.Contains("data"))
                            {
                                ProcessCelciusEvent(Event, Data);
                            }
                        }
                    }
                    DebugMessage("Celcius Connection over");
                    mCelciusSem = 0;
                    mCelciusStreaming = false;
                }
                catch (Exception)
                {
                    // As in StreamResponse, an exception clears only the busy flag and leaves
                    // mCelciusStreaming true.
                    mCelciusSem = 0;
                }
            }
            RestartCelciusStreamEvent(this, null);
        }

        /// <summary>
        /// Method to start celcius streaming
        /// </summary>
        public void BeginCelciusStreaming()
        {
            // Busy guard for the state stream; mCelciusSem is cleared only by
            // CelciusStreamResponse.
            if (mCelciusSem == 1)
            {
                DebugMessage("Celcius Semaphored");
            }
            else
            {
                if (mCelciusHttpClient == null)
                {
                    mCelciusHttpClient = new HttpClient();
                    mCelciusHttpClientRequest = new HttpClientRequest();
                }
                mCelciusSem = 1;
                mCelciusHttpClient.UserAgent = "Chrome/24.0.1312.57";
                mCelciusHttpClient.EnableNagle = true;
                // Subscribes to events/state, the endpoint whose events carry both "ready" and
                // Celsius readings.
                mCelciusHttpClientRequest.Url.Parse(string.Format("http://{0}:{1}/api/v1.0/control/events/state", mIPAddress, mIPPort));
                mCelciusHttpClientRequest.RequestType = RequestType.Get;
                mCelciusHttpClientRequest.Header.AddHeader(new HttpHeader("Accept", "text/event-stream"));
                mCelciusHttpClientRequest.KeepAlive = true;
                mCelciusHttpClientRequest.ContentSource = ContentSource.ContentStream;
                mCelciusHttpClientRequest.ContentString = string.Format("http://{0}:{1}/api/v1.0/control/events/state", mIPAddress, mIPPort);
                mCelciusHttpClient.TimeoutEnabled = true;
                mCelciusHttpClient.KeepAlive = false;
                mCelciusHttpClient.AllowAutoRedirect = false;

                if (!mCelciusStreaming)
                {
                    DebugMessage("Starting Celcius event stream, please wait..." + mCelciusHttpClientRequest.Url.ToString());
                }
                // Returns at once; CelciusStreamResponse runs on a callback thread and receives a
                // null response if the connection fails.
                mCelciusHttpClient.DispatchAsync(mCelciusHttpClientRequest, CelciusStreamResponse);
            }
        }

        /// <summary>
        /// Method to process Celcius event response from controler
        /// </summary>
        /// <param name="aEventType">Celcius event type</param>
        /// <param name="aData">Celcius event data</param>
        public void ProcessCelciusEvent(string aEventType, string aData)
        {
            DebugMessage("Celcius Event Received: " + aEventType);
            // A "ready" event asks the host to refresh; any other event's data is read as a
            // Celsius number.
            if (aEventType.Contains("ready"))
            {
                RefreshMessage();
            }
            else
            {
                try
                {
                    // Takes the text after "data: ": "data: 22.4" gives "22.4", which is sent as
                    // text and as tenths, 224; text that does not parse as a number is caught and
                    // logged.
                    string sTemperature = aData.Substring(aData.IndexOf(":") + 2);
                    CelciusMessage(sTemperature, (ushort)(Convert.ToDouble(sTemperature) * 10));
                }
                catch
                {
                    DebugMessage("Unable to process Celcius: " + aEventType + " : " + aData);
                }
            }
        }

        /// <summary>
        /// Method to process Fahrenheit event response from controler
        /// </summary>
        /// <param name="e">Fahrenheit event response from controller</param>
        public void FahrenheitStreamResponse(HttpClientResponse r, HTTP_CALLBACK_ERROR e)
        {
            // Same life cycle as the other two stream handlers, except that data is not processed
            // inline but handed to a 400 ms timer.
            if (r == null)
            {
                DebugMessage("Error in Fahrenheit streaming response @BeginStreaming(): response is null, check IP Address and re-initiliase module");
                mFahrenheitSem = 0;
                mFahrenheitStreaming = false;
            }

            else
            {
                if (!mFahrenheitStreaming)
                {
                    mFahrenheitStreaming = true;
                    DebugMessage("Fahrenheit event stream started succesfully @" + mIPAddress);
                }
                try
                {
                    while (r.DataConnection.DataSocketConnected)
                    {
                        // Event and data are kept in fields rather than locals so the timer
                        // callback can read them after this loop has moved on.
                        mFahrenheitEvent = r.DataConnection.ReadLine();

                        if (mFahrenheitEvent.Contains("event"))
                        {
                            mFahrenheitData = r.DataConnection.ReadLine();

                            if (mFahrenheitData.Contains("data"))
                            {
                                // Each data line starts a new 400 ms one-shot timer; if another
                                // pair arrives first, the fields are overwritten, so a timer
                                // processes whatever pair the fields hold when it fires.
                                mFahrenheitDelay = new CTimer(FahrenheitDelay, 400);
                            }
                        }
                    }
                    DebugMessage("Fahrenheit Connection over");
                    mFahrenheitSem = 0;
                    mFahrenheitStreaming = false;
                }
                catch (Exception)
                {
                    mFahrenheitSem = 0;
                }
            }
            RestartFahrenheitStreamEvent(this, null);
        }

        /// <summary>
        /// Timer callback: processes the stored pair, then clears both fields and disposes the
        /// timer that the field currently refers to.
        /// </summary>
        public void FahrenheitDelay(object aTimer)
        {
            ProcessFahrenheitEvent(mFahrenheitEvent, mFahrenheitData);
            mFahrenheitEvent = "";
            mFahrenheitData = "";
            mFahrenheitDelay.Dispose();
        }

        /// <summary>
        /// Method to start fahrenheit streaming
        /// </summary>
        public void BeginFahrenheitStreaming()
        {
            // Busy guard for the Fahrenheit stream; mFahrenheitSem is cleared only by
            // FahrenheitStreamResponse.
            if (mFahrenheitSem == 1)
            {
                DebugMessage("Fahrenheit Semaphored");
            }
            else
            {
                if (mFahrenheitHttpClient == null)
                {
                    mFahrenheitHttpClient = new HttpClient();
                    mFahrenheitHttpClientRequest = new HttpClientRequest();
                }
                mFahrenheitSem = 1;
                mFahrenheitHttpClient.UserAgent = "Chrome/24.0.1312.57";
                mFahrenheitHttpClient.EnableNagle = true;
                // Subscribes only to the Fahrenheit internal-temperature events rather than the
                // whole state stream.
                mFahrenheitHttpClientRequest.Url.Parse(string.Format("http://{0}:{1}/api/v1.0/control/events/state/internal_temperature/fahrenheit", mIPAddress, mIPPort));
                mFahrenheitHttpClientRequest.RequestType = RequestType.Get;
                mFahrenheitHttpClientRequest.Header.AddHeader(new HttpHeader("Accept", "text/event-stream"));
                mFahrenheitHttpClientRequest.KeepAlive = true;
                mFahrenheitHttpClientRequest.ContentSource = ContentSource.ContentStream;
                mFahrenheitHttpClientRequest.ContentString = string.Format("http://{0}:{1}/api/v1.0/control/events/state/internal_temperature/fahrenheit", mIPAddress, mIPPort);
                mFahrenheitHttpClient.TimeoutEnabled = true;
                mFahrenheitHttpClient.KeepAlive = false;
                mFahrenheitHttpClient.AllowAutoRedirect = false;

                if (!mFahrenheitStreaming)
                {
                    DebugMessage("Starting Fahrenheit event stream, please wait..." + mFahrenheitHttpClientRequest.Url.ToString());
                }
                // Returns at once; FahrenheitStreamResponse runs on a callback thread and receives
                // a null response if the connection fails.
                mFahrenheitHttpClient.DispatchAsync(mFahrenheitHttpClientRequest, FahrenheitStreamResponse);
            }
        }


        /// <summary>
        /// Method to process Fahrenheit event response from controler
        /// </summary>
        /// <param name="aEventType">Fahrenheit event type</param>
        /// <param name="aData">Fahrenheit event data</param>
        public void ProcessFahrenheitEvent(string aEventType, string aData)
        {
            DebugMessage("Fahrenheit Event Received: " + aEventType);

            try
            {
                // Same parsing as the Celsius events: "data: 72.5" gives "72.5" and 725; bad or
                // empty text, including the empty strings FahrenheitDelay leaves behind, is caught
                // and logged.
                string sTemperature = aData.Substring(aData.IndexOf(":") + 2);
                FahrenheitMessage(sTemperature, (ushort)(Convert.ToDouble(sTemperature) * 10));
            }
            catch
            {
                DebugMessage("Unable to process Fahrenheit: " + aEventType + " : " + aData);
            }
        }

        /// <summary>
        /// Method to manually get celcius
        /// </summary>
        public void GetCelcius()
        {
            try
            {
                // The query client is created once and reused; unlike the stream methods, there is
                // no busy guard, so overlapping calls share it.
                if (mCelciusGetClient == null)
                {
                    mCelciusGetClient = new HttpClient();
                    mCelciusGetClientRequest = new HttpClientRequest();
                }
                mCelciusGetClient.UserAgent = "Chrome/24.0.1312.57";
                mCelciusGetClient.EnableNagle = true;
                // One-shot GET of state/internal_temperature; the reply body goes to
                // ProcessDiscrete, which raises both the Celsius and the Fahrenheit delegates.
                mCelciusGetClientRequest.Url.Parse(string.Format("http://{0}:{1}/api/v1.0/control/state/internal_temperature", mIPAddress, mIPPort));
                mCelciusGetClientRequest.RequestType = RequestType.Get;
                mCelciusGetClientRequest.Header.AddHeader(new HttpHeader("Content-Type", "application/json"));
                mCelciusGetClientRequest.Header.AddHeader(new HttpHeader("Sender-Id", mSenderID));
                mCelciusGetClientRequest.Header.AddHeader(new HttpHeader("Accept", "*/*"));
                mCelciusGetClientRequest.KeepAlive = false;
                mCelciusGetClientRequest.ContentSource = ContentSource.ContentString;
                mCelciusGetClientRequest.ContentString = string.Format("http://{0}:{1}/api/v1.0/control/state/internal_temperature", mIPAddress, mIPPort);
            }

            catch (Exception e)
            {
                DebugMessage("Exception thrown @GetCelcius(): " + e.Message);
            }
            try
            {
                // Async: the lambda runs on a callback thread and logs a null response or an empty
                // body instead of parsing it.
                mCelciusGetClient.DispatchAsync(mCelciusGetClientRequest, (r, e) =>
                {
                    if (r == null)
                    {
                        DebugMessage("Error in GetCelcius: HttpResponse is null");
                    }

                    else
                    {
                        if (r.ContentString.Length > 0)
                        {
                            DebugMessage("GetCelcius OK...");
                            DebugMessage("Celcius Data:" + r.ContentString);
                            ProcessDiscrete(r.ContentString);
                        }
                        else
                        {
                            DebugMessage("Error in GetCelcius: HttpResonse is empty");
                        }
                    }

                });
            }
            catch (HttpException e)
            {
                DebugMessage("GetCelcius error: " + e.Message);
            }
        }

        /// <summary>
        /// Method to extract celcius and fahrenheit from the Json Discrete variable
        /// </summary>
        /// <param name="aDiscrete">Json discrete data to extract from</param>
        public void ProcessDiscrete(string aDiscrete)
        {
            try
            {
                // Expects a JSON object whose value field is Celsius and whose fahrenheit field is
                // Fahrenheit; for value 21.5 and fahrenheit 70.7 it sends "21.5"/215 and
                // "70.7"/707.
                Json_RootObjectDiscrete rootJsonForDiscrete = JsonConvert.DeserializeObject<Json_RootObjectDiscrete>(aDiscrete);
                CelciusMessage(Convert.ToString(rootJsonForDiscrete.value), (ushort)(rootJsonForDiscrete.value * 10));
                FahrenheitMessage(Convert.ToString(rootJsonForDiscrete.fahrenheit), (ushort)(rootJsonForDiscrete.fahrenheit * 10));
            }
            catch
            {
                DebugMessage("Error extracting Celcius/Fahrenheit in ProcessDiscrete");
            }
        }
        #endregion
    }
}
