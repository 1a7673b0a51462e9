// The newer members the first files call, for .NET Framework 4.8, which lacks them and which
// Polyfill does not cover. Each does what the member does, as far as net48 can. Block namespaces,
// since the range helper has to stand in the runtime's own namespace.
namespace Zalveno
{
    /// <summary>net48's handler under the name the newer runtimes give their pooled one.</summary>
    internal class SocketsHttpHandler : HttpClientHandler
    {
        /// <summary>How long a connection may be reused, applied to each server's connection lease.</summary>
        public TimeSpan PooledConnectionLifetime { get; set; } = Timeout.InfiniteTimeSpan;

        /// <summary>Kept for the callers; net48 bounds the connect only by the request's own timeout.</summary>
        public TimeSpan ConnectTimeout { get; set; } = Timeout.InfiniteTimeSpan;

        // The pooled handler opens as many connections to a server as are asked for, where net48
        // would hold a third request until one of two frees: the long poll and a chat's answer would
        // then stop everything else.
        public SocketsHttpHandler() => MaxConnectionsPerServer = int.MaxValue;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (PooledConnectionLifetime != Timeout.InfiniteTimeSpan && request.RequestUri is { } uri)
                System.Net.ServicePointManager.FindServicePoint(uri).ConnectionLeaseTimeout = (int)PooledConnectionLifetime.TotalMilliseconds;
            return base.SendAsync(request, cancellationToken);
        }
    }

    /// <summary>What the .NET template's generated ApplicationConfiguration does: visual styles on, the
    /// compatible text rendering off.</summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    /// <summary>The colour modes a newer Windows Forms can be asked for.</summary>
    internal enum SystemColorMode { Classic, System, Dark }

    internal static class Compat
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, string> Placeholders = new();

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, string l);

        extension(Application)
        {
            /// <summary>net48's Windows Forms draws only in the system's classic colours, so there is
            /// nothing to switch.</summary>
            public static void SetColorMode(SystemColorMode mode) { }
        }

        extension(StringSplitOptions)
        {
            public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
        }

        extension(System.Net.DecompressionMethods)
        {
            /// <summary>Every method net48 can undo.</summary>
            public static System.Net.DecompressionMethods All => System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate;
        }

        extension(HttpRequestException e)
        {
            /// <summary>net48 does not keep the status with the failure.</summary>
            public System.Net.HttpStatusCode? StatusCode => null;
        }

        extension(System.Runtime.InteropServices.Marshal)
        {
            public static int QueryInterface(IntPtr pUnk, in Guid iid, out IntPtr ppv)
            {
                var id = iid;
                return System.Runtime.InteropServices.Marshal.QueryInterface(pUnk, ref id, out ppv);
            }
        }

        extension(TextBox box)
        {
            /// <summary>The hint shown in an empty box, set as the edit control's cue banner.</summary>
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(box, out var text) ? text : "";
                set
                {
                    Placeholders.Remove(box);
                    Placeholders.Add(box, value ?? "");
                    if (box.IsHandleCreated) Cue(box);
                    else box.HandleCreated += (_, _) => Cue(box);
                }
            }
        }

        // EM_SETCUEBANNER, kept while the box has the focus too.
        private static void Cue(TextBox box)
        {
            try { SendMessage(box.Handle, 0x1501, (IntPtr)1, box.PlaceholderText); } catch { }
        }

        /// <summary>Splits, and also trims each part when asked to, which net48's own Split refuses.</summary>
        public static string[] Split(this string text, char separator, StringSplitOptions options)
        {
            IEnumerable<string> parts = text.Split(separator);
            if ((options & StringSplitOptions.TrimEntries) != 0) parts = parts.Select(p => p.Trim());
            if ((options & StringSplitOptions.RemoveEmptyEntries) != 0) parts = parts.Where(p => p.Length > 0);
            return parts.ToArray();
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>What a range over an array compiles to, which net48's runtime helpers lack.</summary>
    internal static class RuntimeHelpers
    {
        /// <summary>Standing in the runtime's place hides its own members, so the one the compiler
        /// also asks of it (for fixed strings) is read from the runtime's class.</summary>
        public static int OffsetToStringData { get; } = (int)typeof(object).Assembly
            .GetType("System.Runtime.CompilerServices.RuntimeHelpers")!.GetProperty("OffsetToStringData")!.GetValue(null)!;

        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (start, length) = range.GetOffsetAndLength(array.Length);
            var part = new T[length];
            Array.Copy(array, start, part, 0, length);
            return part;
        }
    }
}
