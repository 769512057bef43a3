/*
 * Shows an animated GIF as a rounded dark tile. The constructor decodes every frame up front, and
 * a timer steps through them while the control is loaded. Loaded, Unloaded and clicks share the
 * _playing flag and the timer: a click pauses or resumes, and unloading only stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NorroZa.Framework;

namespace NorroZa.Pages
{
    /// <summary>循环回放 GIF 的各帧，点击暂停或继续。</summary>
    public class GifPlayer : Border
    {
        private readonly Image _image;
        private readonly DispatcherTimer _timer;
        private readonly List<BitmapFrame> _frames = new List<BitmapFrame>();
        /// <summary>
        /// Index of the frame on screen; each tick wraps it modulo the frame count.
        /// </summary>
        private int _index;
        private bool _playing = true;
        private readonly TextBlock _hint;
        public GifPlayer(string path)
        {
            Background = Ui.Brush("#121410");
            CornerRadius = new CornerRadius(12);
            ClipToBounds = true;

            try
            {
                // OnLoad caching reads all frame data during construction; any failure leaves the
                // frame list empty.
                var dec = new GifBitmapDecoder(new Uri(path, UriKind.Absolute),
                    BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                for (int i = 0; i < dec.Frames.Count; i++)
                {
                    var f = dec.Frames[i];
                    // Frozen frames are read-only; a frame that cannot be frozen is still kept.
                    try { f.Freeze(); } catch (Exception) { }
                    _frames.Add(f);
                }
            }
            catch (Exception) { /* 解码失败则只显示背景 */ }

            _image = new Image();
            _image.Stretch = Stretch.Uniform;
            if (_frames.Count > 0) _image.Source = _frames[0];

            _hint = Ui.Ico("\uE769", 22, Ui.Brush("#E6FFFFFF"));
            _hint.HorizontalAlignment = HorizontalAlignment.Center;
            _hint.VerticalAlignment = VerticalAlignment.Center;
            _hint.Opacity = 0;
            // The pause hint lies over the image.
            var layer = new Grid();
            layer.Children.Add(_image);
            layer.Children.Add(_hint);
            Child = layer;

            _timer = new DispatcherTimer();
            // Every frame shows for a fixed 130 ms, whatever delays the GIF itself stores.
            _timer.Interval = TimeSpan.FromMilliseconds(130);
            _timer.Tick += delegate
            {
                if (_frames.Count == 0) return;
                // With three frames the index runs 0, 1, 2, 0; with one frame it stays at 0.
                _index = (_index + 1) % _frames.Count;
                _image.Source = _frames[_index];
            };
            // A single frame or a failed decode never starts the timer, so the image stays static.
            // A paused player stays paused when it is loaded again.
            Loaded += delegate { if (_frames.Count > 1 && _playing) _timer.Start(); };
            // _playing is left untouched here, so a player that was playing resumes when it is
            // loaded again.
            Unloaded += delegate { _timer.Stop(); };
            // The hint shows only while paused. A click also starts the timer for a single-frame
            // or empty player, where the ticks leave the image unchanged.
            MouseLeftButtonUp += delegate { _playing = !_playing; _hint.Opacity = _playing ? 0 : 1; if (_playing) _timer.Start(); else _timer.Stop(); };
        }
    }
}
