/*
 * Stand-in for the maker's native stream pusher, ffmpeg_peldavio.dll, which cannot be had. It
 * pushes no media: it keeps each side's delay and play status, marks sides started and stopped,
 * and reports that to the callback as the program expects (220 started, 500 stopped).
 */
#include <windows.h>

#define SIDES 2

typedef void (__stdcall *NotifyPlayStatusFunc)(int index, int status, int param1, int param2);

static NotifyPlayStatusFunc notifyPlayStatus = NULL;
static int delay100ms[SIDES];
static int playStatus[SIDES];
static int started[SIDES];

static void notify(int index, int status)
{
	if (notifyPlayStatus != NULL)
		notifyPlayStatus(index, status, 0, 0);
}

__declspec(dllexport) int __stdcall setCallBackNotifyPlayStatus(NotifyPlayStatusFunc callback)
{
	notifyPlayStatus = callback;
	return 1;
}

/* Nothing is buffered, so the delay bound and the timing settings have nothing to act on. */
__declspec(dllexport) int __stdcall init_ffmpeg(int maxDelaySecond, int setWaitTime10ms, int setMaxSortTime10ms)
{
	return 1;
}

__declspec(dllexport) int __stdcall set_delay_100ms(int index, int count)
{
	delay100ms[index] = count;
	return 1;
}

__declspec(dllexport) int __stdcall set_play_status(int index, int status)
{
	playStatus[index] = status;
	return 1;
}

/* Called again while it returns 2; only the first call of a start reports 220. */
__declspec(dllexport) int __stdcall start_ffmpeg(int index, const char *input_uri, int input_uri_len, const char *output_uri, int output_uri_len)
{
	if (!started[index])
	{
		started[index] = 1;
		notify(index, 220);
	}
	return 1;
}

__declspec(dllexport) int __stdcall stop_and_clear_ffmpeg(int index)
{
	started[index] = 0;
	notify(index, 500);
	return 1;
}

__declspec(dllexport) int __stdcall exit_program(int index)
{
	return stop_and_clear_ffmpeg(index);
}

__declspec(dllexport) long long __stdcall get_run_time(void)
{
	return (long long)GetTickCount64();
}

/* Play status 2 is paused; no stream is read, so the timing fields are zero. */
__declspec(dllexport) int __stdcall get_now_play_info(int index, int *outDelay10Ms, int *outPlayStatus,
	long long *playDts, long long *playPts, int *baseNum, int *baseDen, long long *startDts, long long *startTick)
{
	*outDelay10Ms = delay100ms[index] * 10;
	*outPlayStatus = (started[index] && playStatus[index] != 2) ? 1 : 0;
	*playDts = 0;
	*playPts = 0;
	*baseNum = 0;
	*baseDen = 0;
	*startDts = 0;
	*startTick = 0;
	return 1;
}
