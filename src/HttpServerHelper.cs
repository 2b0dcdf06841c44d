/*
 * Runs a small HTTP listener that answers every request with a short UTF-8 text body. The
 * constructor registers the listen prefixes, Start begins an asynchronous accept, and each
 * completed accept starts the next one before it handles its own request, so requests are served
 * on callback threads until Stop. A request with a body gets "OK" back and one without gets "No
 * Data!", always with status 200.
 */
using System;
using System.Net;
using System.Text;
using System.IO;

namespace PeldaVio
{
    /// <summary>
    /// HTTP服务器类
    /// </summary>
    public class HttpServerHelper
    {
        readonly string selfUrl;
        readonly HttpListener myListener;

        /// <summary>
        /// Each address is added as an HttpListener prefix. The first one is kept as selfUrl, so an
        /// empty array throws when it is indexed after the loop.
        /// </summary>
        public HttpServerHelper(string[] selfListenAddrs)
        {
            if (!HttpListener.IsSupported)
            {
                throw new NotSupportedException("当前平台不支持HttpListener");
            }
            myListener = new HttpListener();
            foreach (var addr in selfListenAddrs)
            {
                myListener.Prefixes.Add(addr);
            }
            selfUrl = selfListenAddrs[0];
        }

        /// <summary>
        /// 检查是否开启
        /// </summary>
        public bool IsOpen
        {
            get
            {
                return myListener.IsListening;
            }
        }

        /// <summary>
        /// 开启服务器
        /// </summary>
        public void Start()
        {
            // Start must come before BeginGetContext. The listener itself is passed as the state
            // object so that the callback can reach it.
            myListener.Start();
            myListener.BeginGetContext(ProcessRequestCallback, myListener);
        }

        /// <summary>
        /// 停止运行服务器
        /// </summary>
        public void Stop()
        {
            // After Close the listener is disposed, so this instance cannot be started again.
            myListener.Stop();
            myListener.Close();
        }

        /// <summary>
        /// 处理请求的回调函数
        /// </summary>
        /// <param name="result">回调结果</param>
        private void ProcessRequestCallback(IAsyncResult result)
        {
            HttpListener lsn = (HttpListener)result.AsyncState;
            // A callback that arrives after Stop returns here, which ends the chain of accepts
            // without calling EndGetContext.
            if (!lsn.IsListening)
            {
                return;
            }
            //接受下一个请求
            lsn.BeginGetContext(ProcessRequestCallback, lsn);
            //处理这次接受的请求
            try
            {
                // EndGetContext runs after the next BeginGetContext, so a new request can be
                // accepted while this one is processed. A failure here is caught and logged below.
                HttpListenerContext ctx = lsn.EndGetContext(result);
                //获取请求类型
                string method = ctx.Request.HttpMethod;
                //获取请求链接
                string link = ctx.Request.Url.AbsolutePath;
                //获取请求data
                string data = "No Data!";
                if (ctx.Request.HasEntityBody)
                {
                    using (Stream body = ctx.Request.InputStream)
                    {
                        using (StreamReader reader = new StreamReader(body, ctx.Request.ContentEncoding))
                        {
                            data = reader.ReadToEnd();
                            // The body is read to the end and then replaced, so the reply reports
                            // that it was received and does not echo its content.
                            data = "OK";//填写返回值
                        }
                    }
                }
                //把字符串打包为UTF-8的字节数据
                byte[] bs = Encoding.UTF8.GetBytes(data);
                //输出头信息
                ctx.Response.ContentLength64 = bs.Length;
                // Headers are set before the first write to the output stream, because they cannot
                // change once output has started.
                ctx.Response.StatusCode = 200;
                //传出实体到客户端
                ctx.Response.OutputStream.Write(bs, 0, bs.Length);
                ctx.Response.OutputStream.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine("HttpServerHelper.ProcessRequestCallback:" + e.Message);
            }
        }
    }
}
