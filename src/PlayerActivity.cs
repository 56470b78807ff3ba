/*
 * Plays streams from an M3U playlist in a landscape, full-screen activity. The playlist is
 * downloaded from the URL in the "M3U_URL" intent extra and parsed into channel lists keyed by
 * group title. The lists are shown in a translucent overlay above an ExoPlayer view, with a
 * horizontal group list, a vertical channel list, a search box and a favorites button. Picking a
 * channel sets currentChannelUrl, which the player's state listener reuses to restart the stream
 * when it goes idle or ends, at most once every two seconds. Favorites persist as JSON in shared
 * preferences, and Back steps from full screen to the overlay to the login screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net.Http;

using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Text;
using Android.Graphics;
using AndroidX.RecyclerView.Widget;
using Newtonsoft.Json;
using Android.Views.InputMethods;
using Android.Util;

using Com.Google.Android.Exoplayer2;
using Com.Google.Android.Exoplayer2.UI;
using Com.Google.Android.Exoplayer2.Analytics;
using Com.Google.Android.Exoplayer2.Extractor;

namespace BraroVan
{
    /// <summary>
    /// SupportsPictureInPicture has to stay true for the EnterPictureInPictureMode call in
    /// OnUserLeaveHint to be allowed.
    /// </summary>
    [Activity(Label = "Newvision 4K", Theme = "@style/Theme.AppCompat.NoActionBar", ScreenOrientation = Android.Content.PM.ScreenOrientation.SensorLandscape, SupportsPictureInPicture = true)]
    public class PlayerActivity : Activity
    {
        PlayerView playerView;
        SimpleExoPlayer player;

        FrameLayout overlay;
        RecyclerView groupsView;
        RecyclerView channelsView;
        EditText searchBox;
        Button favorisButton;

        /// <summary>
        /// Keyed by the group-title read from the latest #EXTINF line. An entry whose #EXTINF has
        /// no group-title lands under the empty string; "Other" applies only to URLs that come
        /// before any #EXTINF.
        /// </summary>
        Dictionary<string, List<Channel>> groups = new();
        /// <summary>
        /// Replaced wholesale by LoadFavorites. ShowFavorites hands this same list instance to its
        /// adapter.
        /// </summary>
        List<Channel> favoriteChannels = new();

        string currentGroup;
        /// <summary>
        /// Non-empty means the auto-retry in InitPlayer is active for this URL.
        /// </summary>
        string currentChannelUrl;
        /// <summary>
        /// Example: a retry at t=10000 ms blocks one at t=11500 because 1500 is not over 2000, but
        /// allows one at t=12100.
        /// </summary>
        long lastRetryTime = 0L;
        const long RETRY_COOLDOWN_MS = 2000;

        /// <summary>
        /// Tracks the target of the last alpha animation, not the overlay's Visibility.
        /// </summary>
        bool overlayVisible = true;
        bool isFullScreen = false;   // Pour gérer le mode plein écran
        /// <summary>
        /// Set only by OnPictureInPictureModeChanged and read in OnPause, so playback keeps running
        /// inside the PiP window.
        /// </summary>
        bool isInPipMode = false;

        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Window.AddFlags(WindowManagerFlags.KeepScreenOn | WindowManagerFlags.Fullscreen);

            // The order matters: InitPlayer binds the player to playerView, which InitUI creates.
            // Favorites must be loaded before LoadM3U can fall back to the first one.
            InitUI();
            LoadFavorites();
            InitPlayer();

            // On a missing URL the method returns early, before the touch handler is attached.
            string url = Intent.GetStringExtra("M3U_URL");
            if (string.IsNullOrEmpty(url))
            {
                Toast.MakeText(this, "Server URL is empty!", ToastLength.Short).Show();
                Finish();
                return;
            }

            // LoadM3U is async void, so it returns at its first await and the lists fill in later.
            LoadM3U(url);

            playerView.Touch += (s, e) =>
            {
                // Only the Down action toggles, so one tap flips the overlay once instead of again
                // on Move or Up.
                if (e.Event.Action == MotionEventActions.Down)
                {
                    ToggleOverlay();
                }
            };
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Reapplied on every resume because the system bars can come back while the activity
            // is in the background.
            EnterImmersiveMode();
        }

        protected override void OnPause()
        {
            base.OnPause();
            if (!isInPipMode)
            {
                // Skipped in PiP so the small window keeps playing after the activity loses focus.
                player?.Pause();
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            player?.Release();
            // Cleared after Release so later null-conditional calls on player do nothing.
            player = null;
        }

        // ---------------- Gestion des touches ----------------
        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            // Volume ou média → laisser Android gérer
            if (keyCode == Keycode.VolumeUp || keyCode == Keycode.VolumeDown || keyCode == Keycode.VolumeMute)
            {
                // Volume keys fall through to the system so the stream volume still changes.
                return base.OnKeyDown(keyCode, e);
            }

            // Back works in three steps: leave full screen and show the overlay, or show a hidden
            // overlay, or else return to LoginActivity.
            if (keyCode == Keycode.Back)
            {
                // Si mode plein écran → revenir au sélecteur
                if (isFullScreen)
                {
                    isFullScreen = false;
                    ShowOverlay();
                    return true;
                }
                // Sinon, comportement normal : afficher le sélecteur / retour à Login
                if (!overlayVisible)
                {
                    ShowOverlay();
                    return true;
                }
                // Retour à Login
                var intent = new Intent(this, typeof(LoginActivity));
                // ClearTop with NewTask sends the user to LoginActivity, and Finish then closes
                // this player.
                intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.NewTask);
                StartActivity(intent);
                Finish();
                return true;
            }

            return base.OnKeyDown(keyCode, e);
        }

        protected override void OnUserLeaveHint()
        {
            base.OnUserLeaveHint();

            // Picture-in-picture needs API 26 (O) or later. It is entered only when something is
            // actually playing and the activity is not already in PiP.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O && player != null && player.IsPlaying && !isInPipMode)
            {
                var pipBuilder = new PictureInPictureParams.Builder()
                    .SetAspectRatio(new Rational(16, 9));
                EnterPictureInPictureMode(pipBuilder.Build());
            }
        }

        public override void OnPictureInPictureModeChanged(bool isInPictureInPictureMode, Configuration newConfig)
        {
            base.OnPictureInPictureModeChanged(isInPictureInPictureMode, newConfig);
            isInPipMode = isInPictureInPictureMode;
            // Visibility is separate from the alpha animated by ShowOverlay and HideOverlay, so
            // leaving PiP brings back whatever alpha was last set.
            overlay.Visibility = isInPictureInPictureMode ? ViewStates.Gone : ViewStates.Visible;
        }

        // ---------------- UI ----------------
        private void InitUI()
        {
            // ResizeModeFill stretches the video to the view's size, ignoring its aspect ratio.
            playerView = new PlayerView(this)
            {
                UseController = true,
                ResizeMode = AspectRatioFrameLayout.ResizeModeFill
            };

            overlay = new FrameLayout(this);
            // Semi-transparent black, so the video stays visible under the selectors.
            overlay.SetBackgroundColor(Color.ParseColor("#66000000"));

            // ---------------- Top Bar ----------------
            var topBar = new LinearLayout(this) { Orientation = Orientation.Horizontal };
            // Dp scales by screen density; at density 2.0, Dp(8) gives 16 px.
            topBar.SetPadding(Dp(8), Dp(5), Dp(8), Dp(5));

            favorisButton = new Button(this)
            {
                Text = "★",
                TextSize = 20,
            };
            favorisButton.SetBackgroundColor(Color.ParseColor("#88000000"));
            favorisButton.SetTextColor(Color.Yellow);
            favorisButton.Click += (s, e) => ShowFavorites();
            topBar.AddView(favorisButton, new LinearLayout.LayoutParams(Dp(50), Dp(50)) { RightMargin = Dp(10) });

            searchBox = new EditText(this)
            {
                Hint = "🔍 Search",
                TextSize = 14
            };
            searchBox.SetTextColor(Color.White);
            searchBox.SetBackgroundColor(Color.ParseColor("#88000000"));
            searchBox.SetSingleLine(true);
            searchBox.ImeOptions = ImeAction.Done;

            // Refilters on every keystroke. Clearing the box sends Filter down its empty-query
            // path, which shows currentGroup again.
            searchBox.TextChanged += (s, e) => Filter(searchBox.Text);

            // The -1 passed as width means MATCH_PARENT, so the box takes the rest of the bar.
            topBar.AddView(searchBox, new LinearLayout.LayoutParams(-1, Dp(50)));

            // Children of a FrameLayout are stacked by hand with margins: a 60dp bar, groups at
            // 65dp and channels at 120dp. Changing one height means updating the margins below it.
            overlay.AddView(topBar, new FrameLayout.LayoutParams(-1, Dp(60), GravityFlags.Top));

            // ---------------- Groups ----------------
            groupsView = new RecyclerView(this);
            groupsView.SetLayoutManager(new LinearLayoutManager(this, LinearLayoutManager.Horizontal, false));
            overlay.AddView(groupsView, new FrameLayout.LayoutParams(-1, Dp(50)) { TopMargin = Dp(65) });

            // ---------------- Channels ----------------
            channelsView = new RecyclerView(this);
            channelsView.SetLayoutManager(new LinearLayoutManager(this));
            overlay.AddView(channelsView, new FrameLayout.LayoutParams(Dp(280), -1) { TopMargin = Dp(120), Gravity = GravityFlags.Left });

            // playerView is added first, so the overlay draws on top of it and takes touches over
            // its area.
            var root = new FrameLayout(this);
            root.AddView(playerView);
            root.AddView(overlay);
            SetContentView(root);
        }

        // ---------------- Player ----------------
        private void InitPlayer()
        {
            // Playback starts after 1.5 s is buffered, or 2 s after a rebuffer. The buffer is kept
            // between 3 and 20 seconds.
            player = new SimpleExoPlayer.Builder(this)
                .SetLoadControl(new DefaultLoadControl.Builder()
                    .SetBufferDurationsMs(
                        minBufferMs: 3000,
                        maxBufferMs: 20000,
                        bufferForPlaybackMs: 1500,
                        bufferForPlaybackAfterRebufferMs: 2000
                    )
                    .Build())
                .Build();

            playerView.Player = player;
            // With PlayWhenReady set, each Prepare starts playback as soon as enough is buffered.
            player.PlayWhenReady = true;

            player.PlaybackStateChanged += (s, e) =>
            {
                // Both an error, which leaves the player idle, and a finished stream reload the
                // current URL, throttled by RETRY_COOLDOWN_MS.
                if (player.PlaybackState == ExoPlayer.StateIdle || player.PlaybackState == ExoPlayer.StateEnded)
                {
                    if (!string.IsNullOrEmpty(currentChannelUrl))
                    {
                        long now = Java.Lang.JavaSystem.CurrentTimeMillis();
                        if (now - lastRetryTime > RETRY_COOLDOWN_MS)
                        {
                            lastRetryTime = now;
                            var mediaItem = MediaItem.FromUri(Android.Net.Uri.Parse(currentChannelUrl));
                            player.SetMediaItem(mediaItem);
                            player.Prepare();
                            player.Play();

                            // A short toast is shown on each retry that passes the cooldown.
                            Toast.MakeText(this, "بالله عليك كيف تتفرج بدون تقطيع و انت تستخدم شبكة إنفصالات الجزائر ", ToastLength.Short).Show();
                        }
                    }
                }
            };
        }

        private void PlayChannel(Channel ch)
        {
            if (ch == null) return;

            currentChannelUrl = ch.Url;
            currentGroup = ch.Group;

            // The group adapter is rebuilt so that the chosen channel's group is the one passed as
            // current.
            groupsView.SetAdapter(new GroupAdapter(groups.Keys.ToList(), OnGroupClick, currentGroup, null));

            var mediaItem = MediaItem.FromUri(Android.Net.Uri.Parse(ch.Url));
            player.SetMediaItem(mediaItem);
            player.Prepare();
            player.Play();

            // Masquer les contrôles après 2 secondes
            new Handler(Looper.MainLooper).PostDelayed(() =>
            {
                // Hides the controls 2 s after each channel start. Quick successive picks each
                // post their own hide.
                playerView.HideController();
            }, 2000);

            (channelsView.GetAdapter() as ChannelAdapter)?.SetCurrentUrl(ch.Url);
        }

        // ---------------- M3U ----------------
        private async void LoadM3U(string url)
        {
            try
            {
                // The client is disposed when the method leaves the try block.
                using var http = new HttpClient();
                var data = await http.GetStringAsync(url);

                // An empty body is thrown as an error so it takes the same path as a network
                // failure: a toast, then Finish.
                if (string.IsNullOrEmpty(data)) throw new Exception("Empty M3U data");

                // The text is split on '\n' only; the Trim in ParseM3U strips the '\r' left by
                // CRLF playlists.
                ParseM3U(data.Split('\n'));

                RunOnUiThread(() =>
                {
                    // The first key becomes the current group and its channels are listed; no
                    // channel starts playing here.
                    currentGroup = groups.Keys.FirstOrDefault();
                    if (currentGroup != null)
                    {
                        groupsView.SetAdapter(new GroupAdapter(groups.Keys.ToList(), OnGroupClick, currentGroup, null));
                        OnGroupClick(currentGroup);
                    }

                    // When no channel is chosen yet, the first favorite's URL is stored for the
                    // retry listener only; PlayChannel is not called.
                    if (string.IsNullOrEmpty(currentChannelUrl) && favoriteChannels.Count > 0)
                    {
                        currentChannelUrl = favoriteChannels[0].Url;
                    }
                });
            }
            catch (Exception ex)
            {
                RunOnUiThread(() =>
                {
                    Toast.MakeText(this, "Failed to load channels: " + ex.Message, ToastLength.Long).Show();
                    Finish();
                });
            }
        }

        /// <summary>
        /// Pairs each #EXTINF line with the next line that starts with "http". Example: #EXTINF:-1
        /// tvg-logo="a.png" group-title="News",Channel One, followed by a stream line, yields Name
        /// "Channel One", LogoUrl "a.png" and Group "News". Results are added to groups without
        /// clearing it.
        /// </summary>
        private void ParseM3U(string[] lines)
        {
            string name = "";
            string group = "Other";
            string logo = "";

            foreach (var raw in lines)
            {
                string line = raw.Trim();

                if (line.StartsWith("#EXTINF"))
                {
                    // The name is the text after the last comma, so a name that itself contains a
                    // comma keeps only its final part.
                    name = line.Split(',').Last();

                    // With no match, Groups[1].Value is the empty string, and that becomes the
                    // group key.
                    group = Regex.Match(line, @"group-title=""(.*?)""").Groups[1].Value;
                    logo = Regex.Match(line, @"tvg-logo=""(.*?)""").Groups[1].Value;
                }
                else if (line.StartsWith("http"))
                {
                    // No de-duplication: a URL listed twice gives two entries.
                    if (!groups.ContainsKey(group)) groups[group] = new List<Channel>();
                    groups[group].Add(new Channel { Name = name, Url = line, LogoUrl = logo, Group = group });
                }
            }
        }

        private void OnGroupClick(string grp)
        {
            // Null or unknown groups are ignored, which also covers Filter calling this before any
            // playlist is loaded.
            if (grp == null || !groups.ContainsKey(grp)) return;

            currentGroup = grp;
            var adapter = new ChannelAdapter(groups[grp], PlayChannel, currentChannelUrl, channelsView);
            adapter.OnChannelLongPress = (ch) =>
            {
                // Skips a channel that is already in the list; otherwise the whole list is saved
                // again.
                if (!favoriteChannels.Contains(ch))
                {
                    favoriteChannels.Add(ch);
                    SaveFavorites();
                    Toast.MakeText(this, "Added to favorites", ToastLength.Short).Show();
                }
            };
            adapter.OnFullScreenRequested = (ch) =>
            {
                // While isFullScreen is set, the next Back restores the overlay instead of
                // leaving.
                isFullScreen = true;  // activer le mode plein écran
                HideOverlay();        // masquer le sélecteur
            };

            channelsView.SetAdapter(adapter);
        }

        private void Filter(string q)
        {
            // The query and the names are both lowercased, so matching ignores case.
            q = q?.Trim().ToLower() ?? "";

            if (string.IsNullOrEmpty(q))
            {
                OnGroupClick(currentGroup);
                return;
            }

            // The results are every channel whose name contains the query, plus every channel of
            // each group whose name contains it. Distinct removes channels counted twice. Example:
            // "news" returns "World News" from group "Info" and all channels of group "News".
            var channelsFiltered = groups.Values.SelectMany(lst => lst).Where(c => c.Name.ToLower().Contains(q)).ToList();

            var groupsFiltered = groups.Keys.Where(g => g.ToLower().Contains(q)).ToList();
            foreach (var gKey in groupsFiltered)
            {
                channelsFiltered.AddRange(groups[gKey]);
            }
            channelsFiltered = channelsFiltered.Distinct().ToList();

            // Update Groups
            var gAdapter = groupsView.GetAdapter() as GroupAdapter;
            if (gAdapter != null)
            {
                // When no group name matches, the full group list is kept with currentGroup
                // selected.
                gAdapter.UpdateGroups(groupsFiltered.Count > 0 ? groupsFiltered : groups.Keys.ToList(), groupsFiltered.FirstOrDefault() ?? currentGroup);
            }
            else
            {
                groupsView.SetAdapter(new GroupAdapter(groupsFiltered.Count > 0 ? groupsFiltered : groups.Keys.ToList(), OnGroupClick, groupsFiltered.FirstOrDefault() ?? currentGroup, groupsView));
            }

            // Update Channels
            var cAdapter = channelsView.GetAdapter() as ChannelAdapter;
            if (cAdapter != null)
            {
                cAdapter.UpdateChannels(channelsFiltered);
            }
            else
            {
                channelsView.SetAdapter(new ChannelAdapter(channelsFiltered, PlayChannel, currentChannelUrl, channelsView));
            }

            if (channelsFiltered.Count > 0)
            {
                // currentGroup follows the first result, so clearing the search later lists that
                // result's group.
                currentGroup = channelsFiltered[0].Group;
            }
        }

        private void ShowFavorites()
        {
            if (favoriteChannels.Count == 0)
            {
                Toast.MakeText(this, "No favorites", ToastLength.Short).Show();
                return;
            }

            // The adapter gets the favorites list itself, not a copy made here.
            channelsView.SetAdapter(new ChannelAdapter(favoriteChannels, PlayChannel, currentChannelUrl, channelsView));
        }

        // ---------------- Favoris Persistance ----------------
        private void SaveFavorites()
        {
            // Uses the same file and "channels" key that LoadFavorites reads.
            var prefs = GetSharedPreferences("favorites", FileCreationMode.Private);
            var json = JsonConvert.SerializeObject(favoriteChannels);
            prefs.Edit().PutString("channels", json).Apply();
        }

        private void LoadFavorites()
        {
            var prefs = GetSharedPreferences("favorites", FileCreationMode.Private);
            var json = prefs.GetString("channels", null);
            // With no stored value the empty list stays; a JSON null deserializes to null and is
            // replaced by a new list.
            if (!string.IsNullOrEmpty(json))
                favoriteChannels = JsonConvert.DeserializeObject<List<Channel>>(json) ?? new List<Channel>();
        }

        // ---------------- Overlay ----------------
        private void ToggleOverlay()
        {
            if (overlayVisible) HideOverlay();
            else ShowOverlay();
        }

        private void ShowOverlay()
        {
            overlayVisible = true;
            // Only alpha is animated, and the overlay's Visibility is not changed.
            overlay.Animate().Alpha(1f).SetDuration(200);
        }

        private void HideOverlay()
        {
            overlayVisible = false;
            overlay.Animate().Alpha(0f).SetDuration(200);
        }

        // ---------------- Immersive Mode ----------------
        private void EnterImmersiveMode()
        {
            // ImmersiveSticky lets a swipe show the bars briefly before they hide again.
            Window.DecorView.SystemUiVisibility = (StatusBarVisibility)(
                SystemUiFlags.HideNavigation |
                SystemUiFlags.Fullscreen |
                SystemUiFlags.ImmersiveSticky);
        }

        // ---------------- Utils ----------------
        private int Dp(int dp) => (int)(dp * Resources.DisplayMetrics.Density);
    }
}
