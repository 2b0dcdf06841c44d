// Stand-in for the SVGImage control of the DotNetProjects.SVGImage package, which NuGet does not
// serve here. It draws nothing: it only keeps the picture's address, so the windows that use it
// load and run.
using System;
using System.Windows.Controls;

namespace SVGImage.SVG
{
    public class SVGImage : Control
    {
        public Uri UriSource { get; set; }
    }
}
