/*
 * Runs a UPnP media renderer through the native MediaRenderer3 library and turns its
 * SetAVTransportURI notifications into events. StartThread registers three callbacks and starts
 * the renderer on a worker thread; the library then calls back with log text, received actions and
 * state queries. Received URIs and their XML metadata are stored in the slot chosen by SetStep and
 * raised through UPnpHotServerHandler. The static callbacks reach the object through the instance
 * field, which the latest constructor sets, so only one server receives events at a time.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.Xml;

namespace PeldaVio
{
    class UPnpHotServer
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CallBackPrintFunc(IntPtr a, int b);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CallBackRecvUPnpFunc(IntPtr a, int b);
        /// <summary>
        /// Returns the byte length of a reply buffer that the callback allocates with
        /// AllocCoTaskMem and hands back through resultBuf.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int CallBackUpnpRequestFunc(IntPtr a, int b, out IntPtr resultBuf);

        [DllImport("MediaRenderer3.dll", EntryPoint = "StartUPnp", CallingConvention = CallingConvention.StdCall)]
        public static extern int StartUPnp(int port, IntPtr nameData, int nameSize, IntPtr uuidData, int uuidSize);
        [DllImport("MediaRenderer3.dll", EntryPoint = "StopUPnp", CallingConvention = CallingConvention.StdCall)]
        public static extern int StopUPnp(int arg);
        [DllImport("MediaRenderer3.dll", EntryPoint = "SetCallBackPrint", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetCallBackPrint(CallBackPrintFunc callback);
        [DllImport("MediaRenderer3.dll", EntryPoint = "SetCallBackRecvUPnp", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetCallBackRecvUPnp(CallBackRecvUPnpFunc callback);
        [DllImport("MediaRenderer3.dll", EntryPoint = "SetCallBackUpnpRequest", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetCallBackUpnpRequest(CallBackUpnpRequestFunc callback);

        public delegate void UPnpHotServerEventHandler(object sender, UPnpHotServerEventArgs e);
        public event UPnpHotServerEventHandler UPnpHotServerHandler;
        
        /// <summary>
        /// Set by the constructor and read by the static callbacks, so constructing a second server
        /// sends all native events to the newer one.
        /// </summary>
        private static UPnpHotServer instance = null;
        /// <summary>
        /// Static, so EnableStatus is shared by every instance; while false, received URIs are
        /// ignored.
        /// </summary>
        private static Boolean _enableStatus = true;
        private Thread thread = null;
        private Thread stopThread = null;
        private System.Windows.Window father;
        private string name;
        private int upnpStatus = 0;
        /// <summary>
        /// Index into the two-slot playUri and playUriMeta arrays, so it must be 0 or 1. Any other
        /// value makes the store throw, and the outer catch drops the message.
        /// </summary>
        private int step = 0;
        public string[] playUri;
        private string[] playUriMeta;
        /// <summary>
        /// Static fields keep the delegates given to native code from being garbage-collected while
        /// the library may still call them.
        /// </summary>
        private static CallBackPrintFunc callBackPrintFunc = null;
        private static CallBackRecvUPnpFunc callBackRecvUPnpFunc = null;
        private static CallBackUpnpRequestFunc callBackUpnpRequestFunc = null;
        /// <summary>
        /// The same UUID is passed to StartUPnp on every start.
        /// </summary>
        private string uuidData = "e6572b52-f3c6-2d92-2fb8-b757f2537e53";

        public bool EnableStatus
        {
            get
            {
                return UPnpHotServer._enableStatus;
            }
            set
            {
                UPnpHotServer._enableStatus = value;
            }
        }

        public UPnpHotServer(System.Windows.Window form, string name)
        {
            father = form;
            this.name = name;
            playUri = new string[2];
            playUriMeta = new string[2];
            instance = this;
        }

        /// <summary>
        /// Runs DoInstanceWork on a new thread through the static instance field, so a constructor
        /// must have run first.
        /// </summary>
        public void StartThread()
        {
            thread = new Thread(new ThreadStart(DoWork));
            thread.Start();
        }

        public void SetStep(int step)
        {
            this.step = step;
        }

        public void Stop()
        {
            // StopUPnp runs on its own thread, so Stop returns without waiting for the library to
            // shut down.
            stopThread = new Thread(new ThreadStart(DoStop));
            stopThread.Start();
        }

        private static void DoStop()
        {
            StopUPnp(-1);
        }

        /// <summary>
        /// Copies the ANSI text the library allocated, then frees it; the length argument is not
        /// used.
        /// </summary>
        public static void LogPrintFunc(IntPtr a, int b)
        {
            string str = Marshal.PtrToStringAnsi(a);
            Marshal.FreeCoTaskMem(a);
            DateTime dt = DateTime.Now;
            string dtstr = dt.ToString("yyyy-MM-dd HH:mm:ss.fff  ");
            System.Console.WriteLine(dtstr + str);
        }
        /// <summary>
        /// Static entry point for native code; forwards to whichever object the constructor last
        /// stored in instance.
        /// </summary>
        public static void RecvUPnpFunc(IntPtr a, int b)
        {
            instance.DoRecvUPnpFunc(a, b);
        }

        private void DoRecvUPnpFunc(IntPtr a, int b)
        {
            DateTime dt = DateTime.Now;
            string dtstr = dt.ToString("yyyy-MM-dd HH:mm:ss.fff  ");
            // The extra trailing zero byte keeps the buffer terminated even though the native
            // buffer is not assumed to be; only the b message bytes are decoded.
            byte[] bs = new byte[b + 1];
            bs[b] = 0;
            Marshal.Copy(a, bs, 0, b);
            Marshal.FreeCoTaskMem(a);
            string str = System.Text.Encoding.UTF8.GetString(bs, 0, b);
            System.Console.WriteLine("\n\n" + str + "\n\n");
            try
            {
                if ((MemberServer.GetInstance().ServerEnable) && (_enableStatus) && str.StartsWith("OnSetAVTransportURI\r\n"))
                {
                    string[] strs = str.Split(new char[] { '\r', '\n' });
                    string uri = "";
                    string meta = "";
                    // Keys sit at indices 2, 6, 10 and so on, each with its value two elements
                    // later, which is why the step is 4.
                    for (int i = 2; i < strs.Length; i += 4)
                    {
                        if (strs[i] == "uri")
                        {
                            uri = strs[i + 2];
                        }
                        else if (strs[i] == "meta")
                        {
                            // Offset of the meta value in the raw string is the first four tokens
                            // plus 2 for each "\r\n". Tracing the example gives 19+2+3+2+8+2+4+2 =
                            // 42. Taking Substring instead of a split element keeps any line
                            // breaks inside the XML. The offset matches only when meta directly
                            // follows uri.
                            int len = 0;
                            for (int k = 0; k < 8; k++)
                            {
                                if (k % 2 == 1)
                                {
                                    len += 2;
                                }
                                else
                                {
                                    len += strs[k].Length;
                                }
                            }
                            meta = str.Substring(len);
                            break;
                        }
                    }
                    System.Console.WriteLine(dtstr + uri);
                    System.Console.WriteLine(dtstr + meta);

                    Boolean hasTitle = false;
                    string title = "";
                    if (meta != "")
                    {
                        try
                        {
                            XmlDocument xml = new XmlDocument();
                            // Null resolver means no external DTDs or entities are fetched while
                            // parsing.
                            xml.XmlResolver = null;
                            xml.LoadXml(meta);
                            XmlNode rootNode = xml.DocumentElement;
                            // Looks only at children and grandchildren of the root. A later title
                            // at that depth overwrites an earlier one, and malformed XML leaves
                            // title empty.
                            foreach (XmlNode node in rootNode)
                            {
                                foreach (XmlNode subNode in node)
                                {
                                    System.Console.WriteLine(subNode.LocalName + "=" + subNode.InnerText);
                                    if (subNode.LocalName == "title")
                                    {
                                        hasTitle = true;
                                        title = subNode.InnerText;
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }

                    // Stores the pair in the slot chosen by the last SetStep call, replacing what
                    // was there.
                    playUri[this.step] = uri;
                    playUriMeta[this.step] = meta;
                    // Raised synchronously on the thread the library calls back on, not on the
                    // window's thread.
                    if (UPnpHotServerHandler != null)
                    {
                        UPnpHotServerHandler(this, new UPnpHotServerEventArgs(this.step, uri));
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Answers the two state queries with fixed key/value lines, each line ending in "\r\n".
        /// Any other message gets an empty reply and a zero-length buffer.
        /// </summary>
        public static int UpnpRequestFunc(IntPtr a, int b, out IntPtr outResultBuf)
        {
            string getMessage = Marshal.PtrToStringAnsi(a);
            Marshal.FreeCoTaskMem(a);
            string ret = "";
            if (getMessage == "OnGetTransportInfo")
            {
                ret += "CurrentTransportState\r\n" + "PLAYING" + "\r\n";
                ret += "CurrentTransportStatus\r\n" + "OK" + "\r\n";
                ret += "CurrentSpeed\r\n" + "1" + "\r\n";
            }
            else if (getMessage == "OnGetPositionInfo")
            {
                ret += "Track\r\n" + "1" + "\r\n";
                ret += "TrackDuration\r\n" + "00:00:00" + "\r\n";
                ret += "RelTime\r\n" + "00:00:00" + "\r\n";
                ret += "AbsTime\r\n" + "00:00:00" + "\r\n";
                ret += "RelCount\r\n" + "2147483647" + "\r\n";
                ret += "AbsCount\r\n" + "2147483647" + "\r\n";
            }
            // Character count equals byte count only while every character is single-byte in the
            // Default encoding, which holds for these ASCII literals. The buffer carries no
            // terminator; the return value gives its length.
            int outBufSize = ret.Length;
            outResultBuf = Marshal.AllocCoTaskMem(outBufSize);
            byte[] retBytes = System.Text.Encoding.Default.GetBytes(ret);
            Marshal.Copy(retBytes, 0, outResultBuf, outBufSize);
            return outBufSize;
        }

        private static void DoWork()
        {
            instance.DoInstanceWork();
        }

        private void DoInstanceWork()
        {
            // Callbacks are registered before StartUPnp so no event arrives without a handler.
            callBackPrintFunc = LogPrintFunc;
            callBackRecvUPnpFunc = RecvUPnpFunc;
            callBackUpnpRequestFunc = UpnpRequestFunc;
            SetCallBackPrint(callBackPrintFunc);
            SetCallBackRecvUPnp(callBackRecvUPnpFunc);
            SetCallBackUpnpRequest(callBackUpnpRequestFunc);

            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            byte[] uuidBytes = Encoding.UTF8.GetBytes(uuidData);
            // Buffers are at least 100 bytes but carry no terminator; the real lengths are passed
            // separately. They are freed as soon as StartUPnp returns.
            IntPtr nameIntPtr = Marshal.AllocCoTaskMem(Math.Max(100, nameBytes.Length));
            Marshal.Copy(nameBytes, 0, nameIntPtr, nameBytes.Length);
            IntPtr uuidIntPtr = Marshal.AllocCoTaskMem(Math.Max(100, uuidBytes.Length));
            Marshal.Copy(uuidBytes, 0, uuidIntPtr, uuidBytes.Length);
            
            StartUPnp(0, nameIntPtr, nameBytes.Length, uuidIntPtr, uuidBytes.Length);

            Marshal.FreeCoTaskMem(nameIntPtr);
            Marshal.FreeCoTaskMem(uuidIntPtr);
        }


    }
    /// <summary>
    /// Carries the slot index and URI of one received SetAVTransportURI to event handlers.
    /// </summary>
    public class UPnpHotServerEventArgs : EventArgs
    {
        private int step;
        private string uri;
        public UPnpHotServerEventArgs(int step, string uri)
        {
            this.Step = step;
            this.Uri = uri;
        }
        public int Step
        {
            get
            {
                return step;
            }
            set
            {
                step = value;
            }
        }
        public string Uri
        {
            get
            {
                return uri;
            }
            set
            {
                uri = value;
            }
        }
    }
}
