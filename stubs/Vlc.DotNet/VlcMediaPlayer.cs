// Stand-in for VlcMediaPlayer of the Vlc.DotNet.Core package, which NuGet does not serve here. It
// decodes no video: it keeps the address it plays, whether it plays or pauses, the time, the
// volume and the mute, and gives them back. The time runs on a clock while it plays.
using System;
using System.Diagnostics;

namespace Vlc.DotNet.Core
{
    public class VlcMediaPlayer
    {
        private Uri media;
        private long timeAtStart;
        private readonly Stopwatch clock = new Stopwatch();

        public AudioManagement Audio { get; } = new AudioManagement();

        /// <summary>
        /// Without decoding there is no known length.
        /// </summary>
        public long Length
        {
            get { return 0; }
        }

        public long Time
        {
            get { return timeAtStart + clock.ElapsedMilliseconds; }
            set
            {
                timeAtStart = value;
                if (clock.IsRunning)
                    clock.Restart();
                else
                    clock.Reset();
            }
        }

        public void Play(Uri uri, params string[] options)
        {
            media = uri;
            timeAtStart = 0;
            clock.Restart();
        }

        /// <summary>
        /// Resumes the address given before; with none given it does nothing.
        /// </summary>
        public void Play()
        {
            if (media != null)
                clock.Start();
        }

        public void Pause()
        {
            clock.Stop();
        }

        public void Stop()
        {
            media = null;
            timeAtStart = 0;
            clock.Reset();
        }
    }

    public class AudioManagement
    {
        public int Volume { get; set; } = 100;
        public bool IsMute { get; set; }
    }
}
