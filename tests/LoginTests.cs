/*
 * Starts the login screen through the host and checks its server cards, the first card's focus,
 * the browser link, and the player that a touch or a key opens.
 */
using System.Linq;
using Android.Content;
using Android.Views;
using Android.Widget;
using AndroidX.CardView.Widget;
using Xunit;
using static BraroVan.Tests.Host;

namespace BraroVan.Tests
{
    public class LoginTests
    {
        [Fact]
        public void OpensWithThreeServerCardsTheFirstFocused()
        {
            var login = Start<LoginActivity>();

            var cards = Find<CardView>(login);
            Assert.Equal(new[] { Resource.Drawable.card_blue, Resource.Drawable.card_green, Resource.Drawable.card_red }, cards.Select(c => c.BackgroundResource));
            // The first card must hold focus at start and be drawn 1.3 times as large.
            Assert.Same(cards[0], login.CurrentFocus);
            Assert.Equal(1.3f, cards[0].ScaleX);
        }

        [Fact]
        public void FollowButtonOpensTikTokInTheBrowser()
        {
            var login = Start<LoginActivity>();

            Find<Button>(login).Single(b => b.Text == "Follow Us On TikTok").PerformClick();

            // An intent without an activity class is only recorded in SentIntents, so the last one
            // recorded is the browser's.
            var sent = Context.SentIntents.Last();
            Assert.Equal(Intent.ActionView, sent.Action);
            Assert.Equal("https://www.tiktok.com/@example_channel", sent.Data.ToString());
        }

        [Fact]
        public void TouchOnACardOpensThePlayerWithItsServer()
        {
            var login = Start<LoginActivity>();
            var card = Find<CardView>(login)[1];

            // Sends a Down then an Up. An Up that the card's Touch handler leaves unhandled ends
            // in PerformClick.
            card.DispatchTouchEvent(new MotionEvent(MotionEventActions.Down));
            card.DispatchTouchEvent(new MotionEvent(MotionEventActions.Up));

            var player = Assert.IsType<PlayerActivity>(Android.App.Activity.Stack.Last());
            Assert.Equal("https://playlists.example/refs/heads/main/list2.m3u", player.Intent.GetStringExtra("M3U_URL"));
        }

        [Fact]
        public void OnlyOkOnAFocusedCardOpensThePlayer()
        {
            var login = Start<LoginActivity>();

            // Key sends a down and an up; a volume key must leave the login screen on top.
            Key(login, Keycode.VolumeUp);
            Assert.Same(login, Android.App.Activity.Stack.Last());

            Key(login, Keycode.Enter);
            Assert.Equal("https://playlists.example/main/list1.m3u", Android.App.Activity.Stack.Last().Intent.GetStringExtra("M3U_URL"));
        }
    }
}
