/*
 * Serves as the control panel: it loads saved settings, imports a green-screen video, tunes
 * chroma-key parameters on a few preview frames, writes a frame sequence to a directory, and
 * starts or stops a separate pet window built from those frames. Settings flow from SettingsStore
 * into the controls in ApplySettingsToUi, and back through ReadUiIntoSettings before every
 * preview, generation, pet start and save. The _suppressUiEvents flag stops handlers from reacting
 * while code itself writes control values. A debounce timer turns bursts of slider changes into
 * one RefreshPreview call. While a pet window exists, closing the panel only hides it;
 * ShutdownApplication or closing with no pet actually exits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using OpenCvSharp;
using PetDesktop.Models;
using PetDesktop.Services;

namespace PetDesktop.Views
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Number of frames requested from LoadPreviewFrames; the preview slider's maximum comes
        /// from how many frames actually came back, not from this constant.
        /// </summary>
        private const int PreviewFrameCount = 12;
        // 预览缓存：只载入少量预览帧，不把整段视频解码进内存。
        private readonly List<Mat> _previewFrames = new List<Mat>();

        /// <summary>
        /// One mutable settings object for the whole session; the same instance is handed to each
        /// PetWindow created in TryStartPet.
        /// </summary>
        private readonly PetSettings _settings;
        /// <summary>
        /// Null whenever no pet is shown; StopPet, ShutdownApplication and the pet's Closed handler
        /// clear it.
        /// </summary>
        private PetWindow _petWindow;
        /// <summary>
        /// Starts true so that control value changes raised while InitializeComponent applies XAML
        /// defaults are ignored by the guarded handlers; the constructor clears it at the end.
        /// </summary>
        private bool _suppressUiEvents = true;
        /// <summary>
        /// Once set, MainWindow_Closing lets the window really close instead of hiding it.
        /// </summary>
        private bool _shuttingDown;
        /// <summary>
        /// Exists only while Generate_Click is running; that method's finally block disposes it and
        /// sets it back to null.
        /// </summary>
        private CancellationTokenSource _extractCts;
        private readonly System.Windows.Threading.DispatcherTimer _previewDebounce;

        public MainWindow()
        {
            _settings = SettingsStore.Load();
            if (string.IsNullOrWhiteSpace(_settings.FramesDirectory))
            {
                _settings.FramesDirectory = SettingsStore.DefaultFramesDirectory;
            }

            // Each SchedulePreview restarts this timer, so dragging a slider renders one preview
            // 120 ms after the last change instead of one per value.
            _previewDebounce = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(120)
            };
            _previewDebounce.Tick += (s, e) =>
            {
                // Stopping first makes each burst of changes produce exactly one refresh.
                _previewDebounce.Stop();
                RefreshPreview();
            };

            // _settings and the timer are created first, and the suppress flag is still true, so
            // handlers fired during XAML initialisation find their fields ready and mostly return
            // early.
            InitializeComponent();
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
            _suppressUiEvents = false;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The combo must be filled before ApplySettingsToUi searches it for the saved anchor.
            InitAnchorCombo();
            ApplySettingsToUi();

            // Captured before the await because LoadVideoAsync calls RefreshPreview, whose
            // ReadUiIntoSettings sets PetVisible to false while no pet window exists yet.
            bool shouldStartPet = _settings.PetVisible;
            if (!string.IsNullOrWhiteSpace(_settings.VideoPath) && File.Exists(_settings.VideoPath))
            {
                // No auto-sampling here, so chroma values restored from settings are not
                // overwritten by a fresh sample.
                await LoadVideoAsync(_settings.VideoPath, autoSampleAfterLoad: false);
            }
            else if (!string.IsNullOrWhiteSpace(_settings.VideoPath))
            {
                SetStatus("上次使用的视频已不存在：" + _settings.VideoPath);
                VideoInfoText.Text = "上次的视频文件找不到了，请重新导入。";
            }

            // The pet is restored only if the frames directory already holds frame files; with
            // reportErrors false, a failure goes to the status bar instead of a dialog.
            if (shouldStartPet && FrameExtractor.ListFrameFiles(_settings.FramesDirectory).Length > 0)
            {
                TryStartPet(reportErrors: false);
            }
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // A real exit is already in progress, so only the preview Mats are freed.
            if (_shuttingDown)
            {
                ReleasePreviewFrames();
                return;
            }

            // Hiding keeps the pet running; the panel comes back through the pet's
            // ShowPanelRequested event or when StopPet finds it hidden.
            if (_petWindow != null)
            {
                // 点窗口关闭按钮时只隐藏窗口，不直接退出。
                e.Cancel = true;
                Hide();
                SaveSettingsQuietly();
                return;
            }

            // With no pet window, closing the panel ends the application; the flag sends any later
            // Closing of this window through the first branch.
            _shuttingDown = true;
            SaveSettingsQuietly();
            ReleasePreviewFrames();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Reached from the pet window's ExitRequested event.
        /// </summary>
        public void ShutdownApplication()
        {
            _shuttingDown = true;
            // Saving before the pet is closed lets ReadUiIntoSettings still see _petWindow, so its
            // position and PetVisible = true are stored and the pet is restored on the next start.
            SaveSettingsQuietly();
            ReleasePreviewFrames();
            if (_petWindow != null)
            {
                // The field is cleared before Close so the pet's Closed handler and any other code
                // no longer see a window that is closing.
                var pet = _petWindow;
                _petWindow = null;
                pet.Close();
            }
            Application.Current.Shutdown();
        }

        // ---------------------------------------------------------------
        // Settings <-> UI
        // ---------------------------------------------------------------
        private void InitAnchorCombo()
        {
            // Each item's Tag holds an AlignAnchor value; ApplySettingsToUi and ReadUiIntoSettings
            // cast Tag straight back, so every item added here needs one.
            AnchorCombo.Items.Clear();
            AnchorCombo.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = "包围盒底边中点（坐姿推荐）",
                Tag = AlignAnchor.BottomCenter
            });
            AnchorCombo.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = "包围盒几何中心",
                Tag = AlignAnchor.BoundingBoxCenter
            });
            AnchorCombo.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = "透明蒙版质心",
                Tag = AlignAnchor.Centroid
            });
        }

        /// <summary>
        /// Pushes _settings into the controls with events suppressed; the finally block clears the
        /// flag even if an assignment throws.
        /// </summary>
        private void ApplySettingsToUi()
        {
            _suppressUiEvents = true;
            try
            {
                var ck = _settings.ChromaKey;
                HueMinSlider.Value = ck.HueMin;
                HueMaxSlider.Value = ck.HueMax;
                SatMinSlider.Value = ck.SaturationMin;
                ValMinSlider.Value = ck.ValueMin;
                FeatherSlider.Value = ck.FeatherRadius;
                DespeckleSlider.Value = ck.DespeckleSize;
                LargestComponentCheck.IsChecked = ck.KeepLargestComponentOnly;
                SpillCheck.IsChecked = ck.SuppressSpill;

                FrameCountSlider.Value = _settings.FrameCount;
                FramesDirBox.Text = _settings.FramesDirectory;

                // Selects the item whose Tag matches the saved anchor; if none matches, index 0
                // (bottom-center) is used.
                for (int i = 0; i < AnchorCombo.Items.Count; i++)
                {
                    var item = (System.Windows.Controls.ComboBoxItem)AnchorCombo.Items[i];
                    if ((AlignAnchor)item.Tag == _settings.Anchor)
                    {
                        AnchorCombo.SelectedIndex = i;
                        break;
                    }
                }
                if (AnchorCombo.SelectedIndex < 0)
                {
                    AnchorCombo.SelectedIndex = 0;
                }

                FirstDirSlider.Value = _settings.FirstFrameDirectionDegrees;
                FollowSpeedSlider.Value = _settings.FollowSpeed;
                PetSizeSlider.Value = _settings.PetSize;

                // A placeholder is shown when no video path is stored.
                VideoPathBox.Text = string.IsNullOrWhiteSpace(_settings.VideoPath)
                    ? "（未选择）"
                    : _settings.VideoPath;

                // Called directly because ValueChanged does not fire when the slider already holds
                // the saved value, and the label would then stay empty.
                UpdateFirstDirText();
            }
            finally
            {
                _suppressUiEvents = false;
            }
        }

        /// <summary>
        /// The reverse of ApplySettingsToUi. The int casts truncate toward zero, so a slider at
        /// 35.7 stores 35.
        /// </summary>
        private void ReadUiIntoSettings()
        {
            var ck = _settings.ChromaKey;
            ck.HueMin = (int)HueMinSlider.Value;
            ck.HueMax = (int)HueMaxSlider.Value;
            ck.SaturationMin = (int)SatMinSlider.Value;
            ck.ValueMin = (int)ValMinSlider.Value;
            ck.FeatherRadius = (int)FeatherSlider.Value;
            ck.DespeckleSize = (int)DespeckleSlider.Value;
            ck.KeepLargestComponentOnly = LargestComponentCheck.IsChecked == true;
            ck.SuppressSpill = SpillCheck.IsChecked == true;

            _settings.FrameCount = (int)FrameCountSlider.Value;
            _settings.FirstFrameDirectionDegrees = FirstDirSlider.Value;
            _settings.FollowSpeed = FollowSpeedSlider.Value;
            _settings.PetSize = PetSizeSlider.Value;

            // With nothing selected, the previous anchor stays in place.
            if (AnchorCombo.SelectedItem is System.Windows.Controls.ComboBoxItem item)
            {
                _settings.Anchor = (AlignAnchor)item.Tag;
            }

            // Copies the live pet position so a save records where the pet currently sits.
            if (_petWindow != null)
            {
                _settings.PetLeft = _petWindow.Left;
                _settings.PetTop = _petWindow.Top;
                _settings.HasPetPosition = true;
            }
            // This reflects whether a pet window exists at the moment of the call, so every
            // caller, including RefreshPreview, updates it.
            _settings.PetVisible = _petWindow != null;

            _settings.Normalize();
        }

        /// <summary>
        /// Any exception from reading the controls or writing the file is reported only in the
        /// status bar.
        /// </summary>
        private void SaveSettingsQuietly()
        {
            try
            {
                ReadUiIntoSettings();
                SettingsStore.Save(_settings);
            }
            catch (Exception ex)
            {
                // 关闭窗口时弹对话框很容易挡住退出，这里只记状态栏。
                SetStatus("设置保存失败：" + ex.Message);
            }
        }

        // ---------------------------------------------------------------
        // 视频导入
        // ---------------------------------------------------------------
        private async void BrowseVideo_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "选择绿幕视频",
                Filter = "视频文件|*.mp4;*.mov;*.avi;*.mkv;*.wmv|所有文件|*.*"
            };
            if (!string.IsNullOrWhiteSpace(_settings.VideoPath))
            {
                // Any failure while resolving the previous video's folder leaves the dialog on its
                // default directory.
                try
                {
                    string dir = Path.GetDirectoryName(_settings.VideoPath);
                    if (Directory.Exists(dir))
                    {
                        dialog.InitialDirectory = dir;
                    }
                }
                catch
                {
                }
            }

            if (dialog.ShowDialog(this) == true)
            {
                // Importing a new file by hand samples the key colour from the first preview frame
                // straight away.
                await LoadVideoAsync(dialog.FileName, autoSampleAfterLoad: true);
            }
        }

        private async Task LoadVideoAsync(string path, bool autoSampleAfterLoad)
        {
            SetBusy(true);
            SetStatus("正在读取视频…");
            try
            {
                // 探测文件信息和预览帧都是纯 OpenCV 工作，放到线程池。
                VideoInfo info = await Task.Run(() => FrameExtractor.Probe(path));
                List<Mat> previewFrames = await Task.Run(() =>
                    FrameExtractor.LoadPreviewFrames(path, PreviewFrameCount, CancellationToken.None));

                // Old frames are released only after both background steps succeed, so a failed
                // import leaves the previous preview intact.
                ReleasePreviewFrames();
                _previewFrames.AddRange(previewFrames);

                _settings.VideoPath = path;
                VideoPathBox.Text = path;
                VideoInfoText.Text = info.ToString();

                // Suppressed so that changing Maximum and Value does not schedule a second
                // preview; RefreshPreview runs directly below.
                _suppressUiEvents = true;
                // For 12 loaded frames the slider goes 0–11; with none it stays at 0.
                PreviewIndexSlider.Maximum = Math.Max(0, _previewFrames.Count - 1);
                PreviewIndexSlider.Value = 0;
                _suppressUiEvents = false;

                if (autoSampleAfterLoad)
                {
                    // Passes refresh: false because RefreshPreview follows unconditionally.
                    AutoSampleInternal(refresh: false);
                }
                RefreshPreview();
                SetStatus("视频已载入：" + info);
            }
            catch (Exception ex)
            {
                ShowError("导入视频失败", ex);
                VideoInfoText.Text = "导入失败。";
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Disposes each Mat, then empties the list so it can be refilled.
        /// </summary>
        private void ReleasePreviewFrames()
        {
            foreach (var frame in _previewFrames)
            {
                frame.Dispose();
            }
            _previewFrames.Clear();
        }

        // ---------------------------------------------------------------
        // 扣图调参
        // ---------------------------------------------------------------
        private void ChromaParam_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_suppressUiEvents)
            {
                return;
            }

            // 保持色相下限不高于上限，避免出现“空区间”。
            if (sender == HueMinSlider && HueMinSlider.Value > HueMaxSlider.Value)
            {
                // Setting the other slider raises this handler again for that slider, which finds
                // the pair already in order and only reschedules. For example, raising the minimum
                // to 80 while the maximum is 70 moves the maximum to 80.
                HueMaxSlider.Value = HueMinSlider.Value;
            }
            else if (sender == HueMaxSlider && HueMaxSlider.Value < HueMinSlider.Value)
            {
                HueMinSlider.Value = HueMaxSlider.Value;
            }

            SchedulePreview();
        }

        private void ChromaToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressUiEvents)
            {
                return;
            }
            SchedulePreview();
        }

        private void PreviewIndex_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_suppressUiEvents)
            {
                return;
            }
            SchedulePreview();
        }

        /// <summary>
        /// Restarts the debounce interval from zero on every change.
        /// </summary>
        private void SchedulePreview()
        {
            _previewDebounce.Stop();
            _previewDebounce.Start();
        }

        private void RefreshPreview()
        {
            if (_previewFrames.Count == 0)
            {
                PreviewImage.Source = null;
                return;
            }

            // Clamps the slider index into the loaded frame range.
            int index = (int)PreviewIndexSlider.Value;
            if (index < 0)
            {
                index = 0;
            }
            if (index >= _previewFrames.Count)
            {
                index = _previewFrames.Count - 1;
            }

            try
            {
                // Reads the whole panel, so the preview reflects every current slider, not only
                // the one that changed.
                ReadUiIntoSettings();
                var options = _settings.ChromaKey;
                var frame = _previewFrames[index];

                // The mask view shows the alpha channel alone; otherwise the keyed frame is shown.
                if (ShowMaskCheck.IsChecked == true)
                {
                    using (var alpha = ChromaKeyProcessor.BuildAlpha(frame, options))
                    {
                        PreviewImage.Source = BitmapConvert.ToBitmapSource(alpha);
                    }
                }
                else
                {
                    using (var result = ChromaKeyProcessor.Apply(frame, options))
                    {
                        PreviewImage.Source = BitmapConvert.ToBitmapSource(result);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors only reach the status bar, because this runs from the timer after every
                // change.
                SetStatus("预览失败：" + ex.Message);
            }
        }

        private void AutoSample_Click(object sender, RoutedEventArgs e)
        {
            AutoSampleInternal(refresh: true);
        }

        private void AutoSampleInternal(bool refresh)
        {
            if (_previewFrames.Count == 0)
            {
                SetStatus("请先导入视频，再执行自动取样。");
                return;
            }

            try
            {
                // Unlike RefreshPreview, an out-of-range index falls back to frame 0 instead of
                // the last frame.
                int index = (int)PreviewIndexSlider.Value;
                if (index < 0 || index >= _previewFrames.Count)
                {
                    index = 0;
                }

                // The current options are passed in, and the whole ChromaKey object is replaced by
                // the sampled result.
                var sampled = ChromaKeyProcessor.AutoSample(_previewFrames[index], _settings.ChromaKey);
                _settings.ChromaKey = sampled;

                // Only the four hue, saturation and value sliders are rewritten, and they are
                // suppressed so no extra preview is scheduled.
                _suppressUiEvents = true;
                HueMinSlider.Value = sampled.HueMin;
                HueMaxSlider.Value = sampled.HueMax;
                SatMinSlider.Value = sampled.SaturationMin;
                ValMinSlider.Value = sampled.ValueMin;
                _suppressUiEvents = false;

                SetStatus(string.Format(
                    CultureInfo.CurrentCulture,
                    "自动取样完成：H {0}-{1}，S ≥ {2}，V ≥ {3}",
                    sampled.HueMin, sampled.HueMax, sampled.SaturationMin, sampled.ValueMin));

                if (refresh)
                {
                    RefreshPreview();
                }
            }
            catch (Exception ex)
            {
                // Clears the flag in case one of the slider assignments threw while it was set.
                _suppressUiEvents = false;
                ShowError("自动取样失败", ex);
            }
        }

        // ---------------------------------------------------------------
        // 生成帧
        // ---------------------------------------------------------------
        private void FrameCount_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_suppressUiEvents)
            {
                return;
            }
            _settings.FrameCount = (int)FrameCountSlider.Value;
        }

        private void Anchor_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_suppressUiEvents)
            {
                return;
            }
            if (AnchorCombo.SelectedItem is System.Windows.Controls.ComboBoxItem item)
            {
                _settings.Anchor = (AlignAnchor)item.Tag;
            }
        }

        private void BrowseFramesDir_Click(object sender, RoutedEventArgs e)
        {
            // 用 WinForms 的文件夹选择器，WPF 没有现成控件。
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "选择帧序列输出目录"
            })
            {
                // Preselects the current folder only if it exists.
                if (Directory.Exists(_settings.FramesDirectory))
                {
                    dialog.SelectedPath = _settings.FramesDirectory;
                }

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    _settings.FramesDirectory = dialog.SelectedPath;
                    FramesDirBox.Text = dialog.SelectedPath;
                }
            }
        }

        private async void Generate_Click(object sender, RoutedEventArgs e)
        {
            // Checked before anything else, because extraction needs a readable source file.
            if (string.IsNullOrWhiteSpace(_settings.VideoPath) || !File.Exists(_settings.VideoPath))
            {
                ShowError("生成帧失败", new PetDesktopException("请先导入一个有效的视频文件。"));
                return;
            }

            // Makes extraction use the slider values as they stand, including any change still
            // waiting on the debounce timer.
            ReadUiIntoSettings();
            SetBusy(true);
            ExtractProgress.Value = 0;
            _extractCts = new CancellationTokenSource();
            // A Progress created on the UI thread posts its callbacks back to that thread, so
            // controls can be set here. For example, Current 30 of Total 120 shows 25; a Total of
            // 0 leaves the bar unchanged.
            var progress = new Progress<ExtractionProgress>(p =>
            {
                if (p.Total > 0)
                {
                    ExtractProgress.Value = 100.0 * p.Current / p.Total;
                }
                SetStatus(p.Message);
            });

            try
            {
                var manifest = await FrameExtractor.ExtractAsync(
                    _settings.VideoPath,
                    _settings.FramesDirectory,
                    _settings.FrameCount,
                    _settings.ChromaKey,
                    _settings.Anchor,
                    progress,
                    _extractCts.Token);

                ExtractProgress.Value = 100;
                SetStatus(string.Format(
                    CultureInfo.CurrentCulture,
                    "帧序列已生成：{0} 帧，{1}×{2}，输出于 {3}",
                    manifest.FrameCount,
                    manifest.Width,
                    manifest.Height,
                    _settings.FramesDirectory));

                // Saved directly rather than quietly, so a save failure reaches the catch below
                // and shows a dialog.
                SettingsStore.Save(_settings);

                // A running pet is restarted so it loads the newly written frames.
                if (_petWindow != null)
                {
                    StopPet();
                    TryStartPet(reportErrors: true);
                }
            }
            catch (OperationCanceledException)
            {
                SetStatus("已取消生成。");
            }
            catch (Exception ex)
            {
                ShowError("生成帧序列失败", ex);
            }
            finally
            {
                // Runs whether extraction succeeds, fails or is cancelled, so the token source is
                // always disposed.
                _extractCts.Dispose();
                _extractCts = null;
                SetBusy(false);
            }
        }

        // ---------------------------------------------------------------
        // 跟随节奏 / 桌面宠物
        // ---------------------------------------------------------------
        private void FirstDir_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The label updates even while events are suppressed, so it follows values set by
            // code.
            UpdateFirstDirText();
            if (_suppressUiEvents)
            {
                return;
            }
            _settings.FirstFrameDirectionDegrees = FirstDirSlider.Value;
            // Changes are pushed to a running pet immediately as well as stored.
            if (_petWindow != null)
            {
                _petWindow.ApplyFirstFrameDirection(FirstDirSlider.Value);
            }
        }

        private void FollowSpeed_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_suppressUiEvents)
            {
                return;
            }
            _settings.FollowSpeed = FollowSpeedSlider.Value;
            if (_petWindow != null)
            {
                _petWindow.ApplyFollowSpeed(FollowSpeedSlider.Value);
            }
        }

        private void PetSize_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_suppressUiEvents)
            {
                return;
            }
            _settings.PetSize = PetSizeSlider.Value;
            if (_petWindow != null)
            {
                _petWindow.ApplySize(PetSizeSlider.Value);
            }
        }

        private void UpdateFirstDirText()
        {
            if (FirstDirText == null)
            {
                return;
            }
            double value = FirstDirSlider.Value;
            FirstDirText.Text = string.Format(
                CultureInfo.CurrentCulture,
                "{0:0}° {1}",
                value,
                DescribeDirection(value));
        }

        /// <summary>
        /// Rounds the normalised angle to the nearest 45° sector, and % 8 folds 360° back onto the
        /// first name. A normalised 350° gives 7.78, which rounds to 8 and maps to 0 (up).
        /// Math.Round rounds halves to even, so 22.5° maps to sector 0 and 67.5° to sector 2.
        /// </summary>
        private static string DescribeDirection(double deg)
        {
            // 0° 朝上，顺时针增加。
            string[] names = { "上", "右上", "右", "右下", "下", "左下", "左", "左上" };
            int sector = (int)Math.Round(HeadAngleAnimator.Normalize360(deg) / 45.0) % 8;
            return names[sector];
        }

        private void StartPet_Click(object sender, RoutedEventArgs e)
        {
            TryStartPet(reportErrors: true);
        }

        private void StopPet_Click(object sender, RoutedEventArgs e)
        {
            StopPet();
            SetStatus("桌面宠物已隐藏。");
        }

        /// <summary>
        /// If a pet is already shown, it is only brought to the front; otherwise frames are loaded
        /// and a new pet window is wired to this panel.
        /// </summary>
        private void TryStartPet(bool reportErrors)
        {
            try
            {
                ReadUiIntoSettings();
                if (_petWindow != null)
                {
                    _petWindow.Activate();
                    return;
                }

                // A failure to load the frames throws here and is handled by the catch below.
                PetFrameSet frameSet = FrameSetLoader.Load(_settings.FramesDirectory);

                var pet = new PetWindow(frameSet, _settings);
                pet.ShowPanelRequested += (s, args) =>
                {
                    Show();
                    WindowState = WindowState.Normal;
                    Activate();
                };
                pet.HideRequested += (s, args) => StopPet();
                pet.ExitRequested += (s, args) => ShutdownApplication();
                // Keeps the stored position current while the user drags the pet.
                pet.PositionChanged += (s, args) =>
                {
                    if (_petWindow != null)
                    {
                        _settings.PetLeft = _petWindow.Left;
                        _settings.PetTop = _petWindow.Top;
                        _settings.HasPetPosition = true;
                    }
                };
                pet.Closed += (s, args) =>
                {
                    // 宠物窗口随时可能被关掉，保证引用清得干净。
                    if (ReferenceEquals(_petWindow, s))
                    {
                        _petWindow = null;
                    }
                    // The buttons are reset even when the pet closes on its own.
                    StopPetButton.IsEnabled = false;
                    StartPetButton.IsEnabled = true;
                };

                // Assigned before Show so handlers raised while the window opens already see it.
                _petWindow = pet;
                pet.Show();

                StopPetButton.IsEnabled = true;
                StartPetButton.IsEnabled = false;
                SetStatus("桌面宠物已启动，共 " + frameSet.Count + " 帧。");
            }
            catch (Exception ex)
            {
                if (reportErrors)
                {
                    ShowError("启动桌面宠物失败", ex);
                }
                else
                {
                    SetStatus("桌面宠物自动恢复失败：" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Records the pet's position, then clears the field before Close so the Closed handler's
        /// reference check fails and nothing reads a window that is closing.
        /// </summary>
        private void StopPet()
        {
            if (_petWindow == null)
            {
                return;
            }
            _settings.PetLeft = _petWindow.Left;
            _settings.PetTop = _petWindow.Top;
            _settings.HasPetPosition = true;

            var pet = _petWindow;
            _petWindow = null;
            pet.Close();

            StopPetButton.IsEnabled = false;
            StartPetButton.IsEnabled = true;

            // If the panel was hidden while the pet ran, it is shown again so the application
            // keeps a visible window.
            if (!IsVisible)
            {
                Show();
            }
        }

        /// <summary>
        /// Disables the import, generate, auto-sample and folder buttons while work runs; a null
        /// Cursor restores the default pointer.
        /// </summary>
        private void SetBusy(bool busy)
        {
            BrowseVideoButton.IsEnabled = !busy;
            GenerateButton.IsEnabled = !busy;
            AutoSampleButton.IsEnabled = !busy;
            BrowseFramesButton.IsEnabled = !busy;
            Cursor = busy ? System.Windows.Input.Cursors.Wait : null;
        }

        private void SetStatus(string text)
        {
            StatusText.Text = text;
        }

        /// <summary>
        /// PetDesktopException messages are shown as written; other exceptions get their type name
        /// in front. The status bar always receives the title plus the message.
        /// </summary>
        private void ShowError(string title, Exception ex)
        {
            string message = ex is PetDesktopException
                ? ex.Message
                : ex.GetType().Name + "：" + ex.Message;
            SetStatus(title + "：" + ex.Message);
            MessageBox.Show(this, message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
