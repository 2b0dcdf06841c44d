/*
 * Wraps a native ffmpeg-based library that pulls a stream from one URI and pushes it to another,
 * through two fixed relay slots, 0 and 1. InitServer must run first: it creates both slot objects,
 * starts the library with delay settings and registers the status callback, and GetInstance throws
 * before then. Each slot starts, stops and exits its relay on a new thread, while the delay,
 * status and position calls go straight to the library. The status callback updates each slot's
 * start and clear flags and forwards playback changes to the MainWindow given to InitServer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace PeldaVio
{
	class PushServer
	{
		/// <summary>
		/// The delegate must be marshalled with the same StdCall convention as the imports;
		/// otherwise, on x86, native caller and managed callee would disagree about who cleans the
		/// stack.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate void CallBackNotifyPlayStatusFunc(int index, int status, int param1, int param2);
		/// <summary>
		/// Kept in a static field so the garbage collector cannot reclaim the delegate while the
		/// library still holds its function pointer; a delegate held only in a local variable could
		/// be collected after registration.
		/// </summary>
		private static CallBackNotifyPlayStatusFunc callBackNotifyPlayStatusFunc = null;

		[DllImport("ffmpeg_peldavio.dll", EntryPoint = "setCallBackNotifyPlayStatus", CallingConvention = CallingConvention.StdCall)]
		public static extern int setCallBackNotifyPlayStatus(CallBackNotifyPlayStatusFunc callback);

		[DllImport("ffmpeg_peldavio.dll", EntryPoint = "init_ffmpeg", CallingConvention = CallingConvention.StdCall)]
		public static extern int init_ffmpeg( int maxDelaySecond, int setWaitTime10ms, int setMaxSortTime10ms);

		[DllImport("ffmpeg_peldavio.dll", EntryPoint = "set_delay_100ms", CallingConvention = CallingConvention.StdCall)]
		public static extern int set_delay_100ms( int index, int count);

		[DllImport("ffmpeg_peldavio.dll", EntryPoint = "start_ffmpeg", CallingConvention = CallingConvention.StdCall)]
		public static extern int start_ffmpeg( int index, IntPtr input_uri, int input_uri_len, IntPtr output_uri, int output_uri_len);

		[DllImport("ffmpeg_peldavio.dll", EntryPoint = "stop_and_clear_ffmpeg", CallingConvention = CallingConvention.StdCall)]
		public static extern int stop_and_clear_ffmpeg( int index);

		[DllImport("ffmpeg_peldavio.dll", EntryPoint = "exit_program", CallingConvention = CallingConvention.StdCall)]
		public static extern int exit_program( int index);

		[DllImport("ffmpeg_peldavio.dll", EntryPoint = "set_play_status", CallingConvention = CallingConvention.StdCall)]
		public static extern int set_play_status( int index, int status);

		[DllImport("ffmpeg_peldavio.dll", EntryPoint = "get_run_time", CallingConvention = CallingConvention.StdCall)]
		public static extern long get_run_time();

		/// <summary>
		/// All results come back through the out parameters for the given slot; GetNowPlayInfo
		/// discards the int return value.
		/// </summary>
		[DllImport("ffmpeg_peldavio.dll", EntryPoint = "get_now_play_info", CallingConvention = CallingConvention.StdCall)]
		public static extern int get_now_play_info(int index, out int outDelay10Ms, out int playStatus, out long playDts, out long playPts, out int baseNum, out int baseDen, out long startDts, out long startTick);


		/// <summary>
		/// Exactly two slots, filled by InitServer; the array index equals each slot's initial
		/// _index.
		/// </summary>
		private static PushServer[] instance;

		/// <summary>
		/// Throws NullReferenceException before InitServer has run, and IndexOutOfRangeException
		/// for any index other than 0 or 1.
		/// </summary>
		public static PushServer GetInstance(int index)
		{
			return PushServer.instance[index];
		}

		/// <summary>
		/// The callback casts this window to MainWindow, so a window of any other type fails with
		/// InvalidCastException on the first status event it handles.
		/// </summary>
		private static System.Windows.Window father;

		private int _index;
		public int Index
		{
			get
			{
				return this._index;
			}
		}

		/// <summary>
		/// Set true by status 220 and false by status 500 from the native callback; nothing else in
		/// this class writes it.
		/// </summary>
		private bool _startFlag = false;
		public bool StartFlag
		{
			get
			{
				return this._startFlag;
			}
		}

		/// <summary>
		/// Starts true and is set true again by status 500; this class never sets it false.
		/// </summary>
		private bool _clearFlag = true;
		public bool ClearFlag
		{
			get
			{
				return this._clearFlag;
			}
		}
		
		string pullUri;
		private string PullUri
		{
			get { return pullUri; }
			set { pullUri = value; }
		}

		string pushUri;
		private string PushUri
		{
			get { return pushUri; }
			set { pushUri = value; }
		}

		string playUri;
		/// <summary>
		/// Never passed to the library; it is only handed back to MainWindow's panel in the status
		/// 300 and 310 events.
		/// </summary>
		private string PlayUri
		{
			get { return playUri; }
			set { playUri = value; }
		}

		private PushServer()
		{ }

		public static void InitServer(System.Windows.Window form)
		{
			PushServer.instance = new PushServer[2];
			PushServer.instance[0] = new PushServer();
			PushServer.instance[0]._index = 0;

			PushServer.instance[1] = new PushServer();
			PushServer.instance[1]._index = 1;

			father = form;
			// The library is initialized before the callback is registered. MainWindow.MaxDelay1s
			// fills the maximum-delay argument, and 300 and 250 fill the wait-time and sort-time
			// arguments.
			init_ffmpeg(MainWindow.MaxDelay1s, 300, 250);                               // 初始化定时器延时时间
			callBackNotifyPlayStatusFunc = new CallBackNotifyPlayStatusFunc(NotifyPlayStatusFunc);
			setCallBackNotifyPlayStatus(callBackNotifyPlayStatusFunc);
		}


		/// <summary>
		/// Runs on whichever thread the library calls it from, so the MainWindow calls below are
		/// made from that thread.
		/// </summary>
		public static void NotifyPlayStatusFunc(int index,int status, int param1, int param2)
		{
			Console.WriteLine("index=" + index + ",status=" + status + ",param1=" + param1 + ",param2=" + param2);

			// Status 220 marks the slot as started and asks the window to start the member ad for
			// that slot.
			if(status==220)
			{
				GetInstance(index)._startFlag = true;

				MainWindow mainWindow = (MainWindow)father;
				mainWindow.startMemberAd(index);
			}
			else if (status == 300)
			{
				MainWindow mainWindow = (MainWindow)father;

				// Status 300 first sets the slot's play status to 30, then changes its panel to
				// state 1 with the counts below.
				mainWindow.SetVlcPlayStatus(index, 30);

				// Both counts come from param1 by integer division: 3500 gives showCount 35 and
				// count (3500 - 500) / 100 = 30; 3599 gives the same two values.
				int showCount = param1 / 100;
				int count = (param1 - 500) / 100;
				Dictionary<string, object> param = new Dictionary<string, object>();
				param["showCount"] = showCount;
				param["count"] = count;
				param["uri"] = GetInstance(index).PlayUri;
				param["father"] = father;
				param["status"] = status;
				mainWindow.ChangeVlcPanel(index, 1, param);
			}
			else if(status == 310)
			{
				// Status 310 repeats the status 300 panel change only when param1 is above 3000;
				// for example, 3200 gives showCount 32 and count 27. At 3000 or below, the panel
				// changes to state -1 with no parameters.
				MainWindow mainWindow = (MainWindow)father;
				//播放正常
				if(param1 > 3000)
				{
					//播放过程中有错误，重新检测
					int showCount = param1 / 100;
					int count = (param1 - 500) / 100;
					Dictionary<string, object> param = new Dictionary<string, object>();
					param["showCount"] = showCount;
					param["count"] = count;
					param["uri"] = GetInstance(index).PlayUri;
					param["father"] = father;
					param["status"] = status;
					mainWindow.ChangeVlcPanel(index, 1, param);
				}
				else
				{
					mainWindow.ChangeVlcPanel(index, -1, null);
				}
			}
			else if(status == 500)
			{
				// Status 500 resets the slot, so StartFlag reads false and ClearFlag reads true.
				GetInstance(index)._startFlag = false;
				GetInstance(index)._clearFlag = true;
			}
		}


		/// <summary>
		/// Replaces this slot's index with the argument, so the index passed decides which native
		/// slot this object drives from then on. The start runs on a new foreground thread, so the
		/// caller does not wait through the retries in StartWork.
		/// </summary>
		public void StartServer(int index, string pullUri, string pushUri, string playUri)
		{
			this._index = index;
			this.PullUri = pullUri;
			this.PushUri = pushUri;
			this.PlayUri = playUri;

			System.Threading.ThreadStart start = () => StartWork(this.Index, pullUri, pushUri);
			threadStartHandle = new System.Threading.Thread(start);
			threadStartHandle.Start();
		}

		public void SetDelay100Ms(int delay100Ms)
		{
			set_delay_100ms(this.Index, delay100Ms);
		}

		public void SetPlayStatus(int status)
		{
			set_play_status(this.Index, status);
		}

		/// <summary>
		/// Returns at once and runs the stop on a new thread kept in threadStopHandle; SyncStop is
		/// the blocking form.
		/// </summary>
		public void Stop()
		{
			System.Threading.ThreadStart stop = () => StopWork(this.Index);

			threadStopHandle = new System.Threading.Thread(stop);
			threadStopHandle.Start();
		}

		public void SyncStop()
		{
			StopWork(this.Index);
		}

		/// <summary>
		/// A single clock for the whole library, not for one slot; VideoTaskServer treats its value
		/// as milliseconds.
		/// </summary>
		public static long GetRunTime()
		{
			return get_run_time();
		}

		public void GetNowPlayInfo(out int outDelay10Ms, out int playStatus, out long playDts, out long playPts, out int baseNum, out int baseDen, out long startDts, out long startTick)
		{
			get_now_play_info(this.Index, out outDelay10Ms, out playStatus, out playDts, out playPts, out baseNum, out baseDen, out startDts, out startTick);
		}

		/// <summary>
		/// Also swallows a DllNotFoundException or EntryPointNotFoundException, so a stop that
		/// cannot reach the library is silent.
		/// </summary>
		private static void StopWork(int index)
		{
			try
			{
				stop_and_clear_ffmpeg(index);
			}
			catch
			{   }
		}


		/// <summary>
		/// Each Start, Stop or Exit call replaces the matching handle without waiting for the
		/// previous thread.
		/// </summary>
		public System.Threading.Thread threadStartHandle;
		public System.Threading.Thread threadStopHandle;
		public System.Threading.Thread threadExitHandle;

		public void Exit()
		{
			System.Threading.ThreadStart exit = () => ExitWork(this.Index);

			threadExitHandle = new System.Threading.Thread(exit);
			threadExitHandle.Start();
		}

		private static void ExitWork(int index)
		{
			try
			{
				exit_program(index);
			}
			catch
			{}
		}

		/// <summary>
		/// Copies both URIs as UTF-8 bytes into unmanaged memory and passes explicit lengths, so no
		/// terminating zero byte is written. A result of 0 from the first start leads to a stop and
		/// clear of the slot. Start is then called again every 100 ms while it returns 2, at most
		/// 50 times (about 5 s), and the loop ends on any other result.
		/// </summary>
		private static void StartWork(int index, string pullUri, string pushUri)
		{
			byte[] pullUrlBytes = System.Text.Encoding.UTF8.GetBytes(pullUri);
			byte[] pushUrlBytes = System.Text.Encoding.UTF8.GetBytes(pushUri);
			IntPtr pullPtr = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(pullUrlBytes.Length);
			System.Runtime.InteropServices.Marshal.Copy(pullUrlBytes, 0, pullPtr, pullUrlBytes.Length);
			IntPtr pushPtr = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(pushUrlBytes.Length);
			System.Runtime.InteropServices.Marshal.Copy(pushUrlBytes, 0, pushPtr, pushUrlBytes.Length);
			int nRet = start_ffmpeg(index, pullPtr, pullUrlBytes.Length, pushPtr, pushUrlBytes.Length);
			if (nRet == 0)
			{
				stop_and_clear_ffmpeg(index);
			}
			for (int i = 0; i < 50; i++)
			{
				System.Threading.Thread.Sleep(100);
				nRet = start_ffmpeg(index, pullPtr, pullUrlBytes.Length, pushPtr, pushUrlBytes.Length);
				if (nRet != 2)
					break;
			}
			// Both buffers are freed after the last start call, whatever its result.
			System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pullPtr);
			System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pushPtr);
		}
	}
}
