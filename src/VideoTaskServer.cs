/*
 * Aligns the two relay slots with a recorded reference position and then applies the measured
 * offset as a per-slot delay. The constructor restarts, on thread-pool threads, each side whose
 * status is not 1, and creates two dispatcher timers; StartServer begins the work. A 100 ms query
 * tick reads each slot's live position from PushServer, checks it against a window around where
 * that side should be now, and on a match sends the offset difference to one side. A 500 ms tick
 * then waits for the library to report that delay and copies it into MainWindow's delay state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading;

namespace PeldaVio
{
	class VideoTaskServer
	{
		Window father;
		/// <summary>
		/// Paired with readDataTick, so a later library clock value can be turned back into
		/// wall-clock time.
		/// </summary>
		DateTime readDataTime;
		/// <summary>
		/// The moment at which playDts describes the expected positions; elapsed time is measured
		/// from here.
		/// </summary>
		DateTime recordTime;
		long readDataTick;
		long startTick;
		DispatcherTimer queryFFmpegTimer;
		DispatcherTimer setDelayFFmpegTimer;
		/// <summary>
		/// The status passed in for each side. A value of 1 means the side is not restarted here,
		/// and if either side is 1 the query tick uses only the straight matching path.
		/// </summary>
		int[] uriStatus;
		/// <summary>
		/// Becomes 1 when a side can be queried: at once for status 1, otherwise when its
		/// thread-pool restart has finished.
		/// </summary>
		int[] canQueryFlag;

		int queryCount = 0;
		int setCount = 0;
		/// <summary>
		/// Chosen delay per side in 100 ms units. When first chosen, at most one side is nonzero;
		/// the set-delay tick confirms it or replaces it with the reported values.
		/// </summary>
		int[] setDelayValue;

		/// <summary>
		/// Extra expected delay per side, in 10 ms units, added to the elapsed time when each match
		/// window is built.
		/// </summary>
		public int[] delay10Ms;

		/// <summary>
		/// Expected dts per side at recordTime, counted in time-base units of baseNum/baseDen
		/// seconds. Every query tick reads these values together with the time bases.
		/// </summary>
		public long[] playDts;
		public int[] baseNum;
		public int[] baseDen;

		public VideoTaskServer(Window father, DateTime readDataTime, long readDataTick, 
			DateTime recordTime,
			String leftUri, int uriStatusLeft, 
			String rightUri, int uriStatusRight)
		{
			this.father = father;
			this.readDataTime = readDataTime;
			this.recordTime = recordTime;
			this.readDataTick = readDataTick;
			this.delay10Ms = new int[2];
			this.playDts = new long[2];
			this.baseNum = new int[2];
			this.baseDen = new int[2];

			this.uriStatus = new int[2];
			this.canQueryFlag = new int[2];

			this.startTick = PushServer.GetRunTime();
			this.setDelayValue = new int[2];

			this.uriStatus[0] = uriStatusLeft;
			this.uriStatus[1] = uriStatusRight;
			//创建保证同时开始
			if (uriStatusLeft != 1)
			{
				// Until its restart finishes, the query tick treats this side as still starting.
				// Stopping synchronously first means StartDelayPlay runs only after
				// stop_and_clear_ffmpeg has returned.
				canQueryFlag[0] = 0;
				Console.WriteLine("play 1");

				MainWindow mainWindow = (MainWindow)father;
				mainWindow.vlcUri[0] = leftUri;
				WaitCallback work = o =>
				{
					PushServer.GetInstance(0).SyncStop();
					mainWindow.StartDelayPlay(0);
					this.canQueryFlag[0] = 1;
				};
				ThreadPool.QueueUserWorkItem(work);
			}
			else
				canQueryFlag[0] = 1;

			if (uriStatusRight != 1)
			{
				canQueryFlag[1] = 0;
				Console.WriteLine("play 2");
				MainWindow mainWindow = (MainWindow)father;
				mainWindow.vlcUri[1] = rightUri;
				WaitCallback work = o =>
				{
					PushServer.GetInstance(1).SyncStop();
					mainWindow.StartDelayPlay(1);
					this.canQueryFlag[1] = 1;
				};
				ThreadPool.QueueUserWorkItem(work);
			}
			else
				canQueryFlag[1] = 1;

			// DispatcherTimer ticks on the dispatcher of the thread that builds this object, so
			// the window calls in both tick handlers run there. Only this timer is started by
			// StartServer; the set-delay timer is started by a query tick.
			queryFFmpegTimer = new DispatcherTimer();
			queryFFmpegTimer.Tick += new EventHandler(queryFFmpegTimeout);
			queryFFmpegTimer.Interval = TimeSpan.FromMilliseconds(100);

			setDelayFFmpegTimer = new DispatcherTimer();
			setDelayFFmpegTimer.Tick += new EventHandler(setDelayFFmpegTimeout);
			setDelayFFmpegTimer.Interval = TimeSpan.FromMilliseconds(500);
		}



		public void StartServer()
		{
			queryFFmpegTimer.Start();
		}


		private void queryFFmpegTimeout(object sender, EventArgs e)
		{
			// Sides still starting use up the same 80 ticks of 100 ms, about 8 s, before the
			// address error is shown; such a tick is counted here only, not again below.
			if (canQueryFlag[0] != 1 || canQueryFlag[1] != 1)
			{
				queryCount++;
				if (queryCount >= 80)
				{
					queryFFmpegTimer.Stop();
					queryError();
					return;
				}
			}

			long nowTick = PushServer.GetRunTime();
			bool setDelayFlag = false;
			// Turns the library clock back into wall-clock time. For example, readDataTick 1000
			// and nowTick 4500 give readDataTime plus 3500 ms; subtracting recordTime then gives
			// the elapsed time in ms.
			DateTime readData = this.readDataTime.AddMilliseconds(nowTick - this.readDataTick);
			TimeSpan timeSpan = readData.Subtract(this.recordTime);
			long timeSpanMs = (long)timeSpan.TotalMilliseconds;
			
			long[] begin_dts = new long[2];
			long[] over_dts = new long[2];

			// Builds a window from 120000 ms before to 120000 ms after where each side should be
			// now, converted from ms to time-base units by den / (num * 1000). Example: time base
			// 1/90000, playDts 0, timeSpanMs 10000 and delay10Ms 50 (500 ms) give begin = (10500 -
			// 120000) * 90 = -9855000 and over = (10500 + 120000) * 90 = 11745000.
			begin_dts[0] = playDts[0] + (long)(((timeSpanMs + delay10Ms[0] * 10 - 120000)) * (double)baseDen[0] / (baseNum[0] * 1000));
			over_dts[0] = playDts[0] + (long)(((timeSpanMs + delay10Ms[0] * 10 + 120000)) * (double)baseDen[0] / (baseNum[0] * 1000));
			begin_dts[1] = playDts[1] + (long)(((timeSpanMs + delay10Ms[1] * 10 - 120000)) * (double)baseDen[1] / (baseNum[1] * 1000));
			over_dts[1] = playDts[1] + (long)(((timeSpanMs + delay10Ms[1] * 10 + 120000)) * (double)baseDen[1] / (baseNum[1] * 1000));




			int left_out_delay10ms;
			int left_play_status;
			long left_playDts;
			long left_play_pts;
			int left_base_num;
			int left_base_den;
			long left_start_dts;
			long left_start_tick;
			PushServer.GetInstance(0).GetNowPlayInfo(
				out left_out_delay10ms,
				out left_play_status,
				out left_playDts,
				out left_play_pts,
				out left_base_num,
				out left_base_den,
				out left_start_dts,
				out left_start_tick);

			int right_out_delay10ms;
			int right_play_status;
			long right_playDts;
			long right_play_pts;
			int right_base_num;
			int right_base_den;
			long right_start_dts;
			long right_start_tick;
			PushServer.GetInstance(1).GetNowPlayInfo(
				out right_out_delay10ms,
				out right_play_status,
				out right_playDts,
				out right_play_pts,
				out right_base_num,
				out right_base_den,
				out right_start_dts,
				out right_start_tick);


			// -1 marks a side whose position cannot be computed. Otherwise the position is
			// projected from the library's start point: start_dts 900000, start_tick 2000, nowTick
			// 3000 and time base 1/90000 give 900000 + 1000 * 90 = 990000.
			long nowLeftDts = -1;
			long nowRightDts = -1;
			if (left_play_status == 1 && left_start_dts > 0 && left_start_tick > 0 && left_base_num > 0 && left_base_den > 0)
			{
				nowLeftDts = left_start_dts + (long)((double)(nowTick - left_start_tick)*left_base_den/(left_base_num*1000));
			}
			if (right_play_status == 1 && right_start_dts > 0 && right_start_tick > 0 && right_base_num > 0 && right_base_den > 0)
			{
				nowRightDts = right_start_dts + (long)((double)(nowTick - right_start_tick)*right_base_den/(right_base_num*1000));
			}
			// If either side kept its stream (status 1), each live stream is matched only against
			// its own side. Otherwise a swapped match is also tried below.
			if (uriStatus[0] == 1 || uriStatus[1] == 1)
			{
				// A match needs both sides playing with the expected time bases, and each
				// projected position strictly inside its own window.
				if(left_play_status == 1 && right_play_status == 1 && 
					left_base_num == this.baseNum[0] && right_base_num ==  this.baseNum[1] &&
					left_base_den == this.baseDen[0] && right_base_den == this.baseDen[1] &&
					nowLeftDts > begin_dts[0] && nowLeftDts < over_dts[0] &&
					nowRightDts > begin_dts[1] && nowRightDts < over_dts[1])
				{
					long[] delay = new long[2];
					// Offset in ms by which each reported dts is past its expected dts; for
					// example, a difference of 450000 at 1/90000 gives 5000 ms.
					delay[0] = (long)((left_playDts - playDts[0])*1000.0*left_base_num/left_base_den);
					delay[1] = (long)((right_playDts - playDts[1])*1000.0*right_base_num/right_base_den);

					// The side whose offset, minus its start tick, is larger gets the difference
					// in 100 ms units, and the other side gets 0. Example: 5000 - 1000 = 4000
					// against 3000 - 1500 = 1500 gives setDelayValue[0] = (4000 - 1500) / 100 = 25
					// and setDelayValue[1] = 0; integer division drops any remainder below 100 ms.
					if(delay[0] - left_start_tick >= delay[1] - right_start_tick)
					{
						this.setDelayValue[0] = (int)((delay[0]-left_start_tick - delay[1] + right_start_tick)/100);
						this.setDelayValue[1] = 0;
						PushServer.GetInstance(0).SetDelay100Ms(this.setDelayValue[0]);
						PushServer.GetInstance(1).SetDelay100Ms(this.setDelayValue[1]);
					}
					else
					{
						this.setDelayValue[1] = (int)((delay[1] - right_start_tick - delay[0] + left_start_tick) / 100);
						this.setDelayValue[0] = 0;
						PushServer.GetInstance(0).SetDelay100Ms(this.setDelayValue[0]);
						PushServer.GetInstance(1).SetDelay100Ms(this.setDelayValue[1]);
					}
					Console.WriteLine("delayTime= " + this.setDelayValue[0] + " , " + this.setDelayValue[1]);

					// Any match stops the query timer. Only a nonzero delay starts the
					// confirmation timer, and the return then skips the failure count below.
					queryFFmpegTimer.Stop();
					if (this.setDelayValue[0] != 0 || this.setDelayValue[1] != 0)
					{
						setDelayFlag = true;
						setDelayFFmpegTimer.Start();
						return;
					}
				}
			}
			else
			{
				// When neither side kept its stream, the streams may be on opposite slots. The
				// crossed test compares the left stream with side 1's expected values and the
				// right stream with side 0's, and the matching reference dts is then used for each
				// live stream.
				bool getBeginDtsFlag = false;
				long[] getBeginDts = new long[2];
				if (left_play_status == 1 && right_play_status == 1 &&
					left_base_num == this.baseNum[0] && right_base_num == this.baseNum[1] &&
					left_base_den == this.baseDen[0] && right_base_den == this.baseDen[1] &&
					nowLeftDts > begin_dts[0] && nowLeftDts < over_dts[0] &&
					nowRightDts > begin_dts[1] && nowRightDts < over_dts[1])
				{
					getBeginDtsFlag = true;
					getBeginDts[0] = this.playDts[0];
					getBeginDts[1] = this.playDts[1];
				}
				else if (left_play_status == 1 && right_play_status == 1 &&
						left_base_num == this.baseNum[1] && right_base_num == this.baseNum[0] &&
						left_base_den == this.baseDen[1] && right_base_den == this.baseDen[0] &&
						nowLeftDts > begin_dts[1] && nowLeftDts < over_dts[1] &&
						nowRightDts > begin_dts[0] && nowRightDts < over_dts[0])
					{
						getBeginDtsFlag = true;
						getBeginDts[0] = this.playDts[1];
						getBeginDts[1] = this.playDts[0];
					}
				if (getBeginDtsFlag)
				{
					long[] delay = new long[2];
					// Same offset and delay split as in the other path, but each live stream is
					// measured from the reference dts its match chose.
					delay[0] = (long)((left_playDts - getBeginDts[0])*1000.0*left_base_num/left_base_den);
					delay[1] = (long)((right_playDts - getBeginDts[1])*1000.0*right_base_num/right_base_den);

					if(delay[0] - left_start_tick >= delay[1] - right_start_tick)
					{
						this.setDelayValue[0] = (int)((delay[0]-left_start_tick - delay[1] + right_start_tick)/100);
						this.setDelayValue[1] = 0;
						PushServer.GetInstance(0).SetDelay100Ms(this.setDelayValue[0]);
						PushServer.GetInstance(1).SetDelay100Ms(this.setDelayValue[1]);
					}
					else
					{
						this.setDelayValue[1] = (int)((delay[1] - right_start_tick - delay[0] + left_start_tick) / 100);
						this.setDelayValue[0] = 0;
						PushServer.GetInstance(0).SetDelay100Ms(this.setDelayValue[0]);
						PushServer.GetInstance(1).SetDelay100Ms(this.setDelayValue[1]);
					}
					Console.WriteLine("delayTime= " + this.setDelayValue[0] + " , " + this.setDelayValue[1]);

					queryFFmpegTimer.Stop();
					if (this.setDelayValue[0] != 0 || this.setDelayValue[1] != 0)
					{
						setDelayFlag = true;
						setDelayFFmpegTimer.Start();
						return;
					}
				}
			}

			// Once both sides are ready, each tick without a match advances the same counter; at
			// 80 the timer stops and the address error is shown.
			if (!setDelayFlag && canQueryFlag[0] == 1 && canQueryFlag[1] == 1)
			{
				queryCount++;
				if (queryCount >= 80)
				{
					queryFFmpegTimer.Stop();
					queryError();
				}
			}
		}


		private void queryError()
		{
			MainWindow mainWindow = (MainWindow)father;
			mainWindow.ShowMessageBoxEx("您的投屏地址错误", "可能您使用了错误的视频地址", "错误", false, "确认", "取消");
		}


		private void setDelayFFmpegTimeout(object sender, EventArgs e)
		{
			int left_outDelay10Ms, left_playStatus, left_base_num, left_base_den;
			long left_playDts, left_play_pts, left_start_dts, left_start_tick;
			int right_outDelay10Ms, right_playStatus, right_base_num, right_base_den;
			long right_playDts, right_play_pts, right_start_dts, right_start_tick;
			PushServer.GetInstance(0).GetNowPlayInfo(out left_outDelay10Ms, out left_playStatus, out left_playDts, out left_play_pts,
				out left_base_num, out left_base_den, out left_start_dts, out left_start_tick);
			PushServer.GetInstance(1).GetNowPlayInfo(out right_outDelay10Ms, out right_playStatus, out right_playDts, out right_play_pts,
				out right_base_num, out right_base_den, out right_start_dts, out right_start_tick);


			// The library reports delay in 10 ms units, so a chosen value of 25 (100 ms units) is
			// confirmed when it reports 250.
			if(this.setDelayValue[0]*10 == left_outDelay10Ms &&
				this.setDelayValue[1]*10 == right_outDelay10Ms)
			{
				// After both sides confirm, each value is copied into MainWindow's delay state and
				// shown on that side's delay button before the timer stops.
				for (int i = 0; i < 2; i++)
				{
					var mainWindow = (MainWindow)father;
					mainWindow.liveDelay100Ms[i] = this.setDelayValue[i];
					mainWindow.SetDelayBtnText(i, mainWindow.liveFlag[i], mainWindow.liveDelay100Ms[i]);
				}

				setDelayFFmpegTimer.Stop();
			}
			else
			{
				setCount++;
				// After 20 unconfirmed ticks of 500 ms (about 10 s), the reported delays are
				// adopted instead, truncated to 100 ms units, so 247 becomes 24.
				if (setCount >= 20)
				{
					setDelayValue[0] = left_outDelay10Ms / 10;
					setDelayValue[1] = right_outDelay10Ms / 10;
					for (int i = 0; i < 2; i++)
					{
						var mainWindow = (MainWindow)father;
						mainWindow.liveDelay100Ms[i] = this.setDelayValue[i];
						mainWindow.SetDelayBtnText(i, mainWindow.liveFlag[i], mainWindow.liveDelay100Ms[i]);
					}

					setDelayFFmpegTimer.Stop();
				}
				else
				{
					// Until then, the chosen values are sent to the library again on each tick.
					PushServer.GetInstance(0).SetDelay100Ms(this.setDelayValue[0]);
					PushServer.GetInstance(1).SetDelay100Ms(this.setDelayValue[1]);
				}
			}

		}
	}
}
