// Stand-in for Mono.Android (the Android platform and Java.Lang), which cannot be had without a device:
// only the members that the app calls, doing the plainest work that lets its code run on a host, plus the
// members marked HOST, through which tests and example/ play Android's part (keys, touches, the user leaving).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;

namespace Android
{
    public class Resource
    {
        public class Color
        {
            public const int Transparent = 17170445;
        }
    }
}

namespace Android.Runtime { }

namespace Android.Media { }

namespace Java.Lang
{
    public class Object
    {
        string text;

        public static implicit operator Object(string text) => text == null ? null : new Object { text = text };
        public override string ToString() => text ?? base.ToString();
    }

    public static class JavaSystem
    {
        public static long CurrentTimeMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public string Theme { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public bool SupportsPictureInPicture { get; set; }
    }

    public class PictureInPictureParams
    {
        public class Builder
        {
            /// <summary>
            /// The aspect ratio is dropped here and Build gives empty parameters, while Android's
            /// builder keeps the ratio.
            /// </summary>
            public Builder SetAspectRatio(Rational aspectRatio) => this;
            public PictureInPictureParams Build() => new PictureInPictureParams();
        }
    }

    public class Activity : Context
    {
        // HOST: the started activities that are not finished, the one on screen last
        public static readonly List<Activity> Stack = new();

        public Intent Intent { get; internal set; }
        public Window Window { get; }
        public bool IsFinishing { get; private set; }
        public bool IsInPictureInPictureMode { get; private set; }
        public View CurrentFocus => View.Focused?.Context == this ? View.Focused : null;

        public Activity()
        {
            Window = new Window(this);
        }

        internal void Start()
        {
            lock (Stack) Stack.Add(this);
            // OnCreate and OnResume run at once on the caller's thread, and OnStart is never
            // called. On a device they run later on the main thread, after StartActivity has
            // returned.
            OnCreate(null);
            if (!IsFinishing) OnResume();
        }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnUserLeaveHint() { }
        public virtual bool OnKeyDown(Keycode keyCode, KeyEvent e) => false;
        public virtual void OnPictureInPictureModeChanged(bool isInPictureInPictureMode, Configuration newConfig) { }

        public void SetContentView(View view) => Window.DecorView.AddView(view);

        /// <summary>
        /// The action runs at once on the calling thread, where Android posts it to the main thread
        /// when called from another thread.
        /// </summary>
        public void RunOnUiThread(Action action) => action();

        public void Finish()
        {
            IsFinishing = true;
            // OnDestroy runs at once, without OnPause or OnStop. Android finishes an activity
            // later and goes through those first.
            OnDestroy();
            lock (Stack) Stack.Remove(this);
        }

        public void EnterPictureInPictureMode(PictureInPictureParams args)
        {
            if (GetType().GetCustomAttribute<ActivityAttribute>()?.SupportsPictureInPicture != true)
                throw new InvalidOperationException(GetType().Name + " does not support picture-in-picture");
            IsInPictureInPictureMode = true;
            OnPictureInPictureModeChanged(true, new Configuration());
        }

        public bool DispatchKeyEvent(KeyEvent e)
        {
            if (CurrentFocus != null && CurrentFocus.DispatchKey(e)) return true;
            // A key-up that the focused view leaves unhandled reaches no callback here, where
            // Android calls OnKeyUp. Without an override, Back does nothing, unlike Android's
            // default, which finishes the activity.
            return e.Action == KeyEventActions.Down && OnKeyDown(e.KeyCode, e);
        }

        // HOST: the user leaves the app (the Home button)
        public void PerformUserLeaving()
        {
            OnUserLeaveHint();
            OnPause();
        }
    }
}

namespace Android.Content
{
    public enum ActivityFlags { ClearTop = 0x4000000, NewTask = 0x10000000 }

    public enum FileCreationMode { Private = 0 }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";
        readonly Dictionary<string, object> extras = new();

        public string Action { get; }
        public Android.Net.Uri Data { get; }
        public Type Component { get; }   // HOST: the activity class that the intent starts

        public Intent(Context context, Type type)
        {
            Component = type;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public Intent PutExtra(string name, string value) { extras[name] = value; return this; }
        public Intent PutExtra(string name, bool value) { extras[name] = value; return this; }
        public string GetStringExtra(string name) => extras.GetValueOrDefault(name) as string;
        /// <summary>
        /// The flags are ignored, so ClearTop and NewTask change nothing here.
        /// </summary>
        public Intent SetFlags(ActivityFlags flags) => this;
    }

    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        void Apply();
    }

