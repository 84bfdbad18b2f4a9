using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace DeadCenter.Core
{
    /// <summary>
    /// Simple append-only log, roughly 512KB at most. Entirely best-effort:
    /// Logging never throws and never shows UI.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Serialises writers so the size check, delete and append happen as one step across
        /// threads.
        /// </summary>
        private static readonly object Gate = new object();
        private static string FilePath { get { return Path.Combine(Paths.Folder, "log.txt"); } }

        public static void Info(string msg) { Write("INFO", msg); }
        public static void Error(string msg, Exception ex = null) { Write("ERROR", ex == null ? msg : msg + ": " + ex.Message); }
        private static void Write(string level, string msg)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(Paths.Folder);
                    var fi = new FileInfo(FilePath);
                    // Past 512KB the whole log is deleted and restarted rather than trimmed, so
                    // the file never grows much beyond that size.
                    if (fi.Exists && fi.Length > 512 * 1024) fi.Delete();
                    File.AppendAllText(FilePath, string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}",
                        DateTime.Now, level, msg, Environment.NewLine));
                }
            }
            catch { /* logging is never allowed to break the app */ }
        }
    }

    /// <summary>
    /// The only place that touches the settings file.
    ///
    /// - JavaScriptSerializer, so there is no dependency on Newtonsoft.Json
    ///   being on every user's machine. The settings file is tiny.
    /// - Write to a temp file, then Replace. A crash mid-write can never leave a
    ///   half-written settings.json.
    /// - A corrupt file is never fatal: Load returns defaults.
    /// </summary>
    public static class JsonFile
    {
        /// <summary>
        /// Never throws. A missing file, unreadable JSON or a null result all give a fresh new T().
        /// </summary>
        public static T Load<T>(string name) where T : new()
        {
            try
            {
                string path = Path.Combine(Paths.Folder, name);
                if (File.Exists(path))
                {
                    // JavaScriptSerializer caps input at 2MB by default. Raising the cap keeps a
                    // large design list from failing to load.
                    T value = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                        .Deserialize<T>(File.ReadAllText(path, Encoding.UTF8));
                    // A file holding the literal null deserialises to null. It falls through to
                    // defaults instead.
                    if (value != null) return value;
                }
            }
            catch (Exception ex) { Log.Error("Load " + name, ex); }
            return new T();
        }

        /// <summary>
        /// Failures are logged and swallowed, so callers cannot tell whether the save happened.
        /// </summary>
        public static void Save<T>(string name, T value)
        {
            try
            {
                Directory.CreateDirectory(Paths.Folder);
                string path = Path.Combine(Paths.Folder, name);
                // The full text goes to the .tmp file first. The real file is only swapped in once
                // that write has finished.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp,
                    new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(value),
                    Encoding.UTF8);
                // File.Replace needs an existing destination, so a first save moves the temp file
                // into place instead.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch (Exception ex) { Log.Error("Save " + name, ex); }
        }
    }

    /// <summary>
    /// Everything the app remembers between launches.
    ///
    /// Hotkeys are stored as strings (a key name plus modifier text) rather
    /// than numbers, which keeps the file readable and hand-editable.
    ///
    /// HideOnAim is still written, derived from AimAction and AimButton, and
    /// is only read back as the fallback when AimAction is missing.
    /// </summary>
    public class AppSettings
    {
        public List<Crosshair> Mine { get; set; } = new List<Crosshair>();

        /// <summary>Index into Mine. What is drawn when the aim button is up.</summary>
        public int Active { get; set; }

        /// <summary>Master visibility switch.</summary>
        public bool OverlayOn { get; set; }

        /// <summary>
        /// "hide" | "none" | "dot" | "show". Replaces bool HideOnAim, which is
        /// kept below as a derived value.
        /// </summary>
        public string AimAction { get; set; }
        public bool AimToggle { get; set; }      // latch aim on/off instead of hold
        public string AimCrosshair { get; set; } // chosen Id when Action == "show"

        public bool HideOnAim { get; set; } = true;

        /// <summary>Which button aims (right | middle | back | forward). Left is not offered.</summary>
        public string AimButton { get; set; } = "right";

        /// <summary>Which monitor the crosshair sits on.</summary>
        public int Monitor { get; set; }

        public string ToggleKey { get; set; } = "F8";   // VK name, e.g. "F8", "SPACE", "`"
        public string ToggleMods { get; set; } = "";    // "CTRL ALT SHIFT WIN" subset
        public string NextKey { get; set; } = "F9";
        public string NextMods { get; set; } = "";

        public bool StartWithWindows { get; set; } = true;
        public bool StartMinimized   { get; set; } = true;

        /// <summary>Fine nudge relative to true center. -200..200 each way.</summary>
        public int OffsetX { get; set; }
        public int OffsetY { get; set; }

        /// <summary>One "tray didn't disappear, it lives in the tray!" nudge per install.</summary>
        public bool TrayHintShown { get; set; }

        /// <summary>Set once the startup wizard has run.</summary>
        public bool FirstRunDone { get; set; }

        /// <summary>
        /// Run after every load so the rest of the app can rely on these rules: Mine has at least
        /// one design, Active indexes into Mine, Ids are non-empty and unique, and AimAction and
        /// AimButton hold known values.
        /// </summary>
        public void Normalize()
        {
            if (Mine == null) Mine = new List<Crosshair>();
            Mine.RemoveAll(c => c == null);
            // Current and AimDesign index Mine directly, so an empty list has to be refilled here
            // with a copy of the first preset.
            if (Mine.Count == 0) Mine.Add(Presets.All[0].Clone());
            foreach (var m in Mine) m.Clamp();
            // Checked only after the list has been refilled, because the valid range depends on
            // the final count.
            if (Active < 0 || Active >= Mine.Count) Active = 0;

            // A duplicate or empty Id gets a fresh Guid. Otherwise AimCrosshair could match two
            // designs or none.
            var seen = new HashSet<string>();
            foreach (var m in Mine)
            {
                if (string.IsNullOrEmpty(m.Id) || !seen.Add(m.Id)) { m.Id = Guid.NewGuid().ToString("N"); seen.Add(m.Id); }
            }
            // This is the legacy path. A file with no AimAction takes it from the old HideOnAim
            // flag, so it must run before HideOnAim is recomputed below.
            if (string.IsNullOrEmpty(AimAction)) AimAction = HideOnAim ? "hide" : "none";
            if (AimAction != "hide" && AimAction != "none" && AimAction != "dot" && AimAction != "show") AimAction = "hide";
            // A "show" that points at a design no longer in Mine falls back to "hide". This needs
            // the Ids to be fixed first.
            if (AimAction == "show" && !Mine.Any(c => c.Id == AimCrosshair)) AimAction = "hide";
            if (AimButton != "right" && AimButton != "middle" && AimButton != "back" && AimButton != "forward") AimButton = "right";
            // Always rewritten from the new fields, so the stored flag stays consistent with
            // AimAction and AimButton.
            HideOnAim = AimAction == "hide" && AimButton == "right";
            OffsetX = Math.Max(-200, Math.Min(200, OffsetX));
            OffsetY = Math.Max(-200, Math.Min(200, OffsetY));
            if (string.IsNullOrEmpty(ToggleKey)) ToggleKey = "F8";
            if (string.IsNullOrEmpty(NextKey)) NextKey = "F9";
            if (ToggleMods == null) ToggleMods = "";
            if (NextMods == null) NextMods = "";
        }

        /// <summary>
        /// Clamps the index again, so a stale Active still returns a design. It relies on Mine
        /// being non-empty.
        /// </summary>
        public Crosshair Current
        {
            get { return Mine[Math.Max(0, Math.Min(Mine.Count - 1, Active))]; }
        }

        /// <summary>The design worn while aiming, or null to leave the overlay as-is.</summary>
        public Crosshair AimDesign()
        {
            // The FirstOrDefault can still return null if the list changed after Normalize.
            if (AimAction == "show") return Mine.FirstOrDefault(c => c.Id == AimCrosshair);
            if (AimAction != "dot") return null;
            // The aim design is a copy of the current one with only its dot kept. Colour, opacity
            // and outline carry over.
            var d = Current.Clone(); d.Image = null; d.Lines = d.Circle = false; d.Dot = true;
            // A dot of at least 2px stays visible even when the design's own dot is 1px.
            d.DotSize = Math.Max(2, d.DotSize);
            return d;
        }

        /// <summary>
        /// Numeric code of the aim button (2/4/5/6 = right/middle/back/forward).
        /// Left is never used.
        /// </summary>
        public int AimKey
        {
            // Anything unrecognised maps to 2 (right), matching the default that Normalize
            // enforces.
            get { return AimButton == "middle" ? 4 : AimButton == "back" ? 5 : AimButton == "forward" ? 6 : 2; }
        }

        public string AimButtonName
        {
            get { return AimButton == "middle" ? "middle click" : AimButton == "back" ? "the back side button" : AimButton == "forward" ? "the forward side button" : "right-click"; }
        }
    }

    /// <summary>
    /// A design is one visual style. Id identifies it, while Name is free text for display only.
    /// </summary>
    public sealed class Crosshair
    {
        public string Name { get; set; } = "My crosshair";
        public string Id { get; set; }     // stable across renames; AimCrosshair refers to it

        public bool Lines { get; set; } = true;
        /// <summary>
        /// Lines draw a T (no top segment) instead of a full cross.
        /// </summary>
        public bool TStyle { get; set; }
        public bool Dot { get; set; }
        public bool Circle { get; set; }

        // Pixel values.

        public int Length { get; set; } = 6;          // arm length past the gap
        public int Thickness { get; set; } = 2;       // arm width
        public int Gap { get; set; } = 3;             // may be negative (arms overlap)
        public int DotSize { get; set; } = 2;
        public int CircleRadius { get; set; } = 10;
        public int CircleThickness { get; set; } = 2;

        public string Color { get; set; } = "#00FF6A";        // "#RRGGBB"
        public int Opacity { get; set; } = 100;         // 10..100

        public bool Outline { get; set; } = true;
        public int OutlineThickness { get; set; } = 1;   // 1..3
        public string OutlineColor { get; set; } = "#000000";

         /// <summary>Arm rotation in whole degrees, 0..180: 0 = upright +, 45 = an X.</summary>
        public int Rotation { get; set; }

        /// <summary>
        /// File name, relative to the Images folder, of a custom picture
        /// (PNG with transparency recommended). NOT a path: Clamp rejects
        /// anything with invalid file-name characters or not ending in .png.
        ///
        /// When set it replaces every other visual property at render time.
        /// </summary>
        public string Image { get; set; }
        public int ImageScale { get; set; } = 100;   // 25..200 %, applied uniformly

        public Crosshair() { }

        public Crosshair Clone() { return (Crosshair)MemberwiseClone(); }

        /// <summary>
        /// Brings every field into the range that ShareCode and CrosshairArt assume. Encode and
        /// Render clamp a copy first, so they never see out-of-range values.
        /// </summary>
        public void Clamp()
        {
            if (string.IsNullOrWhiteSpace(Name)) Name = "My crosshair";
            Name = Name.Trim();
            if (Name.Length > 32) Name = Name.Substring(0, 32);

            Length = Clamp(Length, 1, 40);
            Thickness = Clamp(Thickness, 1, 10);
            // The lower bound of -5 matches the +5 offset that ShareCode adds to fit Gap into one
            // byte.
            Gap = Clamp(Gap, -5, 30);
            DotSize = Clamp(DotSize, 1, 12);
            CircleRadius = Clamp(CircleRadius, 3, 60);
            CircleThickness = Clamp(CircleThickness, 1, 6);
            Opacity = Clamp(Opacity, 10, 100);
            OutlineThickness = Clamp(OutlineThickness, 1, 3);
            // Colours are normalised to upper-case "#RRGGBB". For example, "0f8" becomes
            // "#00FF88", so equal colours encode identically.
            Color = ParseHex(Color, 0x00FF6A).ToHex();
            OutlineColor = ParseHex(OutlineColor, 0x000000).ToHex();
            Rotation = Clamp(Rotation, 0, 180);
            ImageScale = Clamp(ImageScale, 25, 200);
            // Image is used only as a file name under the Images folder. Rejecting any invalid
            // file-name character keeps it from leaving that folder.
            if (string.IsNullOrWhiteSpace(Image) || Image.Length > 80 ||
                Image.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                !Image.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) Image = null;

            // An empty design would look like the app is broken.
            // Force a dot back on.
            if (!Lines && !Dot && !Circle) Dot = true;
        }

        /// <summary>
        /// The share code ignores Image and ImageScale, so they are compared here. The scale only
        /// counts when a picture is set.
        /// </summary>
        public bool SameDesignAs(Crosshair o) { return o != null && ShareCode.Encode(this) == ShareCode.Encode(o) && string.Equals(Image, o.Image, StringComparison.OrdinalIgnoreCase) && (Image == null || ImageScale == o.ImageScale); }

        private static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }

        /// <summary>"#RRGGBB" or "RRGGBB", anything unparseable returns fallback.</summary>
        public static Rgb ParseHex(string s, int fallback)
        {
            // Three-digit shorthand is expanded by doubling each digit, e.g. "F80" becomes
            // "FF8800".
            s = (s ?? "").Trim().TrimStart('#');
            if (s.Length == 3) s = "" + s[0] + s[0] + s[1] + s[1] + s[2] + s[2];
            int v;
            if (s.Length != 6 || !int.TryParse(s, System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out v))
            { return new Rgb((byte)(fallback >> 16), (byte)(fallback >> 8), (byte)fallback); }
            return new Rgb((byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }
    }

    /// <summary>An RGB colour value.</summary>
    public struct Rgb
    {
        public byte R, G, B;
        public Rgb(byte r, byte g, byte b) { R = r; G = g; B = b; }
        public string ToHex() { return string.Format("#{0:X2}{1:X2}{2:X2}", R, G, B); }
        public System.Windows.Media.Color ToColor(byte a = 255)
        {
            return System.Windows.Media.Color.FromArgb(a, R, G, B);
        }
    }

    /// <summary>
    /// Shareable code for a design: "DC" followed by dash-separated groups of
    /// up to 7 Crockford Base32 symbols. The payload is 17 bytes (18 when the
    /// design is rotated), with a version in the first byte and a checksum in
    /// the last, so pasting a corrupted code reads as "invalid", not as
    /// somebody else's crosshair. No URL shape: nothing is opened from this.
    /// </summary>
    public static class ShareCode
    {
        private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ"; // Crockford, no I L O U

        /// <summary>
        /// Encodes a clamped copy, so every field fits its byte. Gap is stored as Gap+5, giving
        /// 0..35.
        /// </summary>
        public static string Encode(Crosshair x)
        {
            var c = x.Clone(); c.Clamp();
            var color = Crosshair.ParseHex(c.Color, 0x00FF6A);
            var outl = Crosshair.ParseHex(c.OutlineColor, 0x000000);
            // Rotation is V2, appended only when used so every existing V1 share code is unchanged.
            bool v2 = c.Rotation != 0;
            // 17 bytes are 136 bits, which make 28 symbols in four groups of 7. 18 bytes make 29
            // symbols, so the last group has one.
            int n = v2 ? 18 : 17;
            byte[] p = new byte[n];
            // The high nibble holds the version (1 or 2) and the low nibble holds the four shape
            // flags. TryDecode checks the version against the length.
            p[0] = (byte)(((v2 ? 2 : 1) << 4) | (c.Lines ? 1 : 0) | (c.TStyle ? 2 : 0) |
                          (c.Dot ? 4 : 0) | (c.Circle ? 8 : 0));
            p[1] = (byte)(c.Outline ? 1 : 0);
            p[2] = (byte)c.Length;
            p[3] = (byte)c.Thickness;
            p[4] = (byte)(c.Gap + 5);
            p[5] = (byte)c.DotSize;
            p[6] = (byte)c.CircleRadius;
            p[7] = (byte)c.CircleThickness;
            p[8] = color.R; p[9] = color.G; p[10] = color.B;
            p[11] = (byte)c.Opacity;
            p[12] = (byte)c.OutlineThickness;
            p[13] = outl.R; p[14] = outl.G; p[15] = outl.B;
            if (v2) p[16] = (byte)c.Rotation;
            // The checksum byte is computed before masking and is never masked itself. TryDecode
            // has to unmask first and then check.
            p[n - 1] = Check(p, n - 1);  // check covers the unscrambled bytes and is itself left unscrambled
            for (int i = 0; i < n - 1; i++) p[i] ^= Mask(i);
            string b = ToBase32(p);
            var sb = new StringBuilder("DC");
            for (int i = 0; i < b.Length; i += 7) sb.Append('-').Append(b.Substring(i, Math.Min(7, b.Length - i)));
            return sb.ToString();
        }

        /// <summary>
        /// Accepts any case, spaces or dashes, and an optional "DC" prefix. The result is clamped
        /// and named "Shared crosshair", with a new Id assigned later by Normalize.
        /// </summary>
        public static bool TryDecode(string code, out Crosshair result)
        {
            result = null;
            if (string.IsNullOrWhiteSpace(code)) return false;
            var sb = new StringBuilder();
            string up = code.Trim().ToUpperInvariant();
            foreach (char ch in up)
            {
                if (ch == '-' || char.IsWhiteSpace(ch)) continue;
                sb.Append(ch == 'O' ? '0' : (ch == 'I' || ch == 'L' ? '1' : ch));
            }
            string body = sb.ToString();
            if (body.StartsWith("DC")) body = body.Substring(2);
            byte[] p = FromBase32(body);
            // Only 28 or 29 symbols give a valid length. Any other count produces a different byte
            // count here and is rejected.
            if (p == null || p.Length != 17 && p.Length != 18) return false;
            int n = p.Length;
            for (int i = 0; i < n - 1; i++) p[i] ^= Mask(i);
            int ver = p[0] >> 4;
            // The version must agree with the length: 17 bytes for V1 and 18 for V2. A code that
            // passes the checksum but mismatches is still rejected.
            if (Check(p, n - 1) != p[n - 1] || !((ver == 1 && n == 17) || (ver == 2 && n == 18))) return false;

            result = new Crosshair
            {
                Name = "Shared crosshair",
                Lines = (p[0] & 1) != 0,
                TStyle = (p[0] & 2) != 0,
                Dot = (p[0] & 4) != 0,
                Circle = (p[0] & 8) != 0,
                Outline = (p[1] & 1) != 0,
                Length = p[2],
                Thickness = p[3],
                Gap = p[4] - 5,
                DotSize = p[5],
                CircleRadius = p[6],
                CircleThickness = p[7],
                Color = new Rgb(p[8], p[9], p[10]).ToHex(),
                Opacity = p[11],
                OutlineThickness = p[12],
                OutlineColor = new Rgb(p[13], p[14], p[15]).ToHex(),
                Rotation = ver == 2 ? p[16] : 0,
            };
            // Bytes that pass the checksum can still be out of range, for example Opacity 0. Clamp
            // fixes them instead of rejecting the code.
            result.Clamp();
            return true;
        }

        /// <summary>Scrambles the bytes so similar designs don't give
        /// near-identical codes.
        /// A share code is cosmetic: not a secret or a cheat code.</summary>
        private static byte Mask(int i) { return (byte)(i * 97 + 61 ^ 165); }

        /// <summary>31*h+b, mod 256, seeded at 7 so a run of zeros still
        /// changes the result.</summary>
        private static byte Check(byte[] b, int n)
        {
            // An 8-bit sum, so roughly 1 in 256 random corruptions still pass. The version and
            // length checks narrow this further.
            int h = 7;
            for (int i = 0; i < n; i++) h = (h * 31 + b[i]) & 0xFF;
            return (byte)h;
        }

        private static string ToBase32(byte[] data)
        {
            var sb = new StringBuilder();
            int buffer = 0, bits = 0;
            foreach (byte b in data)
            {
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5) { sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]); bits -= 5; }
            }
            // The trailing bits are padded with zeros to a full symbol. FromBase32 drops the
            // leftover bits, e.g. 140 bits give back 17 bytes.
            if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
            return sb.ToString();
        }

        private static byte[] FromBase32(string s)
        {
            var bytes = new List<byte>();
            int buffer = 0, bits = 0;
            foreach (char ch in s)
            {
                int v = Alphabet.IndexOf(ch);
                // Any character outside the alphabet, including an unmapped U, makes the whole
                // code invalid.
                if (v < 0) return null;
                buffer = (buffer << 5) | v;
                bits += 5;
                if (bits >= 8) { bytes.Add((byte)((buffer >> (bits - 8)) & 255)); bits -= 8; }
            }
            return bytes.ToArray();
        }
    }

    /// <summary>
    /// The built-in designs offered as starting points.
    /// </summary>
    public static class Presets
    {
        public static readonly List<Crosshair> All = new List<Crosshair>
        {
            new Crosshair { Name = "Classic Green", Lines = true,  Length = 6, Thickness = 2, Gap = 3, Color = "#00FF6A" },
            new Crosshair { Name = "Tiny Dot",      Lines = false, Dot = true,  DotSize = 3, Color = "#FF2D55" },
            new Crosshair { Name = "Cyan Plus",     Lines = true,  Length = 4, Thickness = 2, Gap = 2, Color = "#00E5FF" },
            new Crosshair { Name = "Circle Dot",    Lines = false, Dot = true,  DotSize = 2, Circle = true, CircleRadius = 9, CircleThickness = 1, Color = "#FFFFFF" },
            new Crosshair { Name = "T-Shape",       Lines = true,  TStyle = true, Length = 7, Thickness = 2, Gap = 3, Color = "#FFE14D" },
            new Crosshair { Name = "Small + Dot",   Lines = true,  Length = 3, Thickness = 2, Gap = 2, Dot = true, DotSize = 2, Color = "#FF4DFF" },
            new Crosshair { Name = "Big Cross",     Lines = true,  Length = 14, Thickness = 3, Gap = 5, Color = "#FFFFFF" },
            new Crosshair { Name = "Sniper Dot",    Lines = false, Dot = true,  DotSize = 5, Color = "#00E5FF" },
            new Crosshair { Name = "Red Plus Dot",  Lines = true,  Length = 5, Thickness = 2, Gap = 2, Dot = true, DotSize = 2, Color = "#FF3B3B" },
            new Crosshair { Name = "Ring",          Lines = false, Circle = true, CircleRadius = 14, CircleThickness = 2, Color = "#00FF6A" },
            new Crosshair { Name = "No-Gap Cross",  Lines = true,  Length = 5, Thickness = 2, Gap = 0, Color = "#FFFFFF" },
            new Crosshair { Name = "Neon Pink",     Lines = true,  Length = 6, Thickness = 1, Gap = 3, Dot = true, DotSize = 1, Color = "#FF5CCB" },
        };
    }
}
