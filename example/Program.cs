// The host that starts Newvision 4K as Android does: it starts the activity marked MainLauncher, prints the
// screen of the activity on top, and delivers the user's clicks, touches, keys and text read from standard input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using BraroVan;

var device = new Context();
var views = new List<View>();
// Counts of toasts and intents already printed, so each Print shows only the ones added since.
int toastsSeen = 0, intentsSeen = 0;

// The first type in the app's assembly whose Activity attribute has MainLauncher set; First throws
// if there is none.
var launcher = typeof(LoginActivity).Assembly.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
device.StartActivity(new Intent(device, launcher));
Print();

string line;
while ((line = Console.ReadLine()) != null)
{
    // At most three parts, so the text of "type N text" keeps its inner spaces; a blank line gives
    // no parts and falls to case null.
    var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    var activity = Activity.Stack.LastOrDefault();
    try
    {
        // A number in the second word picks from the views numbered by the last Print, e.g. "click
        // 4" takes the fifth printed view; otherwise view is null, so view commands throw and the
        // catch reports it.
        var view = words.Length > 1 && int.TryParse(words[1], out int number) ? views[number] : null;
        switch (words.FirstOrDefault())
        {
            case null: break;
            case "click": view.PerformClick(); break;
            case "longclick": view.PerformLongClick(); break;
            case "focus": view.RequestFocus(); break;
            case "type": ((EditText)view).Text = words.Length > 2 ? words[2] : ""; break;
            case "home": activity.PerformUserLeaving(); break;
            case "start": device.StartActivity(new Intent(device, typeof(PlayerActivity)).PutExtra("M3U_URL", words[1])); break;
            case "touch":
                view.DispatchTouchEvent(new MotionEvent(MotionEventActions.Down));
                view.DispatchTouchEvent(new MotionEvent(MotionEventActions.Up));
                break;
            case "key":
                // The key is given by its Keycode name; an unknown name throws and is reported
                // below.
                var code = Enum.Parse<Keycode>(words[1]);
                activity.DispatchKeyEvent(new KeyEvent(KeyEventActions.Down, code));
                activity.DispatchKeyEvent(new KeyEvent(KeyEventActions.Up, code));
                break;
            default: Console.WriteLine("commands: click N, longclick N, touch N, focus N, type N text, key NAME, home, start URL"); break;
        }
    }
    catch (Exception e)
    {
        // A failed command is printed and the loop goes on; the screen is printed again either
        // way.
        Console.WriteLine("! " + e.Message);
    }
    Print();
}

void Print()
{
    var top = Activity.Stack.LastOrDefault();
    Console.WriteLine("== " + (top?.GetType().Name ?? "no activity"));
    // Numbers are given again on each print, so a number only holds until the next command.
    views.Clear();
    if (top != null) Show(top.Window.DecorView, 0);
    lock (Toast.Shown) foreach (var text in Toast.Shown.Skip(toastsSeen)) Console.WriteLine("toast: " + text);
    toastsSeen = Toast.Shown.Count;
    lock (Context.SentIntents) foreach (var intent in Context.SentIntents.Skip(intentsSeen)) Console.WriteLine($"intent: {intent.Action} {intent.Data}");
    intentsSeen = Context.SentIntents.Count;
}

void Show(View view, int depth)
{
    var text = view is TextView t ? (t.Text != "" ? t.Text : t.Hint) : "";
    // Finds the Resource.Drawable field whose value equals the background id so its name can be
    // printed; null when none matches.
    var drawable = typeof(Resource.Drawable).GetFields().FirstOrDefault(f => (int)f.GetValue(null) == view.BackgroundResource)?.Name;
    Console.WriteLine($"{views.Count,3} {new string(' ', 2 * depth)}{view.GetType().Name} {text}"
        + (view.IsFocused ? " [focused]" : "")
        + (view.Visibility == ViewStates.Gone || view.Alpha == 0 ? " [hidden]" : "")
        + (view.BackgroundColor is { } color ? $" [#{color.Argb:X8}]" : "")
        + (drawable != null ? $" [{drawable}]" : ""));
    // Added after its line is printed, so its index equals the number shown; children follow
    // depth-first.
    views.Add(view);
    if (view is ViewGroup group)
        for (int i = 0; i < group.ChildCount; i++) Show(group.GetChildAt(i), depth + 1);
}
