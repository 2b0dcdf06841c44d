/*
 * Sends a form POST on a thread-pool thread and reports the outcome through an event, so callers
 * such as MainWindow and MemberServer never wait on the network. A caller makes an instance,
 * attaches its handler, then calls CreatePostHttpResponse; a handler attached afterwards can miss
 * the result. The worker closes the HttpWebResponse as soon as the handler returns, so a handler
 * must read the body before returning and must not keep the response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace PeldaVio
{
    /// <summary>
    /// Posts a form off the calling thread and raises HttpClientResponseHandler once with what
    /// came back. The handlers run on a worker thread and marshal to the UI themselves.
    /// </summary>
    class HttpClientUtil
    {
        public delegate void HttpClientResponseEventHandler(object sender, HttpClientResponseEventArgs e);
        public event HttpClientResponseEventHandler HttpClientResponseHandler;

        /// <summary>
        /// The fields go form-url-encoded in requestEncoding; a null userAgent or cookies sends
        /// none. Any response counts as success, an error status too, so the handler reads the
        /// status itself; only a request that got no response (refused, timed out) fails.
        /// </summary>
        public void CreatePostHttpResponse(string url, IDictionary<string, string> parameters, int timeout, string userAgent, Encoding requestEncoding, CookieCollection cookies)
        {
            // Runs on the pool thread; the lambda captures the arguments, so the parameters
            // dictionary is enumerated there, after CreatePostHttpResponse has returned.
            WaitCallback work = o =>
            {
                // Stays null unless some response arrives, and that null becomes SuccessFlag
                // false.
                HttpWebResponse response = null;
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "POST";
                    request.ContentType = "application/x-www-form-urlencoded";
                    request.Timeout = timeout;
                    if (userAgent != null)
                    {
                        request.UserAgent = userAgent;
                    }
                    if (cookies != null)
                    {
                        // A new container per request, so the given cookies go only with this
                        // request.
                        request.CookieContainer = new CookieContainer();
                        request.CookieContainer.Add(cookies);
                    }
                    // Each key and value is URL-encoded and pairs are joined with '&'; e.g.
                    // fromDevice 1 and data "a b" give fromDevice=1&data=a+b, and an empty
                    // dictionary gives an empty body.
                    StringBuilder buffer = new StringBuilder();
                    foreach (KeyValuePair<string, string> field in parameters)
                    {
                        if (buffer.Length > 0)
                        {
                            buffer.Append('&');
                        }
                        buffer.Append(WebUtility.UrlEncode(field.Key)).Append('=').Append(WebUtility.UrlEncode(field.Value));
                    }
                    byte[] data = requestEncoding.GetBytes(buffer.ToString());
                    // Disposing the request stream ends the body before GetResponse is called.
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException e)
                {
                    // HttpWebRequest throws for error statuses, so the response is taken from the
                    // exception.
                    response = e.Response as HttpWebResponse;
                }
                catch (Exception e)
                {
                    // Other errors, such as a malformed URL or a null encoding, are only written
                    // to the console.
                    Console.WriteLine("HttpClientUtil.CreatePostHttpResponse:" + e.Message);
                }

                if (HttpClientResponseHandler != null)
                {
                    // Skipped without error when no handler is attached, as happens when PostData
                    // passes a null handler.
                    HttpClientResponseHandler(this, new HttpClientResponseEventArgs(response != null, response));
                }
                if (response != null)
                {
                    response.Close();
                }
            };
            // Returns at once; the work waits for a free pool thread.
            ThreadPool.QueueUserWorkItem(work);
        }
    }

    /// <summary>
    /// Result of one post; as raised by CreatePostHttpResponse, SuccessFlag is true exactly when
    /// Response is not null.
    /// </summary>
    public class HttpClientResponseEventArgs : EventArgs
    {
        private bool successFlag;
        private HttpWebResponse response;
        public HttpClientResponseEventArgs(bool successFlag, HttpWebResponse response)
        {
            this.SuccessFlag = successFlag;
            this.Response = response;
        }
        public bool SuccessFlag
        {
            get
            {
                return successFlag;
            }
            set
            {
                successFlag = value;
            }
        }
        public HttpWebResponse Response
        {
            get
            {
                return response;
            }
            set
            {
                response = value;
            }
        }
    }
}