    class SharedPreferences : ISharedPreferences, ISharedPreferencesEditor
    {
        readonly Dictionary<string, string> values = new();

        public string GetString(string key, string defValue) { lock (values) return values.GetValueOrDefault(key, defValue); }
        /// <summary>
        /// The editor is the preferences object itself, so each Put shows at once and Apply has
        /// nothing to do. Android shows edits only after Apply and saves them to a file; here they
        /// last for the process only.
        /// </summary>
        public ISharedPreferencesEditor Edit() => this;
        public void Apply() { }

        public ISharedPreferencesEditor PutString(string key, string value)
        {
            lock (values)
            {
                if (value == null) values.Remove(key);
                else values[key] = value;
            }
            return this;
        }
    }

    public class Context
    {
        static readonly Dictionary<string, SharedPreferences> preferences = new();

        // HOST: the intents that no activity of the app handles (the browser's), for the host to read
        public static readonly List<Intent> SentIntents = new();

        public Resources Resources { get; } = new Resources();

        public void StartActivity(Intent intent)
        {
            if (intent.Component == null)
            {
                // Android hands an intent without a component to whichever app handles its action;
                // here it is only recorded.
                lock (SentIntents) SentIntents.Add(intent);
                return;
            }
            var activity = (Activity)Activator.CreateInstance(intent.Component);
            activity.Intent = intent;
            activity.Start();
        }

        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
        {
            lock (preferences)
                return preferences.TryGetValue(name, out var found) ? found : preferences[name] = new SharedPreferences();
        }
    }
}

namespace Android.Content.Res
{
    public class Resources
    {
        public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics();
    }

    public class Configuration { }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation { Landscape = 0, SensorLandscape = 6 }
}

namespace Android.OS
{
    public class Bundle { }

    public enum BuildVersionCodes { O = 26 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// A fixed level, 34, whatever host runs it.
            /// </summary>
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)34;
        }
    }

    public class Looper
    {
        public static Looper MainLooper { get; } = new Looper();
    }

    public class Handler
    {
        public Handler(Looper looper) { }

        public bool PostDelayed(Action action, long delayMillis)
        {
            // The action runs on a pool thread once the delay ends, not on the looper's thread as
            // on Android; the looper is ignored.
            Task.Delay(TimeSpan.FromMilliseconds(delayMillis)).ContinueWith(_ => action());
            return true;
        }
    }
}

namespace Android.Util
{
    public class Rational
    {
        public Rational(int numerator, int denominator) { }
    }

    public enum ComplexUnitType { Sp = 2 }

    public class DisplayMetrics
    {
        public float Density { get; } = 1;
    }
}

namespace Android.Text
{
    public class TextChangedEventArgs : EventArgs { }
}

namespace Android.Net
{
    public class Uri
    {
        readonly string text;

        Uri(string text)
        {
            this.text = text;
        }

        public static Uri Parse(string uriString) => new Uri(uriString);
        public override string ToString() => text;
    }
}

namespace Android.Graphics
{
    public readonly record struct Color(int Argb)
    {
        public static Color White => new(unchecked((int)0xFFFFFFFF));
        public static Color Transparent => new(0);
        public static Color LimeGreen => new(unchecked((int)0xFF32CD32));
        public static Color Red => new(unchecked((int)0xFFFF0000));
        public static Color Yellow => new(unchecked((int)0xFFFFFF00));

        // #RRGGBB or #AARRGGBB
        public static Color ParseColor(string colorString)
        {
            // Only hex is read, and the first character is skipped unchecked. Seven characters get
            // full alpha, and any other length stays as parsed, so "#FFF" gives 0x00000FFF.
            // Android also takes color names and rejects other lengths.
            uint argb = Convert.ToUInt32(colorString.Substring(1), 16);
            return new Color((int)(colorString.Length == 7 ? argb | 0xFF000000 : argb));
        }
    }

    public class Bitmap(byte[] bytes)
    {
        public byte[] Bytes => bytes;
    }

    public static class BitmapFactory
    {
        /// <summary>
        /// The bytes are copied without decoding. Android decodes them and returns null when they
        /// are no image.
        /// </summary>
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length) => new Bitmap(data[offset..(offset + length)]);
    }
}

namespace Android.Views.InputMethods
{
    public enum ImeAction { Done = 6 }
}

namespace Android.Views
{
    public enum Keycode { Back = 4, DpadCenter = 23, VolumeUp = 24, VolumeDown = 25, Enter = 66, VolumeMute = 164 }

