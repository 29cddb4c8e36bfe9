/*
 * Holds the queue's data model and the helpers for reading settings. A ClipItem carries one
 * video's path, settings, trim and render state, and raises a change notification for each
 * property the UI reads, including derived text such as StateText whenever one of its inputs
 * changes. EngineSettings copies a clip's settings and folds its trim in. Options supplies the
 * fixed dropdown lists and label lookups, and S reads typed values out of a loosely typed settings
 * dictionary, falling back to a default when a key is missing or null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;

namespace FrameLift.Core
{
    /// <summary>Where a clip stands: not boosted yet, being boosted, or how its boost ended.</summary>
    public enum ClipState { Ready, Rendering, Done, Failed, Stopped }

    /// <summary>One video in the queue. Raises INotifyPropertyChanged so the UI updates live.</summary>
    public sealed class ClipItem : INotifyPropertyChanged
    {
        public string Path { get; set; }
        /// <summary>
        /// Computed from Path on every read; the Path setter raises nothing, so changing Path
        /// afterwards does not notify a binding on Name.
        /// </summary>
        public string Name { get { return System.IO.Path.GetFileName(Path); } }
        /// <summary>
        /// May be null; EngineSettings and S treat a null dictionary as empty.
        /// </summary>
        public Dictionary<string, object> Settings { get; set; }
        public double Duration { get; set; }
        public int SrcWidth { get; set; }
        public int SrcHeight { get; set; }
        /// <summary>One line describing the clip.</summary>
        public string Summary { get; set; } = "";

        private BitmapImage _thumb;
        public BitmapImage Thumb { get { return _thumb; } set { _thumb = value; Raise("Thumb"); } }

        private string _info = "Reading…";
        public string Info { get { return _info; } set { _info = value; Raise("Info"); } }

        private ClipState _state;
        public ClipState State
        {
            get { return _state; }
            // Every property derived from _state is raised here as well, with no check for an
            // unchanged value; a new state-derived property must be added to this list or its
            // binding will go stale.
            set { _state = value; Raise("State"); Raise("StateText"); Raise("IsRendering"); Raise("IsDone"); }
        }
        public bool IsRendering { get { return _state == ClipState.Rendering; } }
        public bool IsDone { get { return _state == ClipState.Done; } }

        private double _progress;
        /// <summary>
        /// Progress is a fraction, since StateText multiplies it by 100: 0.456 shows as "46% · "
        /// followed by the stage.
        /// </summary>
        public double Progress { get { return _progress; } set { _progress = value; Raise("Progress"); Raise("StateText"); } }

        private string _stage = "";
        public string Stage { get { return _stage; } set { _stage = value; Raise("Stage"); Raise("StateText"); } }

        private string _error;
        public string Error { get { return _error; } set { _error = value; Raise("Error"); Raise("StateText"); } }

        public string StateText
        {
            get
            {
                // The {0:0} format rounds to a whole percent.
                if (_state == ClipState.Rendering) return string.Format("{0:0}% · {1}", Progress * 100d, Stage);
                if (_state == ClipState.Done) return "Done ✓";
                if (_state == ClipState.Failed) return "Failed: " + Error;
                if (_state == ClipState.Stopped) return "Stopped";
                // Ready is the only state whose text depends on Queued.
                return Queued ? "Waiting in the queue" : "Ready to boost";
            }
        }

        private bool _queued;
        /// <summary>
        /// Only StateText is raised, never "Queued" itself.
        /// </summary>
        public bool Queued { get { return _queued; } set { _queued = value; Raise("StateText"); } }

        public string FinalPath { get; set; }
        public string TikTokPath { get; set; }
        public string TikQuickPath { get; set; }
        /// <summary>The upscaled source for the before/after comparison.</summary>
        public string ComparePath { get; set; }

        /// <summary>Seconds the AI upscale alone is expected to take, for the "About X minutes left" estimate.</summary>
        public double EstimateSeconds { get; set; }

        /// <summary>Trim start/end in seconds; start equal to end means "the whole clip".</summary>
        public double TrimStart { get; set; }
        public double TrimEnd { get; set; }
        /// <summary>
        /// A TrimEnd of zero means no end trim, so the clip's full Duration stands in.
        /// </summary>
        public double TrimEndOrLength { get { return TrimEnd > 0d ? TrimEnd : Duration; } }
        /// <summary>
        /// The &amp;&amp; binds tighter than ||. With Duration 60, a TrimStart of 0.005 or a
        /// TrimEnd of 59.995 does not count as trimmed, because of the 0.01-second margin. A
        /// Duration of 0 always gives false.
        /// </summary>
        public bool Trimmed { get { return Duration > 0d && (TrimStart > 0.01 || TrimEnd > 0d && TrimEnd < Duration - 0.01); } }

        /// <summary>The settings the engine should use, with the trim folded in.</summary>
        public Dictionary<string, object> EngineSettings()
        {
            // A shallow copy, so adding or removing keys here leaves Settings untouched.
            var d = new Dictionary<string, object>(Settings ?? new Dictionary<string, object>());
            // Drops any trim keys carried in Settings, so an untrimmed clip never passes on a
            // stale trim.
            d.Remove("trim_start"); d.Remove("trim_end");
            if (Trimmed)
            {
                d["trim_start"] = Math.Round(TrimStart, 3);
                // With TrimStart 2.5, TrimEnd 0 and Duration 10.1234, the values sent are
                // trim_start 2.5 and trim_end 10.123.
                d["trim_end"] = Math.Round(TrimEndOrLength, 3);
            }
            return d;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Copies the handler to a local before the null check, so an unsubscribe between the check
        /// and the call cannot produce a null call. Raise is public, so other code can also raise
        /// notifications.
        /// </summary>
        public void Raise(string p) { PropertyChangedEventHandler h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(p)); }
    }

    /// <summary>Lightweight holder for a preset button.</summary>
    public sealed class PresetVm : INotifyPropertyChanged
    {
        public string Name { get; set; }
        public string Hint { get; set; }
        public string Icon { get; set; }
        public Dictionary<string, object> Settings { get; set; }
        private bool _on;
        /// <summary>
        /// Raises "On" on every set, even when the value is unchanged.
        /// </summary>
        public bool On { get { return _on; } set { _on = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("On")); } }
        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>One option in a dropdown: a setting value plus the label shown to the user.</summary>
    public sealed class Choice
    {
        public object Value { get; set; }
        public string Label { get; set; }
        /// <summary>
        /// Returning Label means any control that shows the object directly displays its label.
        /// </summary>
        public override string ToString() { return Label; }
    }

    public static class Options
    {
        /// <summary>Short quality phrase for a quality value.</summary>
        public static string QualityWord(int q)
        {
            // Lower numbers map to better quality. For example, 20 gives "high" and 29 gives
            // "small".
            if (q <= 14) return "max";
            if (q <= 18) return "visually lossless";
            if (q <= 22) return "high";
            if (q <= 28) return "TikTok standard";
            return "small";
        }
        /// <summary>A one-line plain-language description of a preset.</summary>
        public static readonly Dictionary<string, string> Hints = new Dictionary<string, string>
        {
            { "Solbenor style", "Solbenor's own settings: clean AI upscale, full motion blur, colour boost and the TikTok bypass copy." },
            { "Gameplay", "Sharp AI upscale + smooth motion blur. Made for Rob Run and game clips." },
            { "Anime / edits", "A little more detail, lighter blur. Great for edits." },
            { "Real footage", "Softer AI so faces and skin stay natural." },
            { "Max quality (very slow)", "The strongest AI model. Best detail, takes ages." },
            { "Fast (no AI)", "No AI: just the 60 fps motion blur and TikTok export." },
        };

        /// <summary>The icon shown on each preset button.</summary>
        public static readonly Dictionary<string, string> Icons = new Dictionary<string, string>
        {
            { "Solbenor style", "\uE735" },
            { "Gameplay", "\uE7FC" },
            { "Anime / edits", "\uE790" },
            { "Real footage", "\uE722" },
            { "Max quality (very slow)", "\uE734" },
            { "Fast (no AI)", "\uE945" },
        };

        /// <summary>
        /// Each value joins two parts with "|"; the part after the bar matches the scale in the
        /// label, such as 4 for "Video 4x".
        /// </summary>
        public static readonly List<Choice> AiModels = new List<Choice>
        {
            new Choice { Value = "realesr-animevideov3|2", Label = "Video 2x · fast (default)" },
            new Choice { Value = "realesr-animevideov3|4", Label = "Video 4x · more detail" },
            new Choice { Value = "realesrgan-x4plus-anime|4", Label = "Ultra Anime 4x · slow" },
            new Choice { Value = "realesrgan-x4plus|4", Label = "Ultra Real Life 4x · very slow" },
        };
        public static readonly List<Choice> Framing = new List<Choice>
        {
            new Choice { Value = "auto", Label = "Auto" },
            new Choice { Value = "fit_blur", Label = "Blurred background" },
            new Choice { Value = "crop", Label = "Crop to 9:16" },
            new Choice { Value = "fill", Label = "Stretch to 9:16" },
            new Choice { Value = "fit_black", Label = "Black bars" },
            new Choice { Value = "keep", Label = "Keep its shape" },
        };
        public static readonly List<Choice> Sharpen = new List<Choice>
        {
            new Choice { Value = "none", Label = "None" },
            new Choice { Value = "light", Label = "Light" },
            new Choice { Value = "strong", Label = "Strong" },
        };
        public static readonly List<Choice> BlurSamples = new List<Choice>
        {
            new Choice { Value = 3, Label = "3 · fast" },
            new Choice { Value = 5, Label = "5 · smooth" },
            new Choice { Value = 9, Label = "9 · ultra" },
        };
        /// <summary>
        /// The list is not in numeric order, so Find falls back to 60, the first entry. The value 0
        /// carries the label "Original".
        /// </summary>
        public static readonly List<Choice> Fps = new List<Choice>
        {
            new Choice { Value = 60, Label = "60 fps" },
            new Choice { Value = 120, Label = "120 fps" },
            new Choice { Value = 30, Label = "30 fps" },
            new Choice { Value = 0, Label = "Original" },
        };
        public static readonly List<Choice> Encoders = new List<Choice>
        {
            new Choice { Value = "nvenc", Label = "GPU · H.264 (NVIDIA)" },
            new Choice { Value = "nvenc_hevc", Label = "GPU · H.265 (NVIDIA)" },
            new Choice { Value = "x264", Label = "CPU · H.264" },
            new Choice { Value = "x265", Label = "CPU · H.265" },
        };

        /// <summary>Returns the choice whose value matches, or the first one.</summary>
        public static Choice Find(List<Choice> list, object value)
        {
            // Both sides are compared as strings, ignoring case, so a boxed long 5 from JSON
            // matches a Choice holding int 5. A null value becomes an empty string, and any value
            // with no match returns the first choice.
            var key = Convert.ToString(value);
            return list.FirstOrDefault(c => string.Equals(Convert.ToString(c.Value), key, StringComparison.OrdinalIgnoreCase)) ?? list[0];
        }
    }

    /// <summary>Small helpers for reading the Settings dictionary (JSON numbers show up as several types).</summary>
    public static class S
    {
        public static bool B(Dictionary<string, object> s, string k, bool d = false)
        {
            object v; if (s == null || !s.TryGetValue(k, out v) || v == null) return d;
            // A string such as "true" converts; a value that Convert.ToBoolean cannot handle
            // throws.
            return Convert.ToBoolean(v);
        }
        public static double D(Dictionary<string, object> s, string k, double d = 0)
        {
            object v; if (s == null || !s.TryGetValue(k, out v) || v == null) return d;
            // Invariant culture makes a string such as "2.5" parse the same way under any system
            // locale.
            return Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        public static int I(Dictionary<string, object> s, string k, int d = 0) { return (int)Math.Round(D(s, k, d)); }
        public static string T(Dictionary<string, object> s, string k, string d = "")
        { object v; if (s == null || !s.TryGetValue(k, out v) || v == null) return d; return v.ToString(); }
        /// <summary>
        /// A shallow copy; a null input gives a new, empty dictionary.
        /// </summary>
        public static Dictionary<string, object> Copy(Dictionary<string, object> s) { return s == null ? new Dictionary<string, object>() : new Dictionary<string, object>(s); }
    }
}
