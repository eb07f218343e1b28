/*
 * Shows one frame of a frame set at a time, picking it from where the pointer is. A timer runs
 * about every 33 ms: it takes the pointer and the window centre in screen pixels, turns their
 * difference into an angle, and HeadAngleAnimator turns that angle and the elapsed time into a
 * frame index for ShowFrame. A left press drags the window only on an opaque pixel of the current
 * frame, found through the frame's alpha cache. The click handlers and window moves only raise
 * events, and the owner decides what follows.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using PetDesktop.Models;
using PetDesktop.Services;

namespace PetDesktop.Views
{
    /// <summary>
    /// 桌面宠物窗口：无边框、置顶、透明背景，头部朝向跟随鼠标指针。
    /// </summary>
    public partial class PetWindow : Window
    {
        private readonly PetFrameSet _frameSet;
        private readonly HeadAngleAnimator _animator;
        private readonly DispatcherTimer _followTimer;
        private PetFrame _currentFrame;
        /// <summary>
        /// Set at construction, so the first tick's dt also covers the time until the window
        /// loaded.
        /// </summary>
        private DateTime _lastTick = DateTime.UtcNow;

        public event EventHandler ShowPanelRequested;
        public event EventHandler HideRequested;
        public event EventHandler ExitRequested;
        public event EventHandler PositionChanged;

        public PetWindow(PetFrameSet frameSet, PetSettings settings)
        {
            InitializeComponent();
            _frameSet = frameSet;
            // The animator is told the frame count, so the indexes it returns index into
            // _frameSet.Frames.
            _animator = new HeadAngleAnimator(frameSet.Count, settings.FirstFrameDirectionDegrees, settings.FollowSpeed);

            ApplySize(settings.PetSize);
            // Without a saved position the window keeps its default startup location.
            if (settings.HasPetPosition)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = settings.PetLeft;
                Top = settings.PetTop;
            }
            // Frame 0 is shown before any tick, so _currentFrame is set before the first click can
            // reach the hit test.
            ShowFrame(0);

            // About 30 updates a second; the animator's easing doesn't depend on the rate.
            _followTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
            _followTimer.Tick += FollowTimer_Tick;
            // Started once shown, because PointToScreen needs the window on screen.
            Loaded += (s, e) => _followTimer.Start();
            // Stops ticks after close, when PointToScreen would no longer have a window to work
            // with.
            Closed += (s, e) => _followTimer.Stop();
            // Raised for every move, including drags started by DragMove.
            LocationChanged += (s, e) => PositionChanged?.Invoke(this, EventArgs.Empty);
        }

        public void ApplyFirstFrameDirection(double degrees)
        {
            _animator.FirstFrameDirectionDegrees = degrees;
        }

        public void ApplyFollowSpeed(double speed)
        {
            _animator.FollowSpeed = speed;
        }

        /// <summary>The longer side of the frames becomes <paramref name="size"/>, keeping their aspect ratio.</summary>
        public void ApplySize(double size)
        {
            // Example: 400×300 frames and size 200 give scale 0.5, a 200×150 window.
            double scale = size / Math.Max(_frameSet.Width, _frameSet.Height);
            Width = _frameSet.Width * scale;
            Height = _frameSet.Height * scale;
        }

        private void ShowFrame(int index)
        {
            _currentFrame = _frameSet.Frames[index];
            PetImage.Source = _currentFrame.Image;
        }

        private void FollowTimer_Tick(object sender, EventArgs e)
        {
            DateTime now = DateTime.UtcNow;
            // Real elapsed time, so ticks that come late still advance the easing by the right
            // amount.
            double dt = (now - _lastTick).TotalSeconds;
            _lastTick = now;

            // 指针位置与窗口中心都取屏幕像素，两者才能直接相减。
            System.Drawing.Point cursor = System.Windows.Forms.Cursor.Position;
            Point centre = PointToScreen(new Point(ActualWidth / 2, ActualHeight / 2));
            // By the animator tests, a pointer straight to the right of the centre gives 90°.
            double angle = HeadAngleAnimator.AngleFromDelta(cursor.X - centre.X, cursor.Y - centre.Y);
            ShowFrame(_animator.Update(angle, dt));
        }

        private void PetImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 只有按在当前帧的实心像素上才能拖动，透明处的点击不起作用。
            Point p = e.GetPosition(PetImage);
            // Scales the click from the displayed size to the alpha cache's size: an image shown
            // 200 wide over a 400-wide cache maps a click at 50 to column 100.
            int x = (int)(p.X * _currentFrame.AlphaWidth / PetImage.ActualWidth);
            int y = (int)(p.Y * _currentFrame.AlphaHeight / PetImage.ActualHeight);
            // A click on the far right or bottom edge maps to AlphaWidth or AlphaHeight, one past
            // the cache, and is ignored here.
            if (x < 0 || y < 0 || x >= _currentFrame.AlphaWidth || y >= _currentFrame.AlphaHeight)
                return;
            // The cache is row-major, so row y starts at y * AlphaWidth.
            if (_currentFrame.Alpha[y * _currentFrame.AlphaWidth + x] >= ChromaKeyProcessor.SolidThreshold)
                DragMove();
        }

        private void ShowPanel_Click(object sender, RoutedEventArgs e)
        {
            ShowPanelRequested?.Invoke(this, EventArgs.Empty);
        }

        private void Hide_Click(object sender, RoutedEventArgs e)
        {
            HideRequested?.Invoke(this, EventArgs.Empty);
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            ExitRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