    public enum KeyEventActions { Down = 0, Up = 1 }

    public enum MotionEventActions { Down = 0, Up = 1 }

    [Flags]
    public enum GravityFlags { Left = 3, Center = 17, Top = 48, DisplayClipVertical = 0x10000000 }

    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    public enum DescendantFocusability { BeforeDescendants, AfterDescendants, BlockDescendants }

    [Flags]
    public enum WindowManagerFlags { KeepScreenOn = 0x80, Fullscreen = 0x400 }

    [Flags]
    public enum SystemUiFlags { HideNavigation = 2, Fullscreen = 4, ImmersiveSticky = 0x1000 }

    [Flags]
    public enum StatusBarVisibility { Visible = 0 }

    public class KeyEvent(KeyEventActions action, Keycode code)
    {
        public KeyEventActions Action => action;
        public Keycode KeyCode => code;
    }

    // HOST: made by the host for a touch, as the device makes it
    public class MotionEvent(MotionEventActions action)
    {
        public MotionEventActions Action => action;
    }

    public class Window(Context context)
    {
        public ViewGroup DecorView { get; } = new ViewGroup(context);
        public void AddFlags(WindowManagerFlags flags) { }
    }

    public class ViewPropertyAnimator(View view)
    {
        /// <summary>
        /// Each value is set at once, and duration and Start do nothing, where Android animates to
        /// the value over time.
        /// </summary>
        public ViewPropertyAnimator ScaleX(float value) { view.ScaleX = value; return this; }
        public ViewPropertyAnimator ScaleY(float value) { view.ScaleY = value; return this; }
        public ViewPropertyAnimator Alpha(float value) { view.Alpha = value; return this; }
        public ViewPropertyAnimator SetDuration(long duration) => this;
        public void Start() { }
    }

    public class View(Context context)
    {
        internal static View Focused;
        IOnKeyListener keyListener;

        public Context Context => context;
        public Java.Lang.Object Tag { get; set; }
        public bool Focusable { get; set; }
        public bool FocusableInTouchMode { get; set; }
        public bool Clickable { get; set; }
        public ViewStates Visibility { get; set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public StatusBarVisibility SystemUiVisibility { get; set; }
        public float ScaleX { get; set; } = 1;
        public float ScaleY { get; set; } = 1;
        public float Alpha { get; set; } = 1;
        public bool IsFocused => Focused == this;
        public Color? BackgroundColor { get; private set; }   // HOST
        public int BackgroundResource { get; private set; }   // HOST

        public event EventHandler Click;
        public event EventHandler<LongClickEventArgs> LongClick;
        public event EventHandler<KeyEventArgs> KeyPress;
        public event EventHandler<FocusChangeEventArgs> FocusChange;
        public event EventHandler<TouchEventArgs> Touch;

        public void SetPadding(int left, int top, int right, int bottom) { }
        public void SetBackgroundColor(Color color) => BackgroundColor = color;
        public void SetBackgroundResource(int resid) => BackgroundResource = resid;
        public ViewPropertyAnimator Animate() => new ViewPropertyAnimator(this);
        public void SetOnKeyListener(IOnKeyListener listener) => keyListener = listener;

        public bool Post(Action action)
        {
            // The action runs at once on the calling thread, not queued to the UI thread as on
            // Android.
            action();
            return true;
        }

        public bool RequestFocus()
        {
            // One static focus serves the whole process, and Focusable and visibility go
            // unchecked, so this always succeeds. Android returns false for a view that cannot
            // take focus.
            var old = Focused;
            if (old == this) return true;
            Focused = this;
            old?.FocusChange?.Invoke(old, new FocusChangeEventArgs(false));
            FocusChange?.Invoke(this, new FocusChangeEventArgs(true));
            return true;
        }

        // The key listener first, then KeyPress, whose Handled starts true, as in Xamarin's event
        internal bool DispatchKey(KeyEvent e)
        {
            if (keyListener != null && keyListener.OnKey(this, e.KeyCode, e)) return true;
            var args = new KeyEventArgs(KeyPress != null, e);
            KeyPress?.Invoke(this, args);
            return args.Handled;
        }

        public bool DispatchTouchEvent(MotionEvent e)
        {
            var args = new TouchEventArgs(Touch != null, e);
            Touch?.Invoke(this, args);
            if (!args.Handled && e.Action == MotionEventActions.Up) PerformClick();
            return args.Handled;
        }

        public bool PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
            return Click != null;
        }

