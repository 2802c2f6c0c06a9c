/*
 * STAND-IN for the Unity engine (UnityEngine, UnityEngine.Networking): plain value types, a
 * clock, input that a driver can set, GUI calls that draw nothing, JSON via System.Text.Json and
 * UnityWebRequest doing real HTTP through HttpClient. Only the members the mod calls.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color yellow => new Color(1f, 0.92f, 0.016f);
        public static Color cyan => new Color(0f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public static Color grey => gray;
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);
        /// <summary>
        /// Components are compared exactly here, while Unity's Color equality is approximate and
        /// treats colours with a tiny squared difference as equal, so colours that differ only by
        /// float rounding compare unequal in this stub.
        /// </summary>
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object o) => o is Color c && c == this;
        public override int GetHashCode() => (r, g, b, a).GetHashCode();
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float f) => new Vector2(a.x * f, a.y * f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin { get => x; set { width += x - value; x = value; } }
        public float yMin { get => y; set { height += y - value; y = value; } }
        public float xMax { get => x + width; set => width = value - x; }
        public float yMax { get => y + height; set => height = value - y; }
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public Vector2 position { get => new Vector2(x, y); set { x = value.x; y = value.y; } }
        public Vector2 size => new Vector2(width, height);
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
        public override string ToString() => $"(x:{x}, y:{y}, width:{width}, height:{height})";
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : (v > max ? max : v);
        public static int Clamp(int v, int min, int max) => v < min ? min : (v > max ? max : v);
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Abs(float f) => Math.Abs(f);
    }

    /// <summary>Game clock advanced by the host driver (one frame per call of Advance); real time is the wall clock.</summary>
    public static class Time
    {
        private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        public static float time;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static int frameCount;
        public static float deltaTime = 1f / 60f;
        /// <summary>
        /// Time stands still until the driver calls this, whereas Unity advances time, deltaTime
        /// and frameCount by itself every frame.
        /// </summary>
        public static void Advance(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
            frameCount++;
        }
    }

    public static class Input
    {
        public static Vector3 mousePosition;
        public static bool[] mouseDown = new bool[3];
        /// <summary>
        /// A button reads as down for as long as the driver leaves its flag set, whereas Unity's
        /// GetMouseButtonDown is true only in the frame the button was pressed.
        /// </summary>
        public static bool GetMouseButtonDown(int button) => button >= 0 && button < mouseDown.Length && mouseDown[button];
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public enum EventType { MouseDown, MouseUp, KeyDown, KeyUp, Repaint, Layout, Used }
    public enum KeyCode { None, Return, KeypadEnter, Escape }

    public class Event
    {
        public static Event current = new Event { type = EventType.Repaint };
        public EventType type;
        public KeyCode keyCode;
        public Vector2 mousePosition;
        public void Use() { type = EventType.Used; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextureFormat { RGBA32, ARGB32, RGB24 }

    public class Object { public string name; }

    public class Texture : Object
    {
        public int width, height;
    }

    public class Texture2D : Texture
    {
        private readonly Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height;
            pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        /// <summary>
        /// Coordinates outside the texture throw IndexOutOfRangeException here, while Unity clamps
        /// or repeats them according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public void Apply() { }
    }

    /// <summary>Draws nothing; keeps the colour and the focused control name as state.</summary>
    public static class GUI
    {
        public static Color color = Color.white;
        public static string focusedControl = "";
        private static string nextControlName;
        public static void DrawTexture(Rect position, Texture image) { }
        public static void Label(Rect position, string text) { Verse.Widgets.RecordLabel(text); }
        public static void SetNextControlName(string name) { nextControlName = name; }
        /// <summary>
        /// Focus is only what the driver writes to focusedControl, and a name given to
        /// SetNextControlName never becomes focused, whereas in Unity focus follows the user's
        /// clicks and keys.
        /// </summary>
        public static string GetNameOfFocusedControl() => focusedControl ?? "";
    }

    public static class JsonUtility
    {
        /// <summary>
        /// IncludeFields makes System.Text.Json write public fields, but it still writes public
        /// properties too, which Unity's JsonUtility never serializes.
        /// </summary>
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = false };
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
        public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), options);
    }
}

namespace UnityEngine.Networking
{
    public class UploadHandler { public byte[] data; }
    public class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { this.data = data; } }
    public class DownloadHandler { public string text { get; internal set; } }
    public class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequestAsyncOperation
    {
        internal Task task;
        public bool isDone => task.IsCompleted;
    }

    /// <summary>Real HTTP through HttpClient; the request runs in the background until done.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient client = new HttpClient();
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        private readonly System.Threading.CancellationTokenSource cancel = new System.Threading.CancellationTokenSource();
        public string url;
        public string method;
        public UploadHandler uploadHandler;
        public DownloadHandler downloadHandler;
        public int timeout;
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public static UnityWebRequest Get(string url) => new UnityWebRequest(url, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        public void SetRequestHeader(string name, string value) { headers[name] = value; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            return new UnityWebRequestAsyncOperation { task = Task.Run(Send) };
        }

        private async Task Send()
        {
            try
            {
                var msg = new HttpRequestMessage(new HttpMethod(method), url);
                string contentType = null;
                foreach (var kv in headers)
                {
                    if (kv.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = kv.Value;
                    else msg.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                }
                if (uploadHandler?.data != null)
                {
                    msg.Content = new ByteArrayContent(uploadHandler.data);
                    if (contentType != null) msg.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                }
                if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
                using (var resp = await client.SendAsync(msg, cancel.Token))
                {
                    responseCode = (long)resp.StatusCode;
                    string body = await resp.Content.ReadAsStringAsync();
                    if (downloadHandler != null) downloadHandler.text = body;
                    if (resp.IsSuccessStatusCode) result = Result.Success;
                    else { result = Result.ProtocolError; error = "HTTP/1.1 " + responseCode + " " + resp.ReasonPhrase; }
                }
            }
            catch (Exception ex)
            {
                result = Result.ConnectionError;
                // Abort cancels the same token as the timeout, so an aborted request is also
                // reported here as "Request timeout", whereas Unity gives an abort its own error
                // text.
                error = cancel.IsCancellationRequested ? "Request timeout" : ex.Message;
            }
            isDone = true;
        }

        public void Abort() { cancel.Cancel(); }
        public void Dispose() { cancel.Dispose(); }
    }
}
