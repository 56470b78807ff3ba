// Stand-in for ExoPlayer 2, which cannot be had without Android: a player that, when prepared, asks the
// media item's address over HTTP and is ready when it answers, idle when it fails; it decodes nothing.
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Android.Content;
using Android.Widget;

namespace Com.Google.Android.Exoplayer2
{
    public class ExoPlayer
    {
        public const int StateIdle = 1;
        public const int StateBuffering = 2;
        public const int StateReady = 3;
        public const int StateEnded = 4;
    }

    public class MediaItem
    {
        public global::Android.Net.Uri Uri { get; private init; }   // HOST

        public static MediaItem FromUri(global::Android.Net.Uri uri) => new MediaItem { Uri = uri };
    }

    public class DefaultLoadControl
    {
        public class Builder
        {
            /// <summary>
            /// The buffer durations are ignored, as SetLoadControl ignores the control, so
            /// buffering never depends on them as in ExoPlayer.
            /// </summary>
            public Builder SetBufferDurationsMs(int minBufferMs, int maxBufferMs, int bufferForPlaybackMs, int bufferForPlaybackAfterRebufferMs) => this;
            public DefaultLoadControl Build() => new DefaultLoadControl();
        }
    }

    public class SimpleExoPlayer
    {
        static readonly HttpClient http = new();
        bool released;

        public bool PlayWhenReady { get; set; }
        public int PlaybackState { get; private set; } = ExoPlayer.StateIdle;
        public bool IsPlaying => PlaybackState == ExoPlayer.StateReady && PlayWhenReady;
        public MediaItem CurrentMediaItem { get; private set; }

        public event EventHandler PlaybackStateChanged;

        public void SetMediaItem(MediaItem item) => CurrentMediaItem = item;
        public void Play() => PlayWhenReady = true;
        public void Pause() => PlayWhenReady = false;

        public void Release()
        {
            released = true;
            PlayWhenReady = false;
        }

        public void Prepare()
        {
            var item = CurrentMediaItem;
            SetState(ExoPlayer.StateBuffering);
            Task.Run(async () =>
            {
                bool answered;
                try
                {
                    using var answer = await http.GetAsync(item.Uri.ToString(), HttpCompletionOption.ResponseHeadersRead);
                    answered = answer.IsSuccessStatusCode;
                }
                catch (Exception)
                {
                    answered = false;
                }
                // Raises PlaybackStateChanged on a thread-pool task, unlike ExoPlayer, which calls
                // its listeners on the application thread.
                if (item == CurrentMediaItem && !released) SetState(answered ? ExoPlayer.StateReady : ExoPlayer.StateIdle);
            });
        }

        void SetState(int state)
        {
            if (state == PlaybackState) return;
            PlaybackState = state;
            PlaybackStateChanged?.Invoke(this, EventArgs.Empty);
        }

        public class Builder
        {
            public Builder(Context context) { }

            public Builder SetLoadControl(DefaultLoadControl loadControl) => this;
            public SimpleExoPlayer Build() => new SimpleExoPlayer();
        }
    }
}

namespace Com.Google.Android.Exoplayer2.UI
{
    public class PlayerView(Context context) : FrameLayout(context)
    {
        public bool UseController { get; set; }
        public int ResizeMode { get; set; }
        public SimpleExoPlayer Player { get; set; }
        public bool IsControllerVisible { get; private set; } = true;

        /// <summary>
        /// Only clears the flag; the real view also hides its controller on screen.
        /// </summary>
        public void HideController() => IsControllerVisible = false;
    }

    public class AspectRatioFrameLayout
    {
        public const int ResizeModeFill = 3;
    }
}

namespace Com.Google.Android.Exoplayer2.Analytics { }

namespace Com.Google.Android.Exoplayer2.Extractor { }
