using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using BraroVan;
using Xunit;

// The stand-in keeps one focus, one activity stack, the toasts and the preferences for the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraroVan.Tests
{
    // Plays Android's part for the tests: starts activities through StartActivity and finds their views.
    static class Host
    {
        /// <summary>
        /// The one context for the whole process; the preferences the tests write through it last
        /// from one test to the next.
        /// </summary>
        public static readonly Context Device = new Context();

        static Host()
        {
            // Any address but this machine's goes to a proxy here that never answers, so no test reaches
            // another host, and an activity that asks one stays waiting on screen.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            // The listener is started but never accepts, so a connection opens and then waits; a
            // closed port would refuse at once.
            silent.Start();
            HttpClient.DefaultProxy = new WebProxy("http://" + silent.LocalEndpoint, BypassOnLocal: true);
            // Each channel row fetches its logo on a pool thread that waits for the answer; without more
            // threads at hand, the player and the test server wait behind them.
            ThreadPool.SetMinThreads(64, 64);
        }

        /// <summary>
        /// Gives null when no T is on top of the stack once started, as when the activity ends
        /// itself at once on an empty url.
        /// </summary>
        public static T Start<T>(string url = null) where T : Activity
        {
            // As on a device, nothing waits for the downloads that an activity starts in the background
            SynchronizationContext.SetSynchronizationContext(null);
            // Cleared first so a test sees only its own toasts and activities, which lets it check
            // Toast.Shown.Single().
            Toast.Shown.Clear();
            Activity.Stack.Clear();
            var intent = new Intent(Device, typeof(T));
            // With a null url the extra is left unset, while an empty string is still put.
            if (url != null) intent.PutExtra("M3U_URL", url);
            Device.StartActivity(intent);
            return Activity.Stack.LastOrDefault() as T;
        }

        /// <summary>
        /// Depth first, each view before its children; lazy, so it reads the tree as it is while
        /// enumerated.
        /// </summary>
        public static IEnumerable<View> Views(View view)
        {
            yield return view;
            if (view is ViewGroup group)
                for (int i = 0; i < group.ChildCount; i++)
                    foreach (var child in Views(group.GetChildAt(i))) yield return child;
        }

        public static List<T> Find<T>(Activity activity) => Views(activity.Window.DecorView).OfType<T>().ToList();

        // The text of each row that a RecyclerView shows (a channel row's last text is its name)
        public static List<string> Rows(View list) =>
            Enumerable.Range(0, ((ViewGroup)list).ChildCount).Select(i => Views(((ViewGroup)list).GetChildAt(i)).OfType<TextView>().Last().Text).ToList();

        /// <summary>
        /// Exceptions from done are ignored while waiting, as views may not exist yet; the last
        /// check runs outside the try, so its exception or false fails the test. Polls every 20 ms.
        /// </summary>
        public static void Until(Func<bool> done, int milliseconds = 5000)
        {
            for (var end = DateTime.UtcNow.AddMilliseconds(milliseconds); DateTime.UtcNow < end; Thread.Sleep(20))
            {
                try { if (done()) return; } catch (Exception) { }
            }
            Assert.True(done());
        }

        /// <summary>
        /// A down and then an up, as one press gives; screens may act on either.
        /// </summary>
        public static void Key(Activity activity, Keycode code)
        {
            activity.DispatchKeyEvent(new KeyEvent(KeyEventActions.Down, code));
            activity.DispatchKeyEvent(new KeyEvent(KeyEventActions.Up, code));
        }
    }

    // A playlist, its logo and two streams on 127.0.0.1; every other path answers 404.
    static class Server
    {
        /// <summary>
        /// Built once on first use, so every test shares one server and one port.
        /// </summary>
        public static readonly string Root = Start();

        public static string Playlist => Root + "list.m3u";

        static string Start()
        {
            // Port 0 lets the system pick a free port; it is released so HttpListener can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            // tvg-name holds a quoted comma, yet the tests expect the name after the attributes
            // (News One). News Two points at /gone, which answers 404.
            var files = new Dictionary<string, string>
            {
                ["/list.m3u"] = "#EXTM3U\n" +
                    $"#EXTINF:-1 tvg-name=\"One, HD\" tvg-logo=\"{root}logo.png\" group-title=\"News\",News One\n{root}news1\n" +
                    $"#EXTINF:-1 group-title=\"News\",News Two\n{root}gone\n" +
                    $"#EXTINF:-1 group-title=\"Sport\",Sport One\n{root}sport1\n",
                ["/logo.png"] = "logo",
                ["/news1"] = "stream",
                ["/sport1"] = "stream",
            };
            var listener = new HttpListener();
            listener.Prefixes.Add(root);
            listener.Start();
            new Thread(() =>
            {
                // Never ends; the thread is a background one, so it does not keep the process
                // alive.
                while (true)
                {
                    var context = listener.GetContext();
                    // Each request runs on the pool so the delayed logo holds up no other answer.
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        // The logo comes late, as over a network, so its row can be bound again meanwhile
                        if (context.Request.Url.AbsolutePath == "/logo.png") Thread.Sleep(300);
                        var found = files.TryGetValue(context.Request.Url.AbsolutePath, out var body);
                        context.Response.StatusCode = found ? 200 : 404;
                        // An unknown path has no body and answers 404 with an empty one.
                        var bytes = Encoding.UTF8.GetBytes(body ?? "");
                        context.Response.OutputStream.Write(bytes);
                        context.Response.Close();
                    });
                }
            }) { IsBackground = true }.Start();
            return root;
        }
    }
}