        public bool PerformLongClick()
        {
            var args = new LongClickEventArgs(LongClick != null);
            LongClick?.Invoke(this, args);
            return args.Handled;
        }

        public interface IOnKeyListener
        {
            bool OnKey(View v, Keycode keyCode, KeyEvent e);
        }

        public class FocusChangeEventArgs(bool hasFocus) : EventArgs
        {
            public bool HasFocus => hasFocus;
        }

        public class KeyEventArgs(bool handled, KeyEvent e) : EventArgs
        {
            public bool Handled { get; set; } = handled;
            public Keycode KeyCode => e.KeyCode;
            public KeyEvent Event => e;
        }

        public class LongClickEventArgs(bool handled) : EventArgs
        {
            public bool Handled { get; set; } = handled;
        }

        public class TouchEventArgs(bool handled, MotionEvent e) : EventArgs
        {
            public bool Handled { get; set; } = handled;
            public MotionEvent Event => e;
        }
    }

    public class ViewGroup(Context context) : View(context)
    {
        readonly List<View> children = new();

        public DescendantFocusability DescendantFocusability { get; set; }
        public int ChildCount { get { lock (children) return children.Count; } }

        public View GetChildAt(int index) { lock (children) return index < children.Count ? children[index] : null; }
        public void AddView(View child) { lock (children) children.Add(child); }
        internal void RemoveViewAt(int index) { lock (children) children.RemoveAt(index); }

        public void AddView(View child, LayoutParams lp)
        {
            child.LayoutParameters = lp;
            AddView(child);
        }

        public class LayoutParams(int width, int height)
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;
            public int Width { get; set; } = width;
            public int Height { get; set; } = height;
        }

        public class MarginLayoutParams(int width, int height) : LayoutParams(width, height)
        {
            public int LeftMargin { get; set; }
            public int TopMargin { get; set; }
            public int RightMargin { get; set; }
            public int BottomMargin { get; set; }

            public void SetMargins(int left, int top, int right, int bottom)
            {
                (LeftMargin, TopMargin, RightMargin, BottomMargin) = (left, top, right, bottom);
            }
        }
    }
}

namespace Android.Widget
{
    public enum Orientation { Horizontal = 0, Vertical = 1 }

    public enum ToastLength { Short = 0, Long = 1 }

    public class Toast
    {
        // HOST: the texts of the toasts shown, in order
        public static readonly List<string> Shown = new();
        string text;

        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast { text = text };
        public void Show() { lock (Shown) Shown.Add(text); }
    }

    public class TextView(Context context) : View(context)
    {
        string text = "";

        public string Text
        {
            get => text;
            set
            {
                text = value;
                TextChanged?.Invoke(this, new TextChangedEventArgs());
            }
        }
        public float TextSize { get; set; }
        public GravityFlags Gravity { get; set; }
        public string Hint { get; set; }
        public ImeAction ImeOptions { get; set; }

        public event EventHandler<TextChangedEventArgs> TextChanged;

        public void SetTextColor(Color color) { }
        public void SetTextSize(ComplexUnitType unit, float size) => TextSize = size;
        public void SetSingleLine(bool singleLine) { }
    }

    public class EditText(Context context) : TextView(context);

    public class Button(Context context) : TextView(context);

    public class ImageView(Context context) : View(context)
    {
        public int ImageResource { get; private set; }   // HOST
        public Bitmap Bitmap { get; private set; }       // HOST

        public void SetImageResource(int resId) => (ImageResource, Bitmap) = (resId, null);
        public void SetImageBitmap(Bitmap bm) => Bitmap = bm;
        public void SetScaleType(ScaleType scaleType) { }

        public class ScaleType
        {
            public static readonly ScaleType CenterCrop = new ScaleType();
        }
    }

    public class LinearLayout(Context context) : ViewGroup(context)
    {
        public Orientation Orientation { get; set; }
        public void SetGravity(GravityFlags gravity) { }

        public new class LayoutParams(int width, int height) : MarginLayoutParams(width, height);
    }

    public class FrameLayout(Context context) : ViewGroup(context)
    {
        public new class LayoutParams(int width, int height, GravityFlags gravity = 0) : MarginLayoutParams(width, height)
        {
            public GravityFlags Gravity { get; set; } = gravity;
        }
    }

    public class GridLayout(Context context) : ViewGroup(context)
    {
        public int ColumnCount { get; set; }

        public new class LayoutParams() : MarginLayoutParams(WrapContent, WrapContent);
    }
}
