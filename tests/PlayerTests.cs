/*
 * Drives PlayerActivity against the local test server. Each test opens it with the served
 * playlist, then clicks rows, sends keys, types a search or leaves the app. It then checks the
 * lists, the player's media and state, the overlay and the toasts. xUnit makes a new instance for
 * each test, so these fields belong to one test and are set by Open.
 */
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using Com.Google.Android.Exoplayer2;
using Com.Google.Android.Exoplayer2.UI;
using Xunit;
using static BraroVan.Tests.Host;

namespace BraroVan.Tests
{
    public class PlayerTests
    {
        PlayerActivity activity;
        RecyclerView groups, channels;
        SimpleExoPlayer player;

        // PlayerActivity as LoginActivity opens it, with the served playlist loaded (News has two channels)
        void Open()
        {
            // Start clears the activity stack and the toasts, so only this test's activity and
            // toasts are seen.
            activity = Start<PlayerActivity>(Server.Playlist);
            (groups, channels) = (Find<RecyclerView>(activity)[0], Find<RecyclerView>(activity)[1]);
            player = Find<PlayerView>(activity)[0].Player;
            // The playlist loads in the background. News, the first group, has two channels, so
            // two rows mean it has been listed.
            Until(() => channels.ChildCount == 2);
        }

        /// <summary>
        /// The second child of the decor view's first child, whose Alpha and Visibility the tests
        /// read.
        /// </summary>
        View Overlay => ((ViewGroup)activity.Window.DecorView.GetChildAt(0)).GetChildAt(1);

        View Play(int row)
        {
            channels.GetChildAt(row).PerformClick();
            // Reads the row at its index again once the click has run.
            return channels.GetChildAt(row);
        }

        [Fact]
        public void LoadsThePlaylistIntoGroupsAndTheFirstGroupsChannels()
        {
            Open();

            Assert.Equal(new[] { "News", "Sport" }, Rows(groups));
            Assert.Equal(new[] { "News One", "News Two" }, Rows(channels));
            // The server sends the logo 300 ms late, so the test waits for the row's bitmap.
            Until(() => Views(channels.GetChildAt(0)).OfType<ImageView>().Single().Bitmap != null);
        }

        [Fact]
        public void AnEmptyOrFailingAddressEndsWithAToast()
        {
            // An empty address finishes the activity during OnCreate. Finish takes it off the
            // stack, so Start finds none and returns null.
            Assert.Null(Start<PlayerActivity>(""));
            Assert.Equal("Server URL is empty!", Toast.Shown.Single());

            // The server answers 404 for this path.
            var failing = Start<PlayerActivity>(Server.Root + "missing.m3u");
            Until(() => failing.IsFinishing);
            Assert.StartsWith("Failed to load channels: ", Toast.Shown.Single());
        }

        [Fact]
        public void AClickOnAGroupListsItsChannels()
        {
            Open();

            groups.GetChildAt(1).PerformClick();

            Assert.Equal(new[] { "Sport One" }, Rows(channels));
            Assert.Same(groups.GetChildAt(1), activity.CurrentFocus);
        }

        [Fact]
        public void AClickPlaysTheChannelAndMarksItsRow()
        {
            Open();

            var row = Play(0);

            Assert.Equal(Server.Root + "news1", player.CurrentMediaItem.Uri.ToString());
            Until(() => player.IsPlaying);
            Assert.Equal(Color.ParseColor("#1B5E20"), row.BackgroundColor);
            Assert.Equal(ViewStates.Visible, ((ViewGroup)row).GetChildAt(1).Visibility);
            Until(() => !Find<PlayerView>(activity)[0].IsControllerVisible);
        }

        [Fact]
        public void ASecondClickGoesFullScreenAndBackReturnsToTheServers()
        {
            Open();

            // One OK plays the channel; its key-up, still on the row (as where the group row is off screen), opens nothing
            var row = channels.GetChildAt(0);
            row.RequestFocus();
            activity.DispatchKeyEvent(new KeyEvent(KeyEventActions.Down, Keycode.DpadCenter));
            row.RequestFocus();
            activity.DispatchKeyEvent(new KeyEvent(KeyEventActions.Up, Keycode.DpadCenter));
            Assert.Equal(Server.Root + "news1", player.CurrentMediaItem.Uri.ToString());
            Assert.Equal(1f, Overlay.Alpha);

            Play(0);
            Play(0);
            Assert.Equal(0f, Overlay.Alpha);

            Key(activity, Keycode.Back);
            Assert.Equal(1f, Overlay.Alpha);

            Key(activity, Keycode.Back);
            Assert.IsType<LoginActivity>(Activity.Stack.Last());
            Assert.True(activity.IsFinishing);
        }

