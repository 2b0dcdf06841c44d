/*
 * Hosts a UPnP media renderer that lives in a native library and connects it to the main window.
 * StartThread runs DoWork on a new thread, which registers three callbacks and then calls
 * StartUPnp with the device name and UUID. The native side then calls back with log lines, with
 * control events (set URI, seek, volume, play, pause), and with state queries. Events are parsed
 * from CRLF-separated key/value text and forwarded to MainWindow and MemberServer, and queries are
 * answered with text in the same layout. All state is static and shared by the callbacks, and the
 * window given to the constructor is cast to MainWindow.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using System.Windows;

namespace PeldaVio
{
    class UPnpServer1
    {
        Thread thread;

        public static int upnpStatus = 0;
        /// <summary>
        /// This renderer index is passed to every window call and to StopUPnp. Nothing shown
        /// changes it from 0.
        /// </summary>
        private static int index = 0;
        private static string name = "PeldaVio_1";
        /// <summary>
        /// The name and UUID are sent to StartUPnp as UTF-8 bytes, each with its length.
        /// </summary>
        private static string uuidData = "e6572b52-f3c6-2d92-2fb8-b757f2537e51";

        /// <summary>
        /// These hold the values parsed from the most recent SetAVTransportURI event. Both are
        /// reset to empty at the start of each such event.
        /// </summary>
        private static string playUri = "";
        private static string playUriMeta = "";

        /// <summary>
        /// The backing field is static, so setting the property on any instance turns event
        /// handling on or off for all of them.
        /// </summary>
        private static bool _enableStatus = true;
        public bool EnableStatus
        {
            get { return _enableStatus; }
            set { _enableStatus = value; }
        }

        /// <summary>
        /// The window is static so that the static native callbacks can reach it. Each new instance
        /// replaces it.
        /// </summary>
        private static Window father;

        /// <summary>
        /// The delegates are held in static fields so they stay reachable while native code holds
        /// pointers to them. Otherwise the garbage collector could reclaim them.
        /// </summary>
        private static CallBackPrintFunc callBackPrintFunc = null;
        private static CallBackRecvUPnpFunc callBackRecvUPnpFunc = null;
        private static CallBackUpnpRequestFunc callBackUpnpRequestFunc = null;

        [DllImport("MediaRenderer1.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int StartUPnp(int port, IntPtr nameData, int nameSize, IntPtr uuidData, int uuidSize);
        [DllImport("MediaRenderer1.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int StopUPnp(int index);
        [DllImport("MediaRenderer1.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetCallBackPrint(CallBackPrintFunc callback);
        [DllImport("MediaRenderer1.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetCallBackRecvUPnp(CallBackRecvUPnpFunc callback);
        [DllImport("MediaRenderer1.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetCallBackUpnpRequest(CallBackUpnpRequestFunc callback);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CallBackPrintFunc(IntPtr a, int b);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CallBackRecvUPnpFunc(IntPtr a, int b);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int CallBackUpnpRequestFunc(IntPtr a, int b, out IntPtr resultBuf);

        public UPnpServer1(Window form)
        {
            father = form;
        }

        /// <summary>
        /// 开启新线程监控upnp消息
        /// </summary>
        public void StartThread()
        {
            // DoWork runs on a foreground thread, since IsBackground is not set.
            thread = new Thread(DoWork);
            thread.Start();
        }
        //停止upnp
        public void Stop()
        {
            // Stops the renderer that DoWork started, using the same index.
            StopUPnp(index);
        }

        public static void LogPrintFunc(IntPtr a, int b)
        {
            // The text is read up to its first zero byte, and the native buffer is freed right
            // after, so this callback owns the buffer. The length b is not used.
            string str_log = Marshal.PtrToStringAnsi(a);
            Marshal.FreeCoTaskMem(a);
            DateTime now = DateTime.Now;
            string str_now = now.ToString("yyyy-MM-dd HH:mm:ss.fff  ");
            Console.WriteLine(str_now + str_log);
        }

        public static void RecvUPnpFunc(IntPtr a, int b)
        {
            DateTime now = DateTime.Now;
            string str_now = now.ToString("yyyy-MM-dd HH:mm:ss.fff  ");

            // One extra byte is zeroed so the copied buffer ends in a terminator; only the b
            // message bytes are decoded, so no '\0' character ends the text.
            byte[] buff = new byte[b + 1];
            buff[b] = 0;
            Marshal.Copy(a, buff, 0, b);
            // The native buffer is freed immediately after copying, as in the other callbacks.
            Marshal.FreeCoTaskMem(a);
            string recvstr = Encoding.UTF8.GetString(buff, 0, b);

            Console.WriteLine("\n\n" + recvstr + "\n\n");

            try
            {
                // Every branch requires MemberServer to be enabled and EnableStatus to be true,
                // and the message type is its first line. Any exception inside the branches is
                // swallowed by the empty catch at the end.
                if (MemberServer.GetInstance().ServerEnable && _enableStatus && recvstr.StartsWith("OnSetAVTransportURI\r\n"))
                {
                    //处理 Upnp SetAVTransportURI
                    if (((MainWindow)father).hotPlayFlag) return;//临时播放变交互模式下不允许其他投屏打断

                    // Splitting on both CR and LF leaves an empty piece between them. For example,
                    // "Cmd\r\nk1\r\nv1\r\nk2\r\nv2" gives Cmd, "", k1, "", v1, "", k2, "", v2, so
                    // keys sit at 2, 6, 10 and so on, and each value sits two pieces after its
                    // key.
                    string[] strlist = recvstr.Split(new char[] { '\r', '\n' });
                    playUri = "";
                    playUriMeta = "";
                    for (int i = 2; i < strlist.Length; i += 4)
                    {
                        if (strlist[i] == "uri")
                        {
                            playUri = strlist[i + 2];//Uri
                        }
                        else if (strlist[i] == "meta")
                        {
                            //开始截取xml
                            int len = 0;
                            // The offset adds the lengths of pieces 0, 2, 4 and 6, plus two
                            // characters for each CRLF, so it points at the start of the fifth
                            // line. For the lines OnSetAVTransportURI, uri, clip.mp4, meta it is
                            // 19+3+8+4+8 = 42, and the rest of the message, line breaks included,
                            // becomes the metadata.
                            for (int j = 0; j < 8; j++)
                            {
                                if (j % 2 == 1)
                                {
                                    len += 2;
                                }
                                else
                                {
                                    len += strlist[j].Length;
                                }
                            }
                            playUriMeta = recvstr.Substring(len);
                            // The metadata takes the remainder of the message, so no further keys
                            // are read.
                            break;
                        }
                    }
                    Console.WriteLine(str_now + playUri);
                    Console.WriteLine(str_now + playUriMeta);

                    bool haveTitle = false;
                    string titleStr = "";
                    if (playUriMeta != "")
                    {
                        try
                        {
                            XmlDocument xmlDoc = new XmlDocument();
                            // With no resolver, LoadXml does not fetch external resources that the
                            // metadata refers to.
                            xmlDoc.XmlResolver = null;
                            xmlDoc.LoadXml(playUriMeta);
                            XmlNode xmlNode = xmlDoc.DocumentElement;
                            // Only the grandchildren of the root element are inspected, and the
                            // last one named title wins. Malformed XML falls into the empty catch,
                            // so the URI is still passed on without a title.
                            foreach (XmlNode node in xmlNode.ChildNodes)
                            {
                                foreach (XmlNode childNode in node.ChildNodes)
                                {
                                    Console.WriteLine(childNode.LocalName + "=" + childNode.InnerText);
                                    if (childNode.LocalName == "title")
                                    {
                                        haveTitle = true;
                                        titleStr = childNode.InnerText;

                                    }
                                }
                            }
                        }
                        catch
                        {

                        }
                    }

                    ((MainWindow)father).UpdateUri(index, playUri, false);
                    // The window receives the URI first and then the title, but only if one was
                    // found. MemberServer receives both the URI and the title flag.
                    if (haveTitle)
                    {
                        ((MainWindow)father).SetTitle(index, titleStr);
                    }
                    MemberServer.GetInstance().UploadMediaInfo(index, playUri, haveTitle, titleStr);
                }
                else if (MemberServer.GetInstance().ServerEnable && _enableStatus && recvstr.StartsWith("OnSeek\r\n"))
                {
                    //处理 OnSeek
                    string[] strlist = recvstr.Split(new char[] { '\r', '\n' });
                    string unit = "";
                    string target = "";
                    // This uses the same key/value layout. A missing key leaves an empty string,
                    // which is passed on as it is.
                    for (int i = 2; i < strlist.Length; i += 4)
                    {
                        if (strlist[i] == "unit")
                        {
                            unit = strlist[i + 2];
                        }
                        else if (strlist[i] == "target")
                        {
                            target = strlist[i + 2];
                        }
                    }
                    Console.WriteLine(str_now + "OnSeek " + unit + " " + target);
                    ((MainWindow)father).SetPlaySeek(index, unit, target);
                }
                else if (MemberServer.GetInstance().ServerEnable && _enableStatus && recvstr.StartsWith("OnSetVolume\r\n"))
                {
                    string[] strlist = recvstr.Split(new char[] { '\r', '\n' });
                    string volstr = "";
                    for (int i = 2; i < strlist.Length; i += 4)
                    {
                        if (strlist[i] == "vol")
                        {
                            volstr = strlist[i + 2];
                        }
                    }
                    Console.WriteLine(str_now + "OnSetVolume " + volstr);
                    // int.Parse throws on an empty or non-numeric value, and the outer catch then
                    // drops the event silently. A volume of 0 passes false as the second argument,
                    // and any other value passes true.
                    int vol = int.Parse(volstr);
                    if (vol == 0)
                    {
                        ((MainWindow)father).SetVlcVolumeByRemote(index, false, vol, true);
                    }
                    else
                    {
                        ((MainWindow)father).SetVlcVolumeByRemote(index, true, vol, true);
                    }
                }
                else if (MemberServer.GetInstance().ServerEnable && _enableStatus && recvstr.StartsWith("OnPlay\r\n"))
                {
                    //处理 OnPlay
                    Console.WriteLine(str_now + "OnPlay");
                    ((MainWindow)father).SetVlcPlayStatus(index, 1);
                }
                else if (MemberServer.GetInstance().ServerEnable && _enableStatus && recvstr.StartsWith("OnPause\r\n"))
                {
                    //处理 OnPause
                    Console.WriteLine(str_now + "OnPause");
                    ((MainWindow)father).SetVlcPlayStatus(index, 2); //1播放，2暂停
                }
            }
            catch
            {

            }


        }

        public static int UpnpRequestFunc(IntPtr a, int b, out IntPtr outResultBuf)
        {
            string getMessage = Marshal.PtrToStringAnsi(a);
            Marshal.FreeCoTaskMem(a);

            string resultStr = "";

            // The window status 1 maps to PLAYING, 2 maps to PAUSED_PLAYBACK, and any other value
            // maps to STOPPED. The reply uses the same CRLF key/value layout as incoming events.
            if (getMessage == "OnGetTransportInfo")
            {
                string playStatus = "NO_MEDIA_PRESENT";
                int i = ((MainWindow)father).GetPlayStatus(index);
                if (i == 1)
                {
                    playStatus = "PLAYING";
                }
                else if (i == 2)
                {
                    playStatus = "PAUSED_PLAYBACK";
                }
                else
                {
                    playStatus = "STOPPED";
                }
                resultStr += "CurrentTransportState\r\n" + playStatus + "\r\n";
                resultStr += "CurrentTransportStatus\r\nOK\r\n";
                resultStr += "CurrentSpeed\r\n1\r\n";
            }
            else if (getMessage == "OnGetPositionInfo")
            {
                // GetPlayTime is treated as milliseconds, and both times are formatted as
                // hh:mm:ss. For example, 3725000 ms gives 01:02:05, and the same string is
                // reported as both RelTime and AbsTime.
                TimeSpan t1 = TimeSpan.FromMilliseconds(((MainWindow)father).GetPlayTime(index));
                TimeSpan t2 = ((MainWindow)father).GetPlayTotalTime(index);
                string str_t1 = t1.ToString(@"hh\:mm\:ss");

                resultStr += "Track\r\n1\r\n";
                resultStr += "TrackDuration\r\n" + t2.ToString(@"hh\:mm\:ss") + "\r\n";
                resultStr += "RelTime\r\n" + str_t1 + "\r\n";
                resultStr += "AbsTime\r\n" + str_t1 + "\r\n";
                // Both counters are reported as int.MaxValue.
                resultStr += "RelCount\r\n2147483647\r\n";
                resultStr += "AbsCount\r\n2147483647\r\n";
            }
            else if (getMessage == "OnGetVolume")
            {
                // Any other message leaves resultStr empty, so the reply is a zero-length buffer
                // and a return value of 0.
                resultStr += "CurrentVolume\r\n" + ((MainWindow)father).GetVolume(index) + "\r\n";
            }


            //把结果封装并返回，char array 返回必须由 CoTaskMemAlloc 分配一块内存，返回的是 malloc 的内存 dll 中会有问题
            //以下是返回一个数组
            int len = resultStr.Length;
            // Exactly len bytes are copied and returned, and no terminating zero is added.
            outResultBuf = Marshal.AllocCoTaskMem(len);
            byte[] byteArray = System.Text.Encoding.Default.GetBytes(resultStr);
            Marshal.Copy(byteArray, 0, outResultBuf, len);
            return len;
        }

        /// <summary>
        /// 开辟一个线程启动upnp，阻塞接收upnp消息
        /// </summary>
        static void DoWork()
        {
            // The callbacks are registered before StartUPnp, so events from the renderer already
            // have managed handlers when it starts.
            callBackPrintFunc = new CallBackPrintFunc(LogPrintFunc);
            callBackRecvUPnpFunc = new CallBackRecvUPnpFunc(RecvUPnpFunc);
            callBackUpnpRequestFunc = new CallBackUpnpRequestFunc(UpnpRequestFunc);

            SetCallBackPrint(callBackPrintFunc);
            SetCallBackRecvUPnp(callBackRecvUPnpFunc);
            SetCallBackUpnpRequest(callBackUpnpRequestFunc);

            var bytes = System.Text.Encoding.UTF8.GetBytes(name);
            var uuidBytes = System.Text.Encoding.UTF8.GetBytes(uuidData);
            // Each 100-byte buffer receives only the encoded bytes with no terminator, and the
            // lengths are passed to StartUPnp separately.
            IntPtr nameIntPtr = Marshal.AllocCoTaskMem(100);
            Marshal.Copy(bytes, 0, nameIntPtr, bytes.Length);
            IntPtr uuidIntPtr = Marshal.AllocCoTaskMem(100);
            Marshal.Copy(uuidBytes, 0, uuidIntPtr, uuidBytes.Length);

            StartUPnp(0, nameIntPtr, bytes.Length, uuidIntPtr, uuidBytes.Length);

            // Both buffers are freed as soon as StartUPnp returns and are not used again here.
            Marshal.FreeCoTaskMem(nameIntPtr);
            Marshal.FreeCoTaskMem(uuidIntPtr);
        }

    }
}
