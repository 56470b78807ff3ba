/*
 * Builds a channel-browsing interface that works with both touch and D-pad keys, plus the launcher
 * screen that picks a playlist. Two RecyclerView adapters build their rows in code, and on every
 * bind they replace the row's previous click, focus and key handlers with closures that capture
 * that bind's item and position. The channel adapter holds the URL of the playing channel and
 * redraws every row when it changes. A second activation of the same row within a short window
 * asks for full screen instead. The group adapter holds the selected group name and its last row
 * index, so a change refreshes only the old and new rows, and the login activity sends the chosen
 * playlist URL and a DNS flag to PlayerActivity as intent extras.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using Android.Views;
using AndroidX.RecyclerView.Widget;
using AndroidX.CardView.Widget;
using System.Collections.Generic;
using System.Net;
using Android.Graphics;
using Android.Views.InputMethods;
using Android.Runtime;
using System;
using Android.Media;

#nullable enable

namespace BraroVan
{
    /// <summary>
    /// The adapter finds the playing row by comparing Url alone, so two entries with the same Url
    /// are both shown as playing.
    /// </summary>
    public class Channel
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public string LogoUrl { get; set; }
        public string Group { get; set; }
    }

    public class ChannelAdapter : RecyclerView.Adapter
    {
        /// <summary>
        /// Replaced as a whole by UpdateChannels, and indexed directly by position in
        /// OnBindViewHolder.
        /// </summary>
        private List<Channel> items;
        private Action<Channel> onClick;
        /// <summary>
        /// Any row whose Url equals this value gets PlayingColor and the visible play icon. It
        /// changes only in the constructor or through SetCurrentUrl.
        /// </summary>
        public string CurrentUrl { get; private set; }
        /// <summary>
        /// Optional hooks. When left null, a double activation and a long press do nothing beyond
        /// the single-activation behaviour.
        /// </summary>
        public Action<Channel> OnFullScreenRequested;
        public Action<Channel> OnChannelLongPress;

        private Color FocusColor = Color.ParseColor("#6A1B9A");
        private Color PlayingColor = Color.ParseColor("#1B5E20");

        private RecyclerView recyclerView;

        // ============================
        //  Double click detection
        // ============================
        private long lastClickTime = 0;
        /// <summary>
        /// The touch double-click state lives on the adapter rather than on the row and is keyed by
        /// channel URL. It therefore survives the full rebind that the first click triggers.
        /// </summary>
        private const int DOUBLE_CLICK_THRESHOLD = 800;
        private string lastClickedChannelUrl = "";

        /// <summary>
        /// rv may be null, and then both the list settings here and the scroll-on-focus posts are
        /// skipped. Removing the item animator makes NotifyDataSetChanged redraw rows without
        /// change animations.
        /// </summary>
        public ChannelAdapter(List<Channel> list, Action<Channel> click, string current, RecyclerView rv)
        {
            items = list;
            onClick = click;
            CurrentUrl = current;
            recyclerView = rv;

            if (recyclerView != null)
            {
                recyclerView.HasFixedSize = true;
                recyclerView.DescendantFocusability = DescendantFocusability.AfterDescendants;
                recyclerView.SetItemAnimator(null);
            }
        }

        public override int ItemCount => items.Count;

        /// <summary>
        /// Sizes here are raw pixels and are not scaled by screen density. The play icon starts
        /// hidden and is shown only by UpdateBackground for the playing row.
        /// </summary>
        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var parentContext = parent.Context;

            var layout = new LinearLayout(parentContext)
            {
                Orientation = Orientation.Horizontal,
                Focusable = true,
                Clickable = true,
                FocusableInTouchMode = true
            };
            layout.SetPadding(20, 20, 20, 20);

            var logo = new ImageView(parentContext);
            logo.LayoutParameters = new LinearLayout.LayoutParams(60, 60) { RightMargin = 20 };

            var playIcon = new TextView(parentContext)
            {
                Text = "▶",
                TextSize = 12,
                Visibility = ViewStates.Gone
            };
            playIcon.SetTextColor(Color.LimeGreen);
            playIcon.SetPadding(0, 0, 20, 0);

            var text = new TextView(parentContext);
            text.TextSize = 12f;
            text.SetTextColor(Color.White);

            layout.AddView(logo);
            layout.AddView(playIcon);
            layout.AddView(text);

            return new VH(layout, text, playIcon, logo);
        }

        /// <summary>
        /// Each bind sets the text and logo, repaints the playing state, and then attaches new
        /// handlers bound to this channel and position. The handlers call back into SetCurrentUrl,
        /// which rebinds every row, so the handlers are rebuilt after each selection.
        /// </summary>
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var vh = holder as VH;
            var ch = items[position];

            vh.Text.Text = ch.Name;
            // The logo URL is stored as the ImageView tag so a late download can check whether the
            // view still shows the same channel.
            vh.Logo.Tag = ch.LogoUrl;

            if (!string.IsNullOrEmpty(ch.LogoUrl))
                LoadImageAsync(ch.LogoUrl, vh.Logo);
            else
                vh.Logo.SetImageResource(Android.Resource.Color.Transparent);

            UpdateBackground(vh, ch);

            // The previous bind's handlers are detached first. Otherwise a recycled row would keep
            // firing for its earlier channel, and the handlers would pile up across binds.
            vh.ItemView.FocusChange -= vh.FocusHandler;
            vh.ItemView.KeyPress -= vh.KeyHandler;
            vh.ItemView.Click -= vh.ClickHandler;
            vh.ItemView.LongClick -= vh.LongClickHandler;

            // ======================================
            // Double click opens full screen
            // ======================================
            vh.ClickHandler = (s, e) =>
            {
                long now = Java.Lang.JavaSystem.CurrentTimeMillis();

                // Example: a click at 1000 ms sets the state. A second click on the same URL at
                // 1500 ms gives 500 < 800, so full screen is requested and the state is reset. A
                // third click therefore counts as a new first click.
                if (lastClickedChannelUrl == ch.Url && (now - lastClickTime) < DOUBLE_CLICK_THRESHOLD)
                {
                    OnFullScreenRequested?.Invoke(ch);
                    lastClickTime = 0;
                    lastClickedChannelUrl = "";
                    return;
                }

                lastClickTime = now;
                lastClickedChannelUrl = ch.Url;

                // A first click selects the channel. SetCurrentUrl then triggers a rebind of all
                // rows, which replaces this handler but keeps the adapter-level click state.
                onClick?.Invoke(ch);
                SetCurrentUrl(ch.Url);
            };

            vh.ItemView.Click += vh.ClickHandler;

            vh.FocusHandler = (s, e) =>
            {
                if (e.HasFocus)
                {
                    vh.ItemView.SetBackgroundColor(FocusColor);

                    // The scroll is posted so it runs after the focus change finishes. Any
                    // exception from the scroll is swallowed.
                    recyclerView?.Post(() =>
                    {
                        try { recyclerView.SmoothScrollToPosition(position); } catch { }
                    });
                }
                else
                    UpdateBackground(vh, ch);
            };
            vh.ItemView.FocusChange += vh.FocusHandler;

            vh.KeyHandler = (s, e) =>
            {
                // Only key-down events for DpadCenter or Enter are handled. Example: presses at 0
                // and 250 ms give 250 < 300, so full screen is requested. A press after 300 ms
                // selects the channel again instead.
                if ((e.KeyCode == Keycode.DpadCenter || e.KeyCode == Keycode.Enter) && e.Event.Action == KeyEventActions.Down)
                {
                    long now = Java.Lang.JavaSystem.CurrentTimeMillis();
                    if ((now - vh.LastClickTime) < 300)
                    {
                        OnFullScreenRequested?.Invoke(ch);
                        vh.LastClickTime = 0;
                    }
                    else
                    {
                        vh.LastClickTime = now;
                        onClick?.Invoke(ch);
                        SetCurrentUrl(ch.Url);
                    }
                    // The key is consumed so the default key handling does not also act on the
                    // row.
                    e.Handled = true;
                }
                else e.Handled = false;
            };
            vh.ItemView.KeyPress += vh.KeyHandler;

            vh.LongClickHandler = (s, e) =>
            {
                OnChannelLongPress?.Invoke(ch);
                // The long press is reported as not consumed, so the view's own long-press
                // handling is not suppressed.
                e.Handled = false;
            };
            vh.ItemView.LongClick += vh.LongClickHandler;
        }

        /// <summary>
        /// This is the resting, unfocused look of a row. It is used on bind and when a row loses
        /// focus, and it also controls the play icon.
        /// </summary>
        private void UpdateBackground(VH vh, Channel ch)
        {
            if (ch.Url == CurrentUrl)
            {
                vh.ItemView.SetBackgroundColor(PlayingColor);
                vh.PlayIcon.Visibility = ViewStates.Visible;
            }
            else
            {
                vh.ItemView.SetBackgroundColor(Color.Transparent);
                vh.PlayIcon.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Every row is rebound because the old and new playing rows are not tracked by position.
        /// </summary>
        public void SetCurrentUrl(string url)
        {
            CurrentUrl = url;
            NotifyDataSetChanged();
        }

        /// <summary>
        /// The download and decode run on a worker thread, and the result is posted back to the
        /// view's thread. Each bind that has a logo starts a new download.
        /// </summary>
        private async void LoadImageAsync(string url, ImageView imageView)
        {
            try
            {
                await System.Threading.Tasks.Task.Run(() =>
                {
                    using (var client = new WebClient())
                    {
                        var data = client.DownloadData(url);
                        var bitmap = BitmapFactory.DecodeByteArray(data, 0, data.Length);

                        // The tag check drops the bitmap if the recycled ImageView has since been
                        // bound to a different logo URL.
                        imageView.Post(() => { if (imageView.Tag?.ToString() == url) imageView.SetImageBitmap(bitmap); });
                    }
                });
            }
            catch
            {
                // A failed download or decode clears the logo, again only if the view still shows
                // this URL.
                imageView.Post(() => { if (imageView.Tag?.ToString() == url) imageView.SetImageResource(Android.Resource.Color.Transparent); });
            }
        }

        /// <summary>
        /// Holds the row's child views and the delegates from the last bind, so the next bind can
        /// detach exactly those handlers.
        /// </summary>
        private class VH : RecyclerView.ViewHolder
        {
            public TextView Text;
            public TextView PlayIcon;
            public ImageView Logo;

            /// <summary>
            /// Used only by the D-pad/Enter path and kept per row. It is separate from the
            /// adapter's touch double-click state.
            /// </summary>
            public long LastClickTime;
            public EventHandler ClickHandler;
            public EventHandler<View.FocusChangeEventArgs> FocusHandler;
            public EventHandler<View.KeyEventArgs> KeyHandler;
            public EventHandler<View.LongClickEventArgs> LongClickHandler;

            public VH(View itemView, TextView text, TextView play, ImageView logo)
                : base(itemView)
            {
                Text = text;
                PlayIcon = play;
                Logo = logo;
            }
        }
        /// <summary>
        /// CurrentUrl is left unchanged, so a channel in the new list with the same URL still shows
        /// as playing.
        /// </summary>
        public void UpdateChannels(List<Channel> newItems)
        {
            items = newItems;
            NotifyDataSetChanged();
        }
    }

    /// <summary>
    /// Each group row is a single TextView. The selected row is painted SelectedColor, and the
    /// focused row is painted FocusColor.
    /// </summary>
    public class GroupAdapter : RecyclerView.Adapter
    {
        private List<string> items;
        private Action<string> onClick;
        public string CurrentGroup { get; private set; }

        private RecyclerView recyclerView;
        /// <summary>
        /// The index of the last selected row, or -1 when none has been recorded. It lets a
        /// selection refresh just the old and new rows.
        /// </summary>
        private int previousSelectedPosition = -1;

        private Color FocusColor = Color.ParseColor("#614f00");
        private Color SelectedColor = Color.ParseColor("#1565C0");

        /// <summary>
        /// When current is null, no row matches until one is chosen. When rv is null, list setup
        /// and scroll-on-focus are skipped.
        /// </summary>
        public GroupAdapter(List<string> list, Action<string> click, string current = null, RecyclerView rv = null)
        {
            items = list;
            onClick = click;
            CurrentGroup = current;
            recyclerView = rv;

            if (recyclerView != null)
            {
                recyclerView.HasFixedSize = true;
                recyclerView.DescendantFocusability = DescendantFocusability.AfterDescendants;
                recyclerView.SetItemAnimator(null);
            }
        }

        public override int ItemCount => items.Count;

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var text = new TextView(parent.Context)
            {
                Focusable = true,
                FocusableInTouchMode = true,
                Gravity = GravityFlags.Center
            };
            text.SetPadding(25, 15, 25, 15);
            text.TextSize = 12f;
            text.SetTextColor(Color.White);

            return new VH(text);
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var vh = holder as VH;
            var grp = items[position];

            vh.Text.Text = grp;

            vh.ItemView.Click -= vh.ClickHandler;
            vh.ItemView.FocusChange -= vh.FocusHandler;
            vh.ItemView.KeyPress -= vh.KeyHandler;

            // Example: with row 2 selected, clicking row 5 stores 5, calls onClick, and then
            // rebinds rows 2 and 5, so only those two rows change color.
            vh.ClickHandler = (s, e) =>
            {
                int oldPos = previousSelectedPosition;
                CurrentGroup = grp;
                previousSelectedPosition = position;
                onClick?.Invoke(grp);

                if (oldPos >= 0) NotifyItemChanged(oldPos);
                NotifyItemChanged(position);
            };
            vh.ItemView.Click += vh.ClickHandler;

            vh.FocusHandler = (s, e) =>
            {
                if (e.HasFocus)
                {
                    vh.Text.SetBackgroundColor(FocusColor);

                    recyclerView?.Post(() =>
                    {
                        try { recyclerView.SmoothScrollToPosition(position); } catch { }
                    });
                }
                else
                {
                    // On losing focus, the row returns to its selected or transparent color.
                    vh.Text.SetBackgroundColor(grp == CurrentGroup ? SelectedColor : Color.Transparent);
                }
            };
            vh.ItemView.FocusChange += vh.FocusHandler;

            // This repeats the click path for key-down on DpadCenter or Enter, and consumes the
            // key.
            vh.KeyHandler = (s, e) =>
            {
                if ((e.KeyCode == Keycode.DpadCenter || e.KeyCode == Keycode.Enter) && e.Event.Action == KeyEventActions.Down)
                {
                    int old = previousSelectedPosition;
                    CurrentGroup = grp;
                    previousSelectedPosition = position;

                    onClick?.Invoke(grp);

                    if (old >= 0) NotifyItemChanged(old);
                    NotifyItemChanged(position);

                    e.Handled = true;
                }
                else e.Handled = false;
            };
            vh.ItemView.KeyPress += vh.KeyHandler;

            vh.Text.SetBackgroundColor(grp == CurrentGroup ? SelectedColor : Color.Transparent);

            // The selected row asks for focus after every bind that shows it, and it records its
            // position as the previous selection. Duplicate group names would all match, so each
            // would be colored and each would post a focus request.
            if (grp == CurrentGroup)
            {
                vh.ItemView.Post(() => vh.ItemView.RequestFocus());
                previousSelectedPosition = position;
            }
        }

        /// <summary>
        /// Every row is rebound. The previous position is updated only when the matching row is
        /// bound again.
        /// </summary>
        public void SetCurrentGroup(string grp)
        {
            CurrentGroup = grp;
            NotifyDataSetChanged();
        }

        private class VH : RecyclerView.ViewHolder
        {
            public TextView Text;
            public EventHandler ClickHandler;
            public EventHandler<View.FocusChangeEventArgs> FocusHandler;
            public EventHandler<View.KeyEventArgs> KeyHandler;

            public VH(TextView t) : base(t) { Text = t; }
        }
        /// <summary>
        /// The group list and the current name are replaced together, and the whole list is then
        /// redrawn.
        /// </summary>
        public void UpdateGroups(List<string> newItems, string newCurrent)
        {
            items = newItems;
            CurrentGroup = newCurrent;
            NotifyDataSetChanged();
        }
    }

    /// <summary>
    /// This is the launcher screen, locked to landscape and full screen. It shows one focusable
    /// card for each playlist server.
    /// </summary>
    [Activity(Label = "Newvision 4K", MainLauncher = true, Theme = "@android:style/Theme.NoTitleBar.Fullscreen", ScreenOrientation = Android.Content.PM.ScreenOrientation.Landscape)]
    public class LoginActivity : Activity
    {
        /// <summary>
        /// Each entry becomes one card. Its value is the playlist URL sent to PlayerActivity as
        /// M3U_URL.
        /// </summary>
        private Dictionary<string, string> servers = new Dictionary<string, string>
        {
            {"Server 1","https://playlists.example/main/list1.m3u"},
            {"Server 2","https://playlists.example/refs/heads/main/list2.m3u"},
            {"Server 3","https://playlists.example/main/list3.m3u"}
        };

        /// <summary>
        /// This value is sent as DNS_ENABLED. Card key listeners get a copy of it when they are
        /// created, while OpenPlayer reads it each time it is called.
        /// </summary>
        private bool dnsEnabled = false;

        /// <summary>
        /// The value is rounded to the nearest pixel by adding 0.5 before truncating. Example: 10
        /// dp at a density of 2.75 gives 27.5 + 0.5 = 28 px.
        /// </summary>
        private int Dp(int dp)
        {
            return (int)(dp * Resources.DisplayMetrics.Density + 0.5f);
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            var background = new ImageView(this);
            background.SetImageResource(Resource.Drawable.login_bg);
            background.SetScaleType(ImageView.ScaleType.CenterCrop);

            // The frame stacks the background image beneath the main layout.
            var frame = new FrameLayout(this);
            frame.AddView(background);

            var main = new LinearLayout(this)
            {
                Orientation = Orientation.Horizontal,
            };
            main.SetPadding(Dp(30), Dp(30), Dp(30), Dp(30));
            main.SetGravity(GravityFlags.DisplayClipVertical);

            var logo = new ImageView(this);
            logo.SetImageResource(Resource.Drawable.logo);
            main.AddView(logo, new LinearLayout.LayoutParams(Dp(260), Dp(260)));

            var right = new LinearLayout(this)
            {
                Orientation = Orientation.Vertical
            };
            right.SetPadding(Dp(20), 0, 0, 0);

            var tiktokFollow = new Button(this)
            {
                Text = "Follow Us On TikTok",
                Focusable = true,
                FocusableInTouchMode = true
            };
            tiktokFollow.SetBackgroundColor(Color.ParseColor("#0D0709"));
            tiktokFollow.SetTextColor(Color.Red);

            tiktokFollow.Click += (s, e) =>
            {
                var uri = Android.Net.Uri.Parse("https://www.tiktok.com/@example_channel");
                StartActivity(new Intent(Intent.ActionView, uri));
            };

            right.AddView(tiktokFollow, new LinearLayout.LayoutParams(
                ViewGroup.LayoutParams.MatchParent,
                ViewGroup.LayoutParams.WrapContent
            )
            { BottomMargin = Dp(8) });

            var labelApp = new TextView(this)
            {
                Text = "  اختر السيرفر الذي يناسبك، بعض السيرفرات تحتاج تطبيق 1.1.1.1 يمكنك تحميله من متجر جوجل بلاي",
            };

            labelApp.SetTextColor(Color.ParseColor("#FFFFFF"));
            labelApp.SetBackgroundColor(Color.ParseColor("#20B2AA"));
            labelApp.SetPadding(Dp(8), Dp(8), Dp(8), Dp(8));
            labelApp.SetTextSize(Android.Util.ComplexUnitType.Sp, 13f);
            right.AddView(labelApp);

            var grid = new GridLayout(this)
            {
                ColumnCount = 3
            };
            grid.SetPadding(Dp(10), Dp(10), Dp(10), Dp(10));

            List<int> colors = new List<int>
            {
                Resource.Drawable.card_blue,
                Resource.Drawable.card_green,
                Resource.Drawable.card_red
            };

            int i = 0;

            foreach (var srv in servers)
            {
                var card = new CardView(this)
                {
                    Radius = Dp(14),
                    CardElevation = Dp(4),
                    UseCompatPadding = true,
                    Focusable = true,
                    FocusableInTouchMode = true,
                    Clickable = true
                };

                // The card backgrounds cycle through the three drawables, so a fourth server would
                // reuse the first color.
                card.SetBackgroundResource(colors[i % colors.Count]);
                i++;

                var innerLayout = new LinearLayout(this)
                {
                    Orientation = Orientation.Vertical
                };

                innerLayout.SetGravity(GravityFlags.Center);
                innerLayout.SetPadding(Dp(10), Dp(10), Dp(10), Dp(10));

                card.AddView(innerLayout);

                // A focused card grows to 1.3 times its size and rises in elevation, which makes
                // the D-pad selection visible. Losing focus reverses both.
                card.FocusChange += (s, e) =>
                {
                    if (e.HasFocus)
                    {
                        card.Animate().ScaleX(1.3f).ScaleY(1.3f).SetDuration(200).Start();
                        card.CardElevation = Dp(15);
                    }
                    else
                    {
                        card.Animate().ScaleX(1f).ScaleY(1f).SetDuration(200).Start();
                        card.CardElevation = Dp(4);
                    }
                };

                // Enter and D-pad center open the player through a listener that holds this card's
                // URL.
                card.SetOnKeyListener(new CardKeyListener(this, srv.Value, dnsEnabled));

                // Lifting a finger anywhere on the card opens the player. The event is left
                // unconsumed, so the card's normal touch handling still runs.
                card.Touch += (s, e) =>
                {
                    if (e.Event.Action == MotionEventActions.Up)
                    {
                        OpenPlayer(srv.Value);
                    }
                    e.Handled = false;
                };

                var lp = new GridLayout.LayoutParams()
                {
                    Width = Dp(130),
                    Height = Dp(150)
                };

                lp.SetMargins(Dp(10), Dp(10), Dp(10), Dp(10));

                grid.AddView(card, lp);
            }

            right.AddView(grid);
            main.AddView(right);

            frame.AddView(main);
            SetContentView(frame);

            // The first card gets initial focus, so D-pad navigation starts on the grid.
            if (grid.ChildCount > 0)
                grid.GetChildAt(0).RequestFocus();
        }

        /// <summary>
        /// This builds the same intent as the key listener, with the playlist URL and the DNS flag
        /// as extras.
        /// </summary>
        private void OpenPlayer(string url)
        {
            Intent i = new Intent(this, typeof(PlayerActivity));
            i.PutExtra("M3U_URL", url);
            i.PutExtra("DNS_ENABLED", dnsEnabled);
            StartActivity(i);
        }
    }

    // ==========================
    // Card key listener
    // ==========================
    public class CardKeyListener : Java.Lang.Object, View.IOnKeyListener
    {
        private readonly Context context;
        private readonly string url;
        private readonly bool dnsEnabled;

        /// <summary>
        /// The context, URL and flag are fixed at construction. Later changes to the activity's
        /// flag do not reach this listener.
        /// </summary>
        public CardKeyListener(Context context, string url, bool dnsEnabled)
        {
            this.context = context;
            this.url = url;
            this.dnsEnabled = dnsEnabled;
        }

        /// <summary>
        /// Only key-down for DpadCenter or Enter starts the player and returns true to consume the
        /// key. All other keys return false and fall through to the view's default handling.
        /// </summary>
        public bool OnKey(View? v, Keycode keyCode, KeyEvent? e)
        {
            if (e.Action == KeyEventActions.Down &&
               (keyCode == Keycode.DpadCenter || keyCode == Keycode.Enter))
            {
                var i = new Intent(context, typeof(PlayerActivity));
                i.PutExtra("M3U_URL", url);
                i.PutExtra("DNS_ENABLED", dnsEnabled);
                context.StartActivity(i);
                return true;
            }
            return false;
        }
    }
}