        [Fact]
        public void AFavouriteIsSavedAndListedAgainInANewPlayer()
        {
            // A null value removes the stored favourites, which otherwise outlast each test in
            // this process.
            Device.GetSharedPreferences("favorites", FileCreationMode.Private).Edit().PutString("channels", null).Apply();
            Open();
            Find<Button>(activity).Single(b => b.Text == "★").PerformClick();
            Assert.Equal("No favorites", Toast.Shown.Last());

            channels.GetChildAt(1).PerformLongClick();
            Assert.Equal("Added to favorites", Toast.Shown.Last());

            // A second Open starts a fresh activity, so the favourite can only come back from the
            // saved preferences.
            Open();
            Find<Button>(activity).Single(b => b.Text == "★").PerformClick();
            Assert.Equal(new[] { "News Two" }, Rows(channels));
        }

        [Fact]
        public void SearchFiltersAllGroupsAndClearingShowsTheGroupAgain()
        {
            Open();
            var search = Find<EditText>(activity).Single();

            // Setting Text raises TextChanged at once, so the rows can be read right after.
            search.Text = "one";
            Assert.Equal(new[] { "News One", "Sport One" }, Rows(channels));

            search.Text = "sport";
            Assert.Equal(new[] { "Sport" }, Rows(groups));
            Assert.Equal(new[] { "Sport One" }, Rows(channels));
            // The row showed News One, whose logo was still on its way; it stays without one
            var logo = Views(channels.GetChildAt(0)).OfType<ImageView>().Single();
            // Waits past the server's 300 ms delay, so a logo that arrived late for this row would
            // be shown by now.
            Thread.Sleep(1000);
            Assert.Null(logo.Bitmap);

            // One OK on a match plays it and keeps the matches listed
            search.Text = "one";
            channels.GetChildAt(1).RequestFocus();
            Key(activity, Keycode.DpadCenter);
            Assert.Equal(Server.Root + "sport1", player.CurrentMediaItem.Uri.ToString());
            Assert.Equal(new[] { "News One", "Sport One" }, Rows(channels));

            search.Text = "";
            Assert.Equal(new[] { "Sport One" }, Rows(channels));
        }

        [Fact]
        public void AFailingChannelIsPreparedAgainOnceWithAToast()
        {
            Open();

            // Row 1 is News Two, whose address the server answers with 404.
            Play(1);
            var first = player.CurrentMediaItem;

            Until(() => Toast.Shown.Count == 1);
            Assert.NotSame(first, player.CurrentMediaItem);
            Assert.Equal(first.Uri.ToString(), player.CurrentMediaItem.Uri.ToString());
            // The one retry fails too, and the player must end idle without a second toast.
            Until(() => player.PlaybackState == ExoPlayer.StateIdle);
            Assert.Single(Toast.Shown);
        }

        [Fact]
        public void LeavingWhilePlayingEntersPictureInPictureAndKeepsPlaying()
        {
            Open();
            Play(0);
            Until(() => player.IsPlaying);

            // Calls OnUserLeaveHint, then OnPause. EnterPictureInPictureMode throws here unless
            // PlayerActivity carries SupportsPictureInPicture.
            activity.PerformUserLeaving();

            Assert.True(activity.IsInPictureInPictureMode);
            Assert.Equal(ViewStates.Gone, Overlay.Visibility);
            Assert.True(player.IsPlaying);
            // HideNavigation 2, Fullscreen 4 and ImmersiveSticky 0x1000 together give 0x1006.
            Assert.Equal((StatusBarVisibility)(SystemUiFlags.HideNavigation | SystemUiFlags.Fullscreen | SystemUiFlags.ImmersiveSticky),
                activity.Window.DecorView.SystemUiVisibility);
        }
    }
}
