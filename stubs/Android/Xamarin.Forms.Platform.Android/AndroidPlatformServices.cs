// Stands in for Xamarin.Forms' Android platform services: the main looper, timers, named font sizes, device info.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    internal sealed class AndroidPlatformServices : IPlatformServices
    {
        private static readonly HttpClient _http = new HttpClient();

        public bool IsInvokeRequired => !Looper.MainLooper.IsCurrentThread;

        /// <summary>
        /// Always Light, where Xamarin.Forms on Android follows the system's night mode.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => Looper.MainLooper.Post(action);

        public Ticker CreateTicker() => new LooperTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// Android's sizes in scaled pixels; entries default larger than labels and buttons.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro:
                    return 10;
                case NamedSize.Small:
                    return 14;
                case NamedSize.Medium:
                    return 18;
                case NamedSize.Large:
                    return 22;
                case NamedSize.Body:
                case NamedSize.Subtitle:
                    return 16;
                case NamedSize.Caption:
                    return 12;
                case NamedSize.Header:
                    return 96;
                case NamedSize.Title:
                    return 24;
                default:
                    return typeof(Entry).IsAssignableFrom(targetElementType) || typeof(Editor).IsAssignableFrom(targetElementType) || typeof(SearchBar).IsAssignableFrom(targetElementType) ? 18 : 14;
            }
        }

        public Xamarin.Forms.Color GetNamedColor(string name) => Xamarin.Forms.Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            var response = await _http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Throws, where Xamarin.Forms on Android returns the app's isolated storage.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("No isolated storage on the Android stand-in.");

        /// <summary>
        /// Throws for every URI, where Android would open it in an app that handles it.
        /// </summary>
        public void OpenUriAction(Uri uri) => throw new global::Android.App.ActivityNotFoundException(uri.ToString());

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Looper.MainLooper.PostDelayed(() =>
            {
                if (callback())
                    StartTimer(interval, callback);
            }, (long)interval.TotalMilliseconds);
        }

        public void QuitApplication() => throw new NotSupportedException("Android apps are closed by the system.");

        /// <summary>
        /// Text views measure their text; other views have no native content.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            // Estimates only label and button text and an input's placeholder with the
            // approximating Paint, not an entry's typed text; Xamarin.Forms on Android has the
            // native view measure itself. E.g. text 300 pixels wide under a width constraint of
            // 100 gives width 100, 3 lines and height 3 times fontSize times 1.2.
            string text = (view as Label)?.Text ?? (view as Button)?.Text ?? (view as InputView)?.Placeholder;
            double fontSize = (view as Label)?.FontSize ?? (view as Button)?.FontSize ?? (view as Entry)?.FontSize ?? 14;
            if (text == null)
                return new SizeRequest(Size.Zero);

            var bounds = new global::Android.Graphics.Rect();
            new Paint { TextSize = (float)fontSize }.GetTextBounds(text, 0, text.Length, bounds);
            double width = Math.Min(bounds.Width(), double.IsInfinity(widthConstraint) ? double.MaxValue : widthConstraint);
            int lines = bounds.Width() > width && width > 0 ? (int)Math.Ceiling(bounds.Width() / width) : 1;
            return new SizeRequest(new Size(width, lines * fontSize * 1.2));
        }

        private sealed class LooperTicker : Ticker
        {
            private int _run;

            protected override void EnableTimer()
            {
                int run = Interlocked.Increment(ref _run);
                Tick(run);
            }

            protected override void DisableTimer() => Interlocked.Increment(ref _run);

            private void Tick(int run)
            {
                Looper.MainLooper.PostDelayed(() =>
                {
                    if (run != _run)
                        return;
                    SendSignals();
                    Tick(run);
                }, 16);
            }
        }
    }

    internal sealed class AndroidDeviceInfo : DeviceInfo
    {
        private static global::Android.Util.DisplayMetrics Metrics => Resources.System.DisplayMetrics;

        public override Size PixelScreenSize => new Size(Metrics.WidthPixels, Metrics.HeightPixels);

        public override Size ScaledScreenSize => new Size(Metrics.WidthPixels / Metrics.Density, Metrics.HeightPixels / Metrics.Density);

        public override double ScalingFactor => Metrics.Density;
    }

    /// <summary>
    /// The device styles of Android's text appearances (Large 22, Medium 18, Small 14, list item 16).
    /// </summary>
    internal sealed class ResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            return new ResourceDictionary
            {
                [Device.Styles.TitleStyleKey] = LabelStyle(22),
                [Device.Styles.SubtitleStyleKey] = LabelStyle(18),
                [Device.Styles.BodyStyleKey] = LabelStyle(14),
                [Device.Styles.CaptionStyleKey] = LabelStyle(14),
                [Device.Styles.ListItemTextStyleKey] = LabelStyle(16),
                [Device.Styles.ListItemDetailTextStyleKey] = LabelStyle(14)
            };
        }

        private static Style LabelStyle(double fontSize)
        {
            return new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontSizeProperty, Value = fontSize } } };
        }
    }
}
