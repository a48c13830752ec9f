/*
 * Runs an installer window: Install fetches a setup executable through Payload, runs it silently
 * on a worker thread and shows each stage through SetState, which sets the status text, progress
 * bar and button together. Each render frame writes the elapsed seconds into the backdrop shader's
 * P0.X to animate it. Static flags set before construction choose the mode: AutoStart begins
 * installing once the window loads and closes it on success, while ShotMode skips the animation so
 * RenderShots can save the four states as PNG files. Installed becomes true only on exit code 0,
 * and then the button closes the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace PcbInstaller
{
    public partial class MainWindow : Window
    {
        // Задаются App до создания окна.
        public static bool ShotMode;    // /PCBSHOT: окно не показывается, только снимки состояний
        public static bool AutoStart;   // /PCBAUTO, /PCBUPDATE: установка сразу, по успеху окно закрывается

        // Сетап отработал с кодом 0 — отсюда код выхода App в авто-режиме.
        public bool Installed { get; private set; }

        private const string Ready = "Всё готово к установке.";
        private const string Downloading = "Скачиваю файлы программы…";
        private const string Installing = "Устанавливаю…";
        private const string Done = "Готово! Программа установлена.";

        private readonly LavaEffect lava = new LavaEffect();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Guards Install against re-entry, so a second click or an AutoStart run already in
        /// progress returns at once instead of starting another download.
        /// </summary>
        private bool busy;

        public MainWindow()
        {
            InitializeComponent();
            Backdrop.Effect = lava;
            VersionText.Text = "Версия " + App.SetupVersion;
            SetState(Ready, 0, "Установить");
            // В режиме снимков лава стоит, чтобы снимки выходили одинаковыми.
            if (!ShotMode) CompositionTarget.Rendering += Animate;
            // Install starts only after the window has loaded, not from inside the constructor.
            if (AutoStart) Loaded += (_, __) => Install();
        }

        // Лава течёт: P0.X — секунды с создания окна, остальное как было.
        private void Animate(object sender, EventArgs e)
        {
            Point4D p = lava.P0;
            // P0 is a Point4D struct, so it is copied, changed and assigned back as a whole; only
            // X changes.
            p.X = clock.Elapsed.TotalSeconds;
            lava.P0 = p;
        }

        // Одно состояние окна: статус, полоса и надпись кнопки (null — кнопка неактивна).
        private void SetState(string status, double progress, string button)
        {
            StatusText.Text = status;
            Bar.Value = progress;
            // A null label disables the button and leaves its previous content in place.
            ActionButton.IsEnabled = button != null;
            if (button != null) ActionButton.Content = button;
        }

        private void Action_Click(object sender, RoutedEventArgs e)
        {
            if (Installed) Close(); else Install();
        }

        // Скачать (или достать из себя) сетап, поставить тихо и дождаться его кода.
        private async void Install()
        {
            if (busy) return;
            busy = true;
            // An exception from fetching or starting the setup keeps the current bar value, shows
            // its message and offers a retry; the finally always clears busy.
            try
            {
                SetState(Downloading, 0, null);
                // The Progress callback is posted to the UI thread's context, so the lambda can
                // set Bar.Value directly.
                string exe = await Payload.FetchAsync(new Progress<double>(v => Bar.Value = v));
                SetState(Installing, 1, null);
                int code = await Task.Run(() =>
                {
                    // The downloaded setup is deleted whether it ran, failed to start or threw,
                    // and any exception still reaches the outer catch.
                    try
                    {
                        var psi = new ProcessStartInfo(exe, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART") { UseShellExecute = false };
                        // The blocking wait runs inside Task.Run so the window keeps responding
                        // until the setup exits.
                        using (var p = Process.Start(psi)) { p.WaitForExit(); return p.ExitCode; }
                    }
                    finally { Payload.Delete(exe); }
                });
                // Any non-zero code, for example 1, leaves Installed false, so the next click runs
                // Install again instead of closing.
                Installed = code == 0;
                if (!Installed) SetState("Установка не удалась (код " + code + "). Нажми «Попробовать снова».", 1, "Попробовать снова");
                else if (AutoStart) Close();
                else SetState(Done, 1, "Закрыть");
            }
            catch (Exception ex) { SetState(ex.Message, Bar.Value, "Попробовать снова"); }
            finally { busy = false; }
        }

        // /PCBSHOT=<папка>: по PNG на каждое состояние установки, окно не показывается.
        public void RenderShots(string path)
        {
            Directory.CreateDirectory(path);
            Shot(path, "1-ready", Ready, 0, "Установить");
            Shot(path, "2-downloading", Downloading, 0.4, null);
            Shot(path, "3-installing", Installing, 1, null);
            Shot(path, "4-done", Done, 1, "Закрыть");
        }

        private void Shot(string dir, string name, string status, double progress, string button)
        {
            SetState(status, progress, button);
            // The window is never shown, so layout is forced at the window's own Width and Height
            // before rendering; otherwise the content would have no arranged size.
            var root = (FrameworkElement)Content;
            var size = new Size(Width, Height);
            root.Measure(size);
            root.Arrange(new Rect(size));
            root.UpdateLayout();
            // Sizes are truncated to whole pixels, and at 96 DPI one device-independent unit is
            // one pixel.
            var bmp = new RenderTargetBitmap((int)Width, (int)Height, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(root);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            // File.Create overwrites an existing file with the same name.
            using (var f = File.Create(Path.Combine(dir, name + ".png"))) png.Save(f);
        }
    }
}
