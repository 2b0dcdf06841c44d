// Stand-in for VlcControl of the Vlc.DotNet.Wpf package, which NuGet does not serve here. It shows
// no video; its player only keeps what it is told.
using System.IO;
using System.Windows.Controls;
using Vlc.DotNet.Core;

namespace Vlc.DotNet.Wpf
{
    public class VlcControl : UserControl
    {
        public VlcVideoSourceProvider SourceProvider { get; } = new VlcVideoSourceProvider();
    }

    public class VlcVideoSourceProvider
    {
        public VlcMediaPlayer MediaPlayer { get; private set; }

        /// <summary>
        /// The real provider loads libvlc from the folder; the stand-in needs none.
        /// </summary>
        public void CreatePlayer(DirectoryInfo vlcLibDirectory, params string[] options)
        {
            MediaPlayer = new VlcMediaPlayer();
        }
    }
}
