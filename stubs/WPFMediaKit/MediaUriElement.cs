// Stand-in for WPFMediaKit's MediaUriElement (the library is not served here). It is a plain
// WPF MediaElement that plays its Source, with the MediaPosition property AlignWindow sets.
using System;
using System.Windows.Controls;

namespace WPFMediaKit.DirectShow.Controls
{
    /// <summary>
    /// Plays the media at <see cref="MediaElement.Source"/>; MediaPosition is the position in
    /// 100-nanosecond units.
    /// </summary>
    public class MediaUriElement : MediaElement
    {
        public long MediaPosition
        {
            get { return Position.Ticks; }
            set { Position = TimeSpan.FromTicks(value); }
        }
    }
}
