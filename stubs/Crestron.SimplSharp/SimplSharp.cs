// Stand-in for the parts of Crestron's SIMPL# SDK that JalviVik calls. It is not Crestron's
// code: the SDK is served by no package registry, so these few types hand the work on to .NET
// (System.Net.Http for HTTP, System.Threading.Timer for CTimer) so the library runs off a processor.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Crestron.SimplSharp
{
    /// <summary>
    /// String handed to a SIMPL+ module through a delegate
    /// </summary>
    public class SimplSharpString
    {
        private string mValue;

        public static implicit operator SimplSharpString(string aValue)
        {
            return new SimplSharpString { mValue = aValue };
        }

        public override string ToString()
        {
            return mValue;
        }
    }

    /// <summary>
    /// Timer that calls its callback once after a delay
    /// </summary>
    public class CTimer : IDisposable
    {
        private Timer mTimer;

        /// <summary>
        /// Starts the timer
        /// </summary>
        /// <param name="aCallback">Method called when the time is up</param>
        /// <param name="aDueTime">Delay in milliseconds</param>
        public CTimer(Action<object> aCallback, long aDueTime)
        {
            mTimer = new Timer(aState => aCallback(null), null, aDueTime, Timeout.Infinite);
        }

        public void Dispose()
        {
            mTimer.Dispose();
        }
    }
}

namespace Crestron.SimplSharp.Net.Http
{
    public enum RequestType { Get, Put, Post }

    public enum ContentSource { ContentString, ContentStream }

    public enum HTTP_CALLBACK_ERROR { COMPLETED, FAILED }

    /// <summary>
    /// Thrown when a request can't be made
    /// </summary>
    public class HttpException : Exception
    {
        public HttpException(string aMessage, Exception aInner) : base(aMessage, aInner)
        {
        }
    }

    public class HttpHeader
    {
        public string Name { get; private set; }
        public string Value { get; private set; }

        public HttpHeader(string aName, string aValue)
        {
            Name = aName;
            Value = aValue;
        }
    }

    /// <summary>
    /// Headers of a request, one value a name
    /// </summary>
    public class HttpHeaders
    {
        internal Dictionary<string, string> mHeaders = new Dictionary<string, string>();

        public void AddHeader(HttpHeader aHeader)
        {
            mHeaders[aHeader.Name] = aHeader.Value;
        }
    }

    /// <summary>
    /// URL of a request
    /// </summary>
    public class UrlParser
    {
        private string mUrl;

        public void Parse(string aUrl)
        {
            mUrl = aUrl;
        }

        public override string ToString()
        {
            return mUrl;
        }
    }

    public class HttpClientRequest
    {
        public UrlParser Url { get; private set; } = new UrlParser();
        public HttpHeaders Header { get; private set; } = new HttpHeaders();
        public RequestType RequestType { get; set; }
        public ContentSource ContentSource { get; set; }
        public string ContentString { get; set; }
        public bool KeepAlive { get; set; }
    }

    /// <summary>
    /// Body of a response, read as the server writes it
    /// </summary>
    public class HttpDataConnection
    {
        internal StreamReader mReader;

        /// <summary>
        /// True until the server ends the body; waits for the server's next bytes
        /// </summary>
        public bool DataSocketConnected
        {
            get { return !mReader.EndOfStream; }
        }

        public string ReadLine()
        {
            return mReader.ReadLine() ?? "";
        }
    }

    public class HttpClientResponse
    {
        private string mContentString;

        public int Code { get; internal set; }
        public HttpDataConnection DataConnection { get; internal set; }

        /// <summary>
        /// Whole body, read on first use
        /// </summary>
        public string ContentString
        {
            get { return mContentString ?? (mContentString = DataConnection.mReader.ReadToEnd()); }
        }
    }

    public class HttpClient
    {
        private static readonly System.Net.Http.HttpClient mClient = new System.Net.Http.HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        #region Settings kept, not acted on
        public bool EnableNagle { get; set; }
        public bool TimeoutEnabled { get; set; }
        public bool KeepAlive { get; set; }
        public bool AllowAutoRedirect { get; set; }
        #endregion

        public string UserAgent { get; set; }

        /// <summary>
        /// Sends a request and returns its response as soon as its headers arrive
        /// </summary>
        /// <param name="aRequest">Request to send</param>
        public HttpClientResponse Dispatch(HttpClientRequest aRequest)
        {
            try
            {
                System.Net.Http.HttpRequestMessage message = new System.Net.Http.HttpRequestMessage(new System.Net.Http.HttpMethod(aRequest.RequestType.ToString().ToUpperInvariant()), aRequest.Url.ToString());
                if (aRequest.RequestType != RequestType.Get)
                {
                    message.Content = new System.Net.Http.ByteArrayContent(Encoding.UTF8.GetBytes(aRequest.ContentString));
                }
                message.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
                foreach (KeyValuePair<string, string> header in aRequest.Header.mHeaders)
                {
                    if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value) && message.Content != null)
                    {
                        message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                System.Net.Http.HttpResponseMessage response = mClient.Send(message, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
                return new HttpClientResponse
                {
                    Code = (int)response.StatusCode,
                    DataConnection = new HttpDataConnection { mReader = new StreamReader(response.Content.ReadAsStream()) }
                };
            }
            catch (Exception e)
            {
                throw new HttpException(e.Message, e);
            }
        }

        /// <summary>
        /// Sends a request on a thread of its own and hands its response, or null, to the callback
        /// </summary>
        /// <param name="aRequest">Request to send</param>
        /// <param name="aCallback">Method called with the response</param>
        public void DispatchAsync(HttpClientRequest aRequest, Action<HttpClientResponse, HTTP_CALLBACK_ERROR> aCallback)
        {
            new Thread(() =>
            {
                HttpClientResponse response = null;
                try
                {
                    response = Dispatch(aRequest);
                }
                catch (HttpException)
                {
                }
                aCallback(response, response == null ? HTTP_CALLBACK_ERROR.FAILED : HTTP_CALLBACK_ERROR.COMPLETED);
            }) { IsBackground = true }.Start();
        }
    }
}
