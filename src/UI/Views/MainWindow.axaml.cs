/*
 * Drives the launcher's main window. It picks local-file or HTTP implementations of the manifest
 * provider and updater port from the environment config, then turns manifest and install status
 * into one Install/Update/Start action button. UpdateButtonStateAsync computes the state and
 * stores it in _currentButtonState, and ActionButton_Click reads it back to install, update or
 * launch, then recomputes it. A banner carousel is filled from the manifest's banner list, kept in
 * two parallel lists, and advanced by a thread-pool timer. A second timer and window activation
 * re-fetch the manifest and refresh banners and the button when its version changes. Timer and
 * background callbacks marshal UI work through Dispatcher.UIThread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using PelvaVex.Settings;
using PelvaVex.Core.Manifest;
using PelvaVex.Core.Update;
using PelvaVex.Core.Integrity;
using PelvaVex.Core.Download;
using PelvaVex.Core.Ports;
using PelvaVex.Platform;
using SettingsManager = PelvaVex.Settings.SettingsManager;

namespace PelvaVex.UI.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Auto-advance timer, created only once banners load, so it stays null when none exist; its
    /// callbacks arrive on a thread-pool thread.
    /// </summary>
    private System.Threading.Timer? _carouselTimer;
    /// <summary>
    /// Image URLs kept index-aligned with _banners: entry i is _banners[i].ImageUrl, and both lists
    /// are rebuilt together so the carousel, dots and clicks agree.
    /// </summary>
    private List<string> _bannerImages = new();
    private List<BannerInfo> _banners = new(); // リンク情報付きのバナー情報
    /// <summary>
    /// Background poll timer started by StartManifestPolling; its callback runs off the UI thread.
    /// </summary>
    private System.Threading.Timer? _manifestPollingTimer;
    /// <summary>
    /// MinValue makes the first activation pass the cooldown check in OnWindowActivated; the value
    /// moves forward only after a successful fetch.
    /// </summary>
    private DateTime _lastManifestCheck = DateTime.MinValue;
    /// <summary>
    /// Minimum gap between activation-triggered polls; the timed poll does not check it.
    /// </summary>
    private readonly TimeSpan _manifestCheckCooldown = TimeSpan.FromMinutes(1);
    
    // ゲーム更新管理システム用フィールド
    private readonly SettingsManager _settingsManager;
    private readonly ManifestService _manifestService;
    private readonly GameLauncher _gameLauncher;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Local or HTTP implementation chosen in the constructor; every status, install and update
    /// call goes through it.
    /// </summary>
    private readonly IUpdaterPort _updaterPort;
    /// <summary>
    /// Null until InitializeButtonStateAsync loads it; install, update, start and the update checks
    /// return early while it is null.
    /// </summary>
    private LauncherSettings? _settings;
    /// <summary>
    /// Read by ActionButton_Click to choose install, update or launch, and written only by
    /// SetButtonState.
    /// </summary>
    private ButtonState _currentButtonState = ButtonState.Install;
    /// <summary>
    /// Position shared by the carousel, the indicator dots and the prev/next buttons; the
    /// wrap-around arithmetic and the reset in UpdateBannersFromManifest keep it below the banner
    /// count.
    /// </summary>
    private int _currentBannerIndex = 0;
    /// <summary>
    /// Last manifest seen; PollManifestAsync compares its Version with each new fetch to decide
    /// whether to refresh.
    /// </summary>
    private Manifest? _currentManifest;
    /// <summary>
    /// Set when the launcher is below the manifest's minimum version; it makes ActionButton_Click
    /// show the error instead of acting.
    /// </summary>
    private bool _isVersionTooOld = false;
    private EnvironmentConfig _envConfig;

    /// <summary>
    /// Builds every service before starting the button check, the carousel and polling, because
    /// those read the fields assigned here.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        
        // ウィンドウサイズと位置の設定
        this.Width = 1280;  // 初期幅を大きく設定
        this.Height = 720;  // 初期高さを大きく設定
        this.WindowStartupLocation = WindowStartupLocation.CenterScreen;  // 画面中央に配置
        
        // ウィンドウの最小サイズを設定（タイトルバーが見切れないように）
        this.MinWidth = 800;
        this.MinHeight = 600;
        
        // 環境設定を読み込む
        _envConfig = EnvironmentConfig.GetCurrentConfig();
        
        // 設定管理とアップデートシステムの初期化
        _settingsManager = new SettingsManager();
        // One client shared by the HTTP manifest provider, the download service and the banner
        // downloads; OnClosed disposes it.
        _httpClient = new HttpClient();
        
        // Manifestサービスを初期化（環境に応じてプロバイダーを切り替え）
        IManifestProvider manifestProvider;
        if (_envConfig.IsLocal)
        {
            var basePath = _envConfig.LocalManifestPath ?? "LocalData";
            if (!Path.IsPathRooted(basePath))
            {
                var executableDir = AppContext.BaseDirectory;
                // A relative path is resolved from three directories above the executable folder:
                // with a base directory of C:\app\bin\Debug\run\ the root is C:\app, so
                // "LocalData" becomes C:\app\LocalData.
                var projectRoot = Path.GetFullPath(Path.Combine(executableDir, "..", "..", ".."));
                basePath = Path.GetFullPath(Path.Combine(projectRoot, basePath));
            }
            manifestProvider = new LocalFileManifestProvider(basePath);
        }
        else
        {
            manifestProvider = new HttpManifestProvider(_httpClient, _envConfig.ManifestBaseUrl);
        }
        
        _manifestService = new ManifestService(manifestProvider);
        
        // GameLauncherを初期化
        _gameLauncher = new GameLauncher("DranoRenGame");
        // Subscribed before any launch, so a game exit can trigger a button-state recompute
        // through OnGameExited.
        _gameLauncher.GameExited += OnGameExited;
        
        // UpdaterPortとUpdateServiceを初期化（環境に応じて実装を切り替え）
        if (_envConfig.IsLocal)
        {
            // ローカル環境: LocalUpdaterPortを使用
            var integrityChecker = new IntegrityChecker();
            var updateService = new UpdateService(integrityChecker);
            
            var localAppPath = _envConfig.LocalApplicationPath ?? "LocalData/Application";
            // Same three-levels-up resolution as the manifest path, applied to the application
            // folder.
            if (!Path.IsPathRooted(localAppPath))
            {
                var executableDir = AppContext.BaseDirectory;
                var projectRoot = Path.GetFullPath(Path.Combine(executableDir, "..", "..", ".."));
                localAppPath = Path.GetFullPath(Path.Combine(projectRoot, localAppPath));
            }
            
            _updaterPort = new LocalUpdaterPort(integrityChecker, updateService, localAppPath);
        }
        else
        {
            // リモート/開発環境: HttpUpdaterPortを使用
            var integrityChecker = new IntegrityChecker();
            var updateService = new UpdateService(integrityChecker);
            // Task.Run keeps the load's continuations off the UI thread while the constructor waits.
            var bandwidthLimitKBps = Task.Run(() => _settingsManager.LoadSettingsAsync()).Result.BandwidthLimitKBps;
            // The bandwidth cap is read once here; a later change in settings does not reach this
            // DownloadService.
            var downloadService = new DownloadService(_httpClient, bandwidthLimitKBps);
            
            // 開発環境かどうかを判定
            var isDevelopment = _envConfig.Environment == PelvaVex.Settings.LauncherEnvironment.Development;
            // isDevelopment is true only for LauncherEnvironment.Development, so any other remote
            // environment passes false.
            _updaterPort = new HttpUpdaterPort(integrityChecker, updateService, downloadService, null, isDevelopment);
        }
        
        // ボタン状態の初期化
        _ = InitializeButtonStateAsync();
        
        // Not awaited, like the button check before it: the constructor returns while settings,
        // manifest and banners load in the background.
        InitializeBannerCarousel();
        
        // 定期的なマニフェストチェックを開始
        StartManifestPolling();
        
        // ウィンドウをアクティブにしたときにもマニフェストチェック
        this.Activated += OnWindowActivated;
    }

    /// <summary>
    /// Maps the button's Name to a program or shell target. An unknown name leaves program empty,
    /// so nothing is started. A start failure is reported in an error dialog.
    /// </summary>
    private void LaunchApplication(object sender, RoutedEventArgs e)
    {
        if (sender is Button button)
        {
            try
            {
                string program = "";
                
                // ボタンの名前に基づいて起動するプログラムを決定
                switch (button.Name)
                {
                    case "AppButton1":
                        program = "calc.exe";
                        break;
                    case "AppButton2":
                        program = "notepad.exe";
                        break;
                    case "AppButton3":
                        // Shell execution hands the web address to the system's default handler
                        // instead of starting it as an executable.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = "https://www.google.com",
                            UseShellExecute = true
                        });
                        return;
                    case "AppButton4":
                        // A URI scheme also needs shell execution, so this case returns here and
                        // skips the plain Process.Start below.
                        program = "ms-settings:";
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = program,
                            UseShellExecute = true
                        });
                        return;
                }

                if (!string.IsNullOrEmpty(program))
                {
                    // This overload starts the name without the shell, so it must be an executable
                    // that normal process lookup can find.
                    Process.Start(program);
                }
            }
            catch (Exception ex)
            {
                // エラーハンドリング：ユーザーに通知
                _ = ShowErrorAsync($"アプリケーションの起動に失敗しました。\n\n{ex.Message}", "起動エラー");
            }
        }
    }

    private void ExitApplication(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void TitleBar_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        // 左クリックが押された場合のみドラッグを開始する
        // ボタンなどのコントロール上でのクリックイベントは伝播しないため、
        // 他のコントロールの動作を妨げることはない
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void MinimizeWindow(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void CloseWindow(object sender, RoutedEventArgs e)
    {
        Close();
    }
    
    /// <summary>
    /// Stops both timers and the game launcher before releasing the shared HttpClient, then
    /// detaches the activation handler so activation can no longer trigger a poll.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _carouselTimer?.Dispose();
        _manifestPollingTimer?.Dispose();
        _gameLauncher?.Dispose();
        _httpClient?.Dispose();
        
        // イベントハンドラの登録解除
        this.Activated -= OnWindowActivated;
        
        base.OnClosed(e);
    }
    
    /// <summary>
    /// Loads settings once at startup; if the load throws, _settings stays null and the button
    /// falls back to Install.
    /// </summary>
    private async Task InitializeButtonStateAsync()
    {
        try
        {
            _settings = await _settingsManager.LoadSettingsAsync();
            await UpdateButtonStateAsync();
        }
        catch (Exception)
        {
            SetButtonState(ButtonState.Install);
        }
    }
    
    /// <summary>
    /// Chooses the button in order. No settings or any exception gives Install. A launcher below
    /// manifest.MinVersion sets _isVersionTooOld, shows the error and disables the button. Not
    /// installed, or no recorded version, gives Install. Otherwise the button is Update when
    /// CheckForUpdatesAsync finds a newer client, else Start. It is rerun after install, update,
    /// game exit and a poll that finds an update.
    /// </summary>
    private async Task UpdateButtonStateAsync()
    {
        if (_settings == null)
        {
            SetButtonState(ButtonState.Install);
            return;
        }
        
        try
        {
            // マニフェストを取得（ランチャーバージョンチェック用）
            var manifest = await _manifestService.FetchManifestAsync();
            
            // ランチャーバージョンチェック
            var currentLauncherVersion = GetCurrentLauncherVersion();
            // The launcher is checked before the game, so an outdated launcher blocks every action
            // whatever the install state.
            if (!_manifestService.MeetsMinimumVersion(currentLauncherVersion, manifest.MinVersion))
            {
                // ランチャーバージョンが古い場合
                _isVersionTooOld = true;
                await ShowVersionTooOldErrorAsync();
                
                // Disabling is posted to the UI thread because this method may resume on another
                // thread after its awaits.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (ActionButton != null)
                    {
                        ActionButton.IsEnabled = false;
                    }
                });
                
                // Returns before SetButtonState, so _currentButtonState and the icon keep whatever
                // they held before.
                return;
            }
            
            // Cleared on every passing check, so a manifest that lowers MinVersion lets the click
            // handler act again on the next recompute.
            _isVersionTooOld = false;
            
            // まず、インストールされているかどうかを確認
            var localStatus = await _updaterPort.GetStatusAsync(_settings);
            
            // インストールされていない場合はインストールボタンを表示
            if (!localStatus.IsInstalled)
            {
                SetButtonState(ButtonState.Install);
                return;
            }
            
            // インストールされている場合、バージョン情報を確認
            if (string.IsNullOrEmpty(localStatus.InstalledVersion))
            {
                // バージョン情報がない場合はインストールボタンを表示
                SetButtonState(ButtonState.Install);
                return;
            }
            
            // インストールされているが、アップデートをチェック
            var hasUpdate = await CheckForUpdatesAsync();
            // CheckForUpdatesAsync returns false on any error, so a failed check shows Start for
            // an installed game rather than Install.
            SetButtonState(hasUpdate ? ButtonState.Update : ButtonState.Start);
        }
        catch (Exception)
        {
            SetButtonState(ButtonState.Install);
        }
    }
    
    /// <summary>
    /// Fetches status and manifest again instead of reusing the caller's. A missing setting,
    /// missing install, missing version or any exception all return false, meaning no update.
    /// </summary>
    private async Task<bool> CheckForUpdatesAsync()
    {
        try
        {
            if (_settings == null)
                return false;
                
            // ローカル状態をチェック（UpdaterPort経由）
            var status = await _updaterPort.GetStatusAsync(_settings);
            
            // インストールされていない場合はアップデートなし
            if (!status.IsInstalled)
            {
                return false;
            }
            
            // Fetched after the status check, so an uninstalled game costs no manifest request
            // here.
            var manifest = await _manifestService.FetchManifestAsync();
            
            // インストールされているバージョンを取得（UpdaterPortが返すバージョンを使用）
            if (string.IsNullOrEmpty(status.InstalledVersion))
            {
                return false;
            }
            
            // バージョン比較は最新版、最低版の文字列比較ではなく、SemVerを使用
            return _manifestService.IsNewerVersion(status.InstalledVersion, manifest.Client.Version);
        }
        catch (Exception)
        {
            return false;
        }
    }
    
    /// <summary>
    /// Updates the field synchronously so a click right afterwards sees the new state, then swaps
    /// the icon on the UI thread; callers on any thread may use it.
    /// </summary>
    private void SetButtonState(ButtonState state)
    {
        _currentButtonState = state;
        
        // UIスレッドで実行
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (ActionButtonImage != null)
            {
                // Any state without its own image falls back to the Start image.
                string imagePath = state switch
                {
                    ButtonState.Install => "avares://PelvaVex/src/UI/Assets/Button/InstallButton.png",
                    ButtonState.Update => "avares://PelvaVex/src/UI/Assets/Button/UpdateButton.png",
                    ButtonState.Start => "avares://PelvaVex/src/UI/Assets/Button/StartButton.png",
                    _ => "avares://PelvaVex/src/UI/Assets/Button/StartButton.png"
                };
                
                try
                {
                    var uri = new Uri(imagePath);
                    // A missing or unreadable asset is ignored and the previous icon stays.
                    ActionButtonImage.Source = new Avalonia.Media.Imaging.Bitmap(AssetLoader.Open(uri, null));
                }
                catch (Exception)
                {
                    // エラーハンドリング
                }
            }
        });
    }
    
    /// <summary>
    /// async void because it is an event handler; exceptions from install and update are caught
    /// here and shown in a dialog.
    /// </summary>
    private async void ActionButton_Click(object sender, RoutedEventArgs e)
    {
        // エラーバージョンの場合はクリック処理をスキップ（ボタンは無効化されているため通常は発生しない）
        if (_isVersionTooOld)
        {
            await ShowVersionTooOldErrorAsync();
            return;
        }
        
        try
        {
            switch (_currentButtonState)
            {
                case ButtonState.Install:
                    await InstallGameAsync();
                    break;
                case ButtonState.Update:
                    await UpdateGameAsync();
                    break;
                case ButtonState.Start:
                    // StartGame is not awaited and reports its own errors, so they do not reach
                    // the catch below.
                    StartGame();
                    break;
            }
        }
        catch (Exception ex)
        {
            // エラーハンドリング：ユーザーに通知
            await ShowErrorAsync($"操作中にエラーが発生しました。\n\n{ex.Message}", "エラー");
        }
    }
    
    /// <summary>
    /// Shows progress and disables the button for the duration. The finally block restores both
    /// whether the install succeeds or fails, and success recomputes the button from the new
    /// install status.
    /// </summary>
    private async Task InstallGameAsync()
    {
        if (_settings == null)
            return;
            
        try
        {
            // 進捗UIを表示
            ShowProgressUI(true);
            // The button stays disabled until the finally block, so a second click cannot start
            // another run meanwhile; no cancellation is possible because CancellationToken.None is
            // passed.
            SetActionButtonEnabled(false);
            
            // マニフェストを取得
            var manifest = await _manifestService.FetchManifestAsync();
            
            // 進捗レポーターを作成
            var progress = new Progress<ProgressInfo>(info => UpdateProgressUI(info));
            
            // インストール実行（UpdaterPort経由）
            await _updaterPort.EnsureInstalledAsync(manifest, _settings, progress, CancellationToken.None);
            
            // ボタン状態を更新
            await UpdateButtonStateAsync();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync($"ゲームのインストールに失敗しました。\n\n{ex.Message}", "インストールエラー");
        }
        finally
        {
            ShowProgressUI(false);
            SetActionButtonEnabled(true);
        }
    }
    
    /// <summary>
    /// Mirrors InstallGameAsync but calls ApplyUpdateAsync on the port; the same progress, disable
    /// and recompute steps apply.
    /// </summary>
    private async Task UpdateGameAsync()
    {
        if (_settings == null)
            return;
                
        try
        {
            // 進捗UIを表示
            ShowProgressUI(true);
            SetActionButtonEnabled(false);
            
            // マニフェストを取得
            var manifest = await _manifestService.FetchManifestAsync();
            
            // 進捗レポーターを作成
            var progress = new Progress<ProgressInfo>(info => UpdateProgressUI(info));
            
            // アップデート実行（UpdaterPort経由）
            await _updaterPort.ApplyUpdateAsync(manifest, _settings, progress, CancellationToken.None);
            
            // ボタン状態を更新
            await UpdateButtonStateAsync();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync($"ゲームのアップデートに失敗しました。\n\n{ex.Message}", "アップデートエラー");
        }
        finally
        {
            ShowProgressUI(false);
            SetActionButtonEnabled(true);
        }
    }
    
    /// <summary>
    /// Builds &lt;InstallPath&gt;/Windows/DranoRenZone.exe and checks that it exists before handing
    /// it to GameLauncher; the button is recomputed later through OnGameExited.
    /// </summary>
    private async void StartGame()
    {
        if (_settings == null)
            return;
        
        // The InvalidOperationException catch must stay before the general one, or the
        // already-running case would be reported as a launch error.
        try
        {
            // ゲーム実行ファイルのパスを取得
            string gameExecutablePath = Path.Combine(_settings.InstallPath, "Windows", "DranoRenZone.exe");
            
            // ファイルが存在するか確認
            if (!File.Exists(gameExecutablePath))
            {
                await ShowErrorAsync("ゲーム実行ファイルが見つかりません。\n\nゲームが正しくインストールされているか確認してください。", "起動エラー");
                return;
            }
            
            // GameLauncherを使ってゲームを起動（プロセス管理付き）
            _gameLauncher.LaunchGame(gameExecutablePath);
        }
        catch (InvalidOperationException)
        {
            // ゲームが既に起動している場合
            await ShowWarningAsync("ゲームは既に起動しています。", "起動済み");
        }
        catch (Exception ex)
        {
            await ShowErrorAsync($"ゲームの起動に失敗しました。\n\n{ex.Message}", "起動エラー");
        }
    }
    
    /// <summary>
    /// Loads banners and hides the wrapper if there are none. Otherwise it fills the images and
    /// dots and starts the auto-advance timer. Any exception leaves the carousel as it is.
    /// </summary>
    private async void InitializeBannerCarousel()
    {
        try
        {
            // バナー画像リストを読み込む
            await LoadBannerImagesAsync();
            
            // 画像がない場合は何もしない
            if (_bannerImages.Count == 0)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (BannerWrapper != null)
                    {
                        BannerWrapper.IsVisible = false;
                    }
                });
                return;
            }
            
            // バナーを表示
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (BannerWrapper != null)
                {
                    BannerWrapper.IsVisible = true;
                }
            });
            
            // カルーセルの画像を設定
            UpdateCarouselImages();
            
            // インジケーターを設定
            UpdateCarouselIndicators();
            
            // 自動スライドタイマーを開始（5秒ごとに切り替え）
            _carouselTimer = new System.Threading.Timer(
                callback: AutoAdvanceCarousel,
                state: null,
                dueTime: TimeSpan.FromSeconds(5),
                period: TimeSpan.FromSeconds(5)
            );
        }
        catch (Exception)
        {
            // エラーハンドリング
        }
    }
    
    /// <summary>
    /// Also stores the fetched manifest in _currentManifest, so a later poll with the same version
    /// skips a redundant refresh. A null manifest, an empty banner list or a failed fetch empties
    /// both lists.
    /// </summary>
    private async Task LoadBannerImagesAsync()
    {
        try
        {
            // マニフェストからバナー情報を取得
            var manifest = await _manifestService.FetchManifestAsync();
            _currentManifest = manifest; // 現在のマニフェストを保存
            
            if (manifest?.Banners != null && manifest.Banners.Length > 0)
            {
                // _bannerImages is cleared first, as a poll may already have filled it.
                _banners = manifest.Banners.ToList();
                
                // 画像URLリストも更新（後方互換性のため）
                _bannerImages.Clear();
                // Rebuilds _bannerImages in _banners order to keep the two lists index-aligned.
                foreach (var banner in _banners)
                {
                    _bannerImages.Add(banner.ImageUrl);
                }
            }
            else
            {
                // Empty lists are what InitializeBannerCarousel reads as the signal to hide the
                // banner area.
                _banners.Clear();
                _bannerImages.Clear();
            }
        }
        catch (Exception)
        {
            _banners.Clear();
            _bannerImages.Clear();
        }
    }
    
    /// <summary>
    /// async void. Images download one after another, and ItemsSource is set only after all finish,
    /// so new items appear only when the last download ends. An image that fails is skipped, so the
    /// carousel can hold fewer items than _bannerImages.
    /// </summary>
    private async void UpdateCarouselImages()
    {
        if (BannerCarousel == null)
            return;
        
        // 各画像を個別のコントロールとして追加
        var imageControls = new List<Control>();
        for (int i = 0; i < _bannerImages.Count; i++)
        {
            var imageUrl = _bannerImages[i];
            // Index into _banners, not into the carousel, so a click opens the right link even
            // when an earlier image was skipped.
            int bannerIndex = i; // クロージャー用にキャプチャ
            
            try
            {
                // 画像を非同期でダウンロード
                using (var response = await _httpClient.GetAsync(imageUrl))
                {
                    // A non-success status throws and drops only this image.
                    response.EnsureSuccessStatusCode();
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    {
                        // The bitmap is decoded from the response stream before the using blocks
                        // close it.
                        var bitmap = new Avalonia.Media.Imaging.Bitmap(stream);
                        
                        // 各画像用のImageコントロールを作成
                        var image = new Image
                        {
                            Source = bitmap,
                            Stretch = Avalonia.Media.Stretch.Fill,
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            VerticalAlignment = VerticalAlignment.Stretch
                        };
                        
                        // クリック可能なボタンを作成（画像をラップ）
                        var clickableButton = new Button
                        {
                            Content = image,
                            Background = Brushes.Transparent,
                            BorderThickness = new Thickness(0),
                            Padding = new Thickness(0),
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            VerticalAlignment = VerticalAlignment.Stretch,
                            HorizontalContentAlignment = HorizontalAlignment.Stretch,
                            VerticalContentAlignment = VerticalAlignment.Stretch,
                            Cursor = new Cursor(StandardCursorType.Hand),
                            Opacity = 1.0
                        };
                        
                        // ホバー効果を追加
                        clickableButton.PointerEntered += (s, e) =>
                        {
                            // Dims the banner to 80% opacity while the pointer is over it.
                            if (s is Button btn)
                                btn.Opacity = 0.8;
                        };
                        clickableButton.PointerExited += (s, e) =>
                        {
                            if (s is Button btn)
                                btn.Opacity = 1.0;
                        };
                        
                        // クリックイベントを追加
                        clickableButton.Click += (sender, e) =>
                        {
                            OnBannerClick(bannerIndex);
                        };
                        
                        imageControls.Add(clickableButton);
                    }
                }
            }
            catch (Exception)
            {
                // エラーハンドリング（個別の画像エラーはスキップ）
            }
        }
        
        BannerCarousel.ItemsSource = imageControls;
        // Restores the current position after the items are replaced.
        BannerCarousel.SelectedIndex = _currentBannerIndex;
    }
    
    /// <summary>
    /// Rebuilds every dot on each call, so it must be rerun whenever the count or
    /// _currentBannerIndex changes. The dot at _currentBannerIndex is white, and the rest are
    /// half-transparent gray.
    /// </summary>
    private void UpdateCarouselIndicators()
    {
        if (CarouselIndicators == null)
            return;
        
        CarouselIndicators.Children.Clear();
        
        for (int i = 0; i < _bannerImages.Count; i++)
        {
            // Copied per iteration so each dot's press handler jumps to its own position.
            var index = i;
            var isSelected = (i == _currentBannerIndex);
            
            // インジケータードットを作成
            var indicator = new Border
            {
                Width = 8,
                Height = 8,
                CornerRadius = new CornerRadius(4),
                Background = isSelected ? new SolidColorBrush(Colors.White) : new SolidColorBrush(Colors.Gray, 0.5),
                
                Cursor = new Cursor(StandardCursorType.Hand),
                Opacity = 1.0
            };
            
            // ホバー効果を追加
            indicator.PointerEntered += (s, e) =>
            {
                if (s is Border border)
                    border.Opacity = 0.7;
            };
            indicator.PointerExited += (s, e) =>
            {
                if (s is Border border)
                    border.Opacity = 1.0;
            };
            
            // クリックイベントを追加
            indicator.PointerPressed += (s, e) =>
            {
                _currentBannerIndex = index;
                // Goes through UpdateCarouselPosition, which moves the carousel and rebuilds these
                // dots.
                UpdateCarouselPosition();
            };
            
            CarouselIndicators.Children.Add(indicator);
        }
    }
    
    /// <summary>
    /// Timer callback on a thread-pool thread; the work is posted to the UI thread because
    /// NextBanner touches controls.
    /// </summary>
    private void AutoAdvanceCarousel(object? state)
    {
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            NextBanner();
        });
    }
    
    private void PrevBanner_Click(object sender, RoutedEventArgs e)
    {
        PrevBanner();
    }
    
    private void NextBanner_Click(object sender, RoutedEventArgs e)
    {
        NextBanner();
    }
    
    private void PrevBanner()
    {
        if (_bannerImages.Count == 0)
            return;
            
        // Adding Count before the modulo keeps the result non-negative: with 3 banners, index 0
        // becomes (0 - 1 + 3) % 3 = 2.
        _currentBannerIndex = (_currentBannerIndex - 1 + _bannerImages.Count) % _bannerImages.Count;
        UpdateCarouselPosition();
    }
    
    private void NextBanner()
    {
        if (_bannerImages.Count == 0)
            return;
            
        // Wraps past the end: with 3 banners, index 2 becomes 3 % 3 = 0.
        _currentBannerIndex = (_currentBannerIndex + 1) % _bannerImages.Count;
        UpdateCarouselPosition();
    }
    
    /// <summary>
    /// Single place that applies _currentBannerIndex to both the carousel and the dots.
    /// </summary>
    private void UpdateCarouselPosition()
    {
        if (BannerCarousel != null)
        {
            BannerCarousel.SelectedIndex = _currentBannerIndex;
        }
        UpdateCarouselIndicators();
    }
    
    private void OnBannerClick(int bannerIndex)
    {
        try
        {
            // Checked against _banners because a poll can replace the list after the click
            // handlers were built.
            if (bannerIndex >= 0 && bannerIndex < _banners.Count)
            {
                // Only absolute http and https addresses are opened; anything else is ignored
                // silently, as are start failures.
                var banner = _banners[bannerIndex];
                // デフォルトブラウザでURLを開く（http/https のみ）
                if (Uri.TryCreate(banner.Url, UriKind.Absolute, out var uri) &&
                    (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = uri.AbsoluteUri,
                        UseShellExecute = true
                    });
                }
            }
        }
        catch (Exception)
        {}
    }
    
    /// <summary>
    /// 定期的なマニフェストチェックを開始
    /// </summary>
    private void StartManifestPolling()
    {
        // The async lambda returns at its first await, so the timer does not wait for a poll to
        // finish before scheduling the next tick; PollManifestAsync catches its own errors.
        _manifestPollingTimer = new System.Threading.Timer(
            callback: async _ => await PollManifestAsync(),
            state: null,
            dueTime: TimeSpan.FromSeconds(30), // 30秒後に初回チェック
            period: TimeSpan.FromMinutes(5)    // 5分ごとに定期チェック
        );
    }
    
    /// <summary>
    /// ウィンドウアクティベート時のマニフェストチェック
    /// </summary>
    private async void OnWindowActivated(object? sender, EventArgs e)
    {
        // 前回のチェックからクールダウン時間が経過している場合のみチェック
        if (DateTime.Now - _lastManifestCheck >= _manifestCheckCooldown)
        {
            // For example, a successful poll 40 seconds ago skips this one, while after 60 seconds
            // or more it runs. Failed fetches leave the timestamp unchanged, so the next
            // activation retries.
            await PollManifestAsync();
        }
    }
    
    /// <summary>
    /// マニフェストをポーリングして変更を検出
    /// </summary>
    private async Task PollManifestAsync()
    {
        try
        {
            var newManifest = await _manifestService.FetchManifestAsync();
            // Stamped only after the fetch succeeds.
            _lastManifestCheck = DateTime.Now;
            
            // バージョンが変わっていたら更新
            if (_currentManifest == null || newManifest.Version != _currentManifest.Version)
            {
                // A null current manifest counts as a change, so the first successful poll after a
                // failed startup load refreshes the UI.
                _currentManifest = newManifest;
                
                // UIを更新
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // バナーを更新
                    if (newManifest.Banners != null && newManifest.Banners.Length > 0)
                    {
                        // When the new manifest has no banners, the ones already displayed are
                        // kept unchanged.
                        UpdateBannersFromManifest(newManifest.Banners);
                    }
                    
                    // ゲームの最新バージョンが利用可能かチェック
                    CheckForGameUpdate(newManifest);
                });
            }
        }
        catch (Exception)
        {
            // ポーリング中のエラーは無視（バックグラウンド処理のため）
        }
    }
    
    /// <summary>
    /// マニフェストからバナーを更新
    /// </summary>
    private void UpdateBannersFromManifest(BannerInfo[] newBanners)
    {
        // Runs on the UI thread, called from PollManifestAsync. It rebuilds both lists, shows or
        // hides the wrapper, clamps the index, and redraws the images and dots.
        try
        {
            // バナーリストをクリア
            _banners.Clear();
            _bannerImages.Clear();
            
            // 新しいバナー情報を設定
            if (newBanners != null && newBanners.Length > 0)
            {
                // Replaces _banners with a fresh list; handlers built earlier read the new entries
                // through OnBannerClick's bounds check.
                _banners = newBanners.ToList();
                foreach (var banner in _banners)
                {
                    _bannerImages.Add(banner.ImageUrl);
                }
            }
            
            // バナーが空の場合は非表示
            if (_bannerImages.Count == 0)
            {
                // Hidden rather than removed, so a later poll that brings banners back can show it
                // again.
                if (BannerWrapper != null)
                {
                    BannerWrapper.IsVisible = false;
                }
                return;
            }
            
            // バナーを表示
            if (BannerWrapper != null)
            {
                BannerWrapper.IsVisible = true;
            }
            
            // 現在のインデックスが範囲外の場合はリセット
            if (_currentBannerIndex >= _bannerImages.Count)
            {
                // For example, shrinking from 5 banners to 2 with index 3 resets it to 0, while an
                // index of 1 is kept.
                _currentBannerIndex = 0;
            }
            
            UpdateCarouselImages();
            UpdateCarouselIndicators();
        }
        catch (Exception)
        {}
    }
    
    /// <summary>
    /// ゲームの更新をチェック
    /// </summary>
    private async void CheckForGameUpdate(Manifest manifest)
    {
        // Recomputes the button only when the installed version is older than the manifest's
        // client version; otherwise the button is left as it is, and failures are swallowed.
        try
        {
            if (_settings == null)
                return;
                
            var status = await _updaterPort.GetStatusAsync(_settings);
            if (status.IsInstalled && status.InstalledVersion != null &&
                _manifestService.IsNewerVersion(status.InstalledVersion, manifest.Client.Version))
            {
                // アップデートボタンの状態を更新
                await UpdateButtonStateAsync();
            }
        }
        catch (Exception)
        {}
    }
    
    /// <summary>
    /// 進捗UIの表示/非表示を切り替え
    /// </summary>
    private void ShowProgressUI(bool show)
    {
        // Posted to the UI thread so any caller may use it. Showing also resets the bar and texts,
        // so values from an earlier run do not linger.
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (ProgressPanel != null)
            {
                ProgressPanel.IsVisible = show;
            }
            
            // UIが表示される時にリセット
            if (show)
            {
                if (ProgressBar != null)
                    ProgressBar.Value = 0;
                
                if (ProgressStatusText != null)
                    ProgressStatusText.Text = "準備中...";
                
                if (ProgressPercentageText != null)
                    ProgressPercentageText.Text = "0%";
                
                if (ProgressDetailsText != null)
                    ProgressDetailsText.Text = "";
            }
        });
    }
    
    /// <summary>
    /// 進捗UIを更新
    /// </summary>
    private void UpdateProgressUI(ProgressInfo info)
    {
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (ProgressBar != null)
            {
                ProgressBar.Value = info.Percentage;
            }
            
            if (ProgressStatusText != null)
            {
                ProgressStatusText.Text = info.CurrentOperation;
            }
            
            if (ProgressPercentageText != null)
            {
                // パーセンテージとファイルサイズ情報を表示
                string sizeInfo = "";
                // Size text is added only when the total is positive, that is, known.
                if (info.TotalBytes > 0)
                {
                    // 1048576 bytes is one MiB, so 52428800 bytes shows as 50.0 MB.
                    double downloadedMB = info.BytesDownloaded / 1048576.0;
                    double totalMB = info.TotalBytes / 1048576.0;
                    sizeInfo = $" ({downloadedMB:F1} MB / {totalMB:F1} MB)";
                }
                ProgressPercentageText.Text = $"{info.Percentage}%{sizeInfo}";
            }
            
            if (ProgressDetailsText != null)
            {
                string details = "";
                
                // 速度情報
                if (info.SpeedBytesPerSecond > 0)
                {
                    double speedMBps = info.SpeedBytesPerSecond / 1048576.0;
                    details = $"速度: {speedMBps:F2} MB/s";
                }
                
                // 残り時間
                if (info.EstimatedTimeRemaining.HasValue)
                {
                    var remaining = info.EstimatedTimeRemaining.Value;
                    // For example, 1 h 5 min 30 s shows hours and minutes, 5 min 30 s shows
                    // minutes and seconds, and 45 s shows seconds only.
                    if (remaining.TotalHours >= 1)
                    {
                        details += $" | 残り時間: {remaining.Hours}時間{remaining.Minutes}分";
                    }
                    else if (remaining.TotalMinutes >= 1)
                    {
                        details += $" | 残り時間: {remaining.Minutes}分{remaining.Seconds}秒";
                    }
                    else
                    {
                        details += $" | 残り時間: {remaining.Seconds}秒";
                    }
                }
                
                ProgressDetailsText.Text = details;
            }
        });
    }
    
    /// <summary>
    /// アクションボタンの有効/無効を設定
    /// </summary>
    private void SetActionButtonEnabled(bool enabled)
    {
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (ActionButton != null)
            {
                ActionButton.IsEnabled = enabled;
                // Half opacity marks the disabled state visually.
                ActionButton.Opacity = enabled ? 1.0 : 0.5;
            }
        });
    }
    
    /// <summary>
    /// 警告ダイアログを表示
    /// </summary>
    private async Task ShowWarningAsync(string message, string title = "警告")
    {
        await MessageDialog.ShowWarning(this, message, title);
    }
    
    /// <summary>
    /// エラーダイアログを表示
    /// </summary>
    private async Task ShowErrorAsync(string message, string title = "エラー")
    {
        await MessageDialog.ShowError(this, message, title);
    }
    
    /// <summary>
    /// ゲーム終了時のイベントハンドラ
    /// </summary>
    private async void OnGameExited(object? sender, EventArgs e)
    {
        // The event may arrive off the UI thread, so the recompute is marshalled there; errors are
        // swallowed because nothing awaits this handler.
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            try
            {
                // ボタン状態を再計算（プロセスハンドル閉鎖後に実行）
                await UpdateButtonStateAsync();
            }
            catch (Exception)
            {
                // エラーハンドリング
            }
        });
    }
    
    /// <summary>
    /// 現在のランチャーバージョンを取得します
    /// </summary>
    private string GetCurrentLauncherVersion()
    {
        // The launcher's own version, compared with the manifest's MinVersion in
        // UpdateButtonStateAsync.
        return BuildConfig.LauncherVersion;
    }
    
    /// <summary>
    /// ランチャーバージョンが古い場合のエラーダイアログを表示します
    /// </summary>
    private async Task ShowVersionTooOldErrorAsync()
    {
        await ShowErrorAsync("お使いのランチャーのバージョンが古いため\n\n公式サイトから最新版のランチャーを再度インストールしてください。", "エラー");
    }

    /// <summary>
    /// The three action-button modes; SetButtonState maps each to an icon, and ActionButton_Click
    /// maps each to an operation.
    /// </summary>
    private enum ButtonState
    {
        Install,
        Update,
        Start
    }
}
