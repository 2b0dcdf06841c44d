/*
 * Runs a native UPnP media-renderer service on a background thread and connects it to the main
 * window. The native library calls three registered static callbacks: one for log lines, one for
 * incoming control actions and one for status queries. All state those callbacks use is static, so
 * every instance shares one renderer with a fixed index, name and UUID. Control actions arrive as
 * CRLF-separated text; they are parsed and forwarded to MainWindow, and status queries are
 * answered by reading playback state back from it.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using Vlc.DotNet.Wpf;
using Vlc.DotNet.Core;
using System.Security.AccessControl;

namespace PeldaVio
{
    internal class UPnpServer2
    {
        private Thread thread;

        /// <summary>
        /// Passed as the first argument of every MainWindow call and to StopUPnp.
        /// </summary>
        private static int index = 1;
        private static string name = "PeldaVio_2";
        private static string uuidData = "e6572b52-f3c6-2d92-2fb8-b757f2537e52";

        /// <summary>
        /// Every callback casts this to MainWindow, so the constructor must receive a MainWindow.
        /// In UpnpRequestFunc a failed cast is not caught.
        /// </summary>
        private static Window father;

        public static int upnpStatus = 0;

        private static String playUri = "";
        private static String playUriMeta = "";

        private static bool _enableStatus = true;

        [DllImport("MediaRenderer2.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int StartUPnp(int port, IntPtr nameData, int nameSize, IntPtr uuidData, int uuidSize);

        [DllImport("MediaRenderer2.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int StopUPnp(int index);

        [DllImport("MediaRenderer2.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetCallBackPrint(CallBackPrintFunc callback);

        [DllImport("MediaRenderer2.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetCallBackRecvUPnp(CallBackRecvUPnpFunc callback);

        [DllImport("MediaRenderer2.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetCallBackUpnpRequest(CallBackUpnpRequestFunc callback);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CallBackPrintFunc(IntPtr a, int b);
        /// <summary>
        /// Delegates handed to native code live in static fields so the garbage collector cannot
        /// reclaim them while the library may still call them.
        /// </summary>
        private static CallBackPrintFunc callBackPrintFunc = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CallBackRecvUPnpFunc(IntPtr a, int b);
        private static CallBackRecvUPnpFunc callBackRecvUPnpFunc = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int CallBackUpnpRequestFunc(IntPtr a, int b, out IntPtr resultBuf);
        private static CallBackUpnpRequestFunc callBackUpnpRequestFunc = null;

        /// <summary>
        /// The property writes a static field, so any instance switches command handling for all of
        /// them. When false, RecvUPnpFunc ignores every control action.
        /// </summary>
        public bool EnableStatus
        {
            get { return _enableStatus; }
            set { _enableStatus = value; }
        }

        public UPnpServer2(Window form)
        {
            father = form;
        }

        public void StartThread()
        {
            // DoWork registers the callbacks and starts the native service on this thread, so the
            // caller does not wait for StartUPnp.
            thread = new Thread(new ThreadStart(DoWork));
            thread.Start();
        }

        public void Stop()
        {
            StopUPnp(index);
        }

        public static void LogPrintFunc(IntPtr a, int b)
        {
            // The native side hands over the string. It is read as ANSI and its buffer is freed
            // here with FreeCoTaskMem, so it must come from the COM task allocator.
            string s = Marshal.PtrToStringAnsi(a);
            Marshal.FreeCoTaskMem(a);

            DateTime currT = DateTime.Now;
            string datePrefix = currT.ToString("yyyy-MM-dd HH:mm:ss.fff  ");

            Console.WriteLine(datePrefix + s);
        }

        public static void RecvUPnpFunc(IntPtr a, int b)
        {
            DateTime currT = DateTime.Now;
            string datePrefix = currT.ToString("yyyy-MM-dd HH:mm:ss.fff  ");

            // The buffer has one extra zero byte, but only the first b bytes are decoded as UTF-8.
            // The native buffer is freed right after the copy.
            byte[] dataBuf = new byte[b + 1];
            dataBuf[b] = 0;
            Marshal.Copy(a, dataBuf, 0, b);
            Marshal.FreeCoTaskMem(a);

            string dataStr = System.Text.Encoding.UTF8.GetString(dataBuf, 0, b);
            Console.WriteLine("\n\n" + dataStr + "\n\n");

            try
            {
                 //如果是5分钟临时用户，不接统一目录传的地址，防止播放恶意内容
                if (MemberServer.GetInstance().ServerEnable && _enableStatus && dataStr.StartsWith("OnSetAVTransportURI\r\n"))
                {
                    //防止和首页自由播放冲突
                    if (((MainWindow)father).hotPlayFlag)
                        return;

                    // Splitting on both CR and LF leaves an empty entry between lines: command,
                    // empty, key, empty, value, empty, next key. Keys therefore sit at 2, 6, 10
                    // and each value two places later, hence the loop starting at 2 with step 4.
                    string[] dataStrs = dataStr.Split(new char[] { '\r','\n'});

                    playUri = "";
                    playUriMeta = "";
                    for (int i=2;i<dataStrs.Length;i+=4)
                    {
                        if (dataStrs[i] == "uri")
                        {
                            playUri = dataStrs[i + 2];
                        }
                        else if (dataStrs[i] == "meta")
                        {
                            // Metadata may contain line breaks, so the raw text is cut after the
                            // first four lines: the lengths of entries 0, 2, 4 and 6 plus 2 per
                            // CRLF. For "OnSetAVTransportURI\r\nuri\r\nU\r\nmeta\r\n<x/>" that is
                            // 19+2+3+2+1+2+4+2 = 35, leaving "<x/>". Because the offset ignores i,
                            // meta must follow the uri pair.
                            int endLen = 0;
                            for (int j = 0; j < 8; j++)
                            {
                                if (j % 2 == 1)
                                {
                                    endLen += 2;
                                }
                                else
                                {
                                    endLen += dataStrs[j].Length;
                                }
                            }
                            playUriMeta = dataStr.Substring(endLen);
                            // Stopping here keeps split pieces of the metadata from being read as
                            // keys.
                            break;
                        }
                    }
                    Console.WriteLine(datePrefix + playUri);
                    Console.WriteLine(datePrefix + playUriMeta);

                    bool metaFlag = false;
                    string metaName = "";
                    if (playUriMeta != "")
                    {
                        try
                        {
                            XmlDocument xd = new XmlDocument();
                            // With no resolver, external DTDs or entities named in the received
                            // metadata are not fetched.
                            xd.XmlResolver = null;

                            xd.LoadXml(playUriMeta);

                            XmlNode rootNode = xd.DocumentElement;
                            // Only grandchildren of the root are checked. LocalName drops any
                            // prefix, so dc:title matches "title", and the last match wins.
                            foreach (XmlNode node in rootNode.ChildNodes)
                            {
                                foreach (XmlNode node2 in node.ChildNodes)
                                {
                                    Console.WriteLine(node2.LocalName + "=" + node2.InnerText);
                                    if (node2.LocalName == "title")
                                    {
                                        metaFlag = true;
                                        metaName = node2.InnerText;
                                    }
                                }
                            }
                        }
                        catch { }
                    }

                    ((MainWindow)father).UpdateUri(index, playUri, false);
                    // Malformed metadata is swallowed above, so the URI is still passed on, just
                    // without a title.
                    if(metaFlag)
                    {
                        ((MainWindow)father).SetTitle(index, metaName);
                    }

                    MemberServer.GetInstance().UploadMediaInfo(index, playUri, metaFlag, metaName);
                }
                else if (MemberServer.GetInstance().ServerEnable && _enableStatus && dataStr.StartsWith("OnSeek\r\n"))
                {
                    // Same layout as above. Unit and target are passed to the window as raw
                    // strings.
                    string[] dataStrs = dataStr.Split(new char[] { '\r', '\n' });

                    string unit = "";
                    string target = "";
                    for (int i = 2; i < dataStrs.Length; i += 4)
                    {
                        if (dataStrs[i] == "unit")
                        {
                            unit = dataStrs[i + 2];
                        }
                        else if (dataStrs[i] == "target")
                        {
                            target = dataStrs[i + 2];
                        }
                    }
                    Console.WriteLine(datePrefix + "OnSeek " + unit + " " + target);

                    ((MainWindow)father).SetPlaySeek(index, unit, target);
                }
                else if (MemberServer.GetInstance().ServerEnable && _enableStatus && dataStr.StartsWith("OnSetVolume\r\n"))
                {
                    string[] dataStrs = dataStr.Split(new char[] { '\r', '\n' });

                    string sVol = "";
                    for (int i = 2; i < dataStrs.Length; i += 4)
                    {
                        if (dataStrs[i] == "vol")
                        {
                            sVol = dataStrs[i + 2];
                        }
                    }
                    Console.WriteLine(datePrefix + "OnSetVolume " + sVol);

                    // A missing or non-numeric vol makes int.Parse throw. The outer catch swallows
                    // it, so such a message changes nothing.
                    int currVolume = int.Parse(sVol);

                    // Level 0 is sent with the second argument false and any other level with it
                    // true. The level itself is passed either way.
                    if (currVolume == 0)
                    {
                        ((MainWindow)father).SetVlcVolumeByRemote(index, false, currVolume, true);
                    }
                    else
                    {
                        ((MainWindow)father).SetVlcVolumeByRemote(index, true, currVolume, true);
                    }
                }
                else if (MemberServer.GetInstance().ServerEnable && _enableStatus && dataStr.StartsWith("OnPlay\r\n"))
                {
                    // Play and pause set codes 1 and 2, the same codes UpnpRequestFunc maps back
                    // to PLAYING and PAUSED_PLAYBACK.
                    Console.WriteLine(datePrefix + "OnPlay");

                    ((MainWindow)father).SetVlcPlayStatus(index, 1);
                }
                else if (MemberServer.GetInstance().ServerEnable && _enableStatus && dataStr.StartsWith("OnPause\r\n"))
                {
                    Console.WriteLine(datePrefix + "OnPause");

                    ((MainWindow)father).SetVlcPlayStatus(index, 2);
                }
            }
            catch { }
        }

        /// <summary>
        /// Answers the query named in a. The reply is a run of "key CRLF value CRLF" pairs copied
        /// into a new COM task buffer, and the reply's length is returned. Unknown queries get an
        /// empty reply and return 0.
        /// </summary>
        public static int UpnpRequestFunc(IntPtr a, int b, out IntPtr outResultBuf)
        {
            string getMessage = Marshal.PtrToStringAnsi(a);
            Marshal.FreeCoTaskMem(a);

            string dataStr = "";
            if (getMessage == "OnGetTransportInfo")
            {
                string transportState = "NO_MEDIA_PRESENT";
                // Any code other than 1 or 2 reports STOPPED.
                int playStatus = ((MainWindow)father).GetPlayStatus(index);
                if (playStatus == 1)
                {
                    transportState = "PLAYING";
                }
                else if (playStatus == 2)
                {
                    transportState = "PAUSED_PLAYBACK";
                }
                else
                {
                    transportState = "STOPPED";
                }
                dataStr += "CurrentTransportState\r\n" + transportState + "\r\n";
                dataStr += "CurrentTransportStatus\r\nOK\r\n";
                dataStr += "CurrentSpeed\r\n1\r\n";
            }
            else if (getMessage == "OnGetPositionInfo")
            {
                // GetPlayTime is read as milliseconds. The hh format shows only the hours within a
                // day, so 90 minutes gives 01:30:00.
                TimeSpan currTimeSpan = TimeSpan.FromMilliseconds(((MainWindow)father).GetPlayTime(index));
                TimeSpan totalTimeSpan = ((MainWindow)father).GetPlayTotalTime(index);
                string currTimeStr = currTimeSpan.ToString(@"hh\:mm\:ss");
                dataStr += "Track\r\n1\r\n";
                dataStr += "TrackDuration\r\n" + totalTimeSpan.ToString(@"hh\:mm\:ss") + "\r\n";
                dataStr += "RelTime\r\n" + currTimeStr + "\r\n";
                dataStr += "AbsTime\r\n" + currTimeStr + "\r\n";
                dataStr += "RelCount\r\n2147483647\r\n";
                dataStr += "AbsCount\r\n2147483647\r\n";
            }
            if(getMessage == "OnGetVolume")
            {
                dataStr += "CurrentVolume\r\n" + ((MainWindow)father).GetVolume(index)+ "\r\n";
            }

            // The character count serves as the byte count for both allocation and copy, so the
            // reply must be single-byte text under Encoding.Default.
            int dataSize = dataStr.Length;
            outResultBuf = Marshal.AllocCoTaskMem(dataSize); //分配成功后，调用者UPNP SDK 负责释放
            byte[] dataBuf = Encoding.Default.GetBytes(dataStr);
            Marshal.Copy(dataBuf, 0, outResultBuf, dataSize);

            return dataSize;
        }

        private static void DoWork()
        {
            // Callbacks are registered before StartUPnp so the native side has them from its first
            // event.
            callBackPrintFunc = new CallBackPrintFunc(LogPrintFunc);
            callBackRecvUPnpFunc = new CallBackRecvUPnpFunc(RecvUPnpFunc);
            callBackUpnpRequestFunc = new CallBackUpnpRequestFunc(UpnpRequestFunc);

            SetCallBackPrint(callBackPrintFunc);
            SetCallBackRecvUPnp(callBackRecvUPnpFunc);
            SetCallBackUpnpRequest(callBackUpnpRequestFunc);

            // Name and UUID are copied as UTF-8, without a terminating zero, into 100-byte
            // buffers. The explicit lengths mark their ends, so each must fit in 100 bytes.
            byte[] nameBytes = System.Text.Encoding.UTF8.GetBytes(name);
            byte[] uuidBytes = System.Text.Encoding.UTF8.GetBytes(uuidData);
            IntPtr nameIntPtr = Marshal.AllocCoTaskMem(100);
            Marshal.Copy(nameBytes, 0, nameIntPtr, nameBytes.Length);
            IntPtr uuidIntPtr = Marshal.AllocCoTaskMem(100);
            Marshal.Copy(uuidBytes, 0, uuidIntPtr, uuidBytes.Length);

            StartUPnp(0, nameIntPtr, nameBytes.Length, uuidIntPtr, uuidBytes.Length);

            // Both buffers are freed as soon as StartUPnp returns, so the native side must copy
            // name and UUID during that call.
            Marshal.FreeCoTaskMem(nameIntPtr);
            Marshal.FreeCoTaskMem(uuidIntPtr);
        }
    }
}
