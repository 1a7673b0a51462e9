/*
 * Fetches the machine's latitude, longitude and accuracy by activating the WinRT geolocator
 * through combase.dll and calling its methods by raw vtable slot. Look either returns a fake fix
 * read from an environment variable, or starts a background MTA thread that runs the COM sequence:
 * create the class-name string, activate, query each interface, start the position request, poll
 * the async operation, then read the position, the coordinate and three doubles. Each non-null
 * pointer passed through P is released in reverse order when the thread finishes. Failures become
 * a Spot through FromCode.
 */
using System.Runtime.InteropServices;

namespace Zalveno;

/// <summary>
/// Where the PC is — through the WinRT <c>Windows.Devices.Geolocation.Geolocator</c>, reached
/// straight off <c>combase.dll</c> and its vtables.
/// </summary>
static class Geo
{
    /// <summary>
    /// Compared in FromCode; unchecked lets the high-bit hex literal become a negative int.
    /// </summary>
    const int AccessDenied = unchecked((int)0x80070005);

    [DllImport("combase.dll", EntryPoint = "WindowsCreateString", CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string s, int len, out IntPtr h);

    [DllImport("combase.dll", EntryPoint = "WindowsDeleteString")]
    private static extern int WindowsDeleteString(IntPtr h);

    [DllImport("combase.dll", EntryPoint = "RoActivateInstance")]
    private static extern int RoActivateInstance(IntPtr name, out IntPtr made);

    /// <summary>
    /// Interface IDs handed to As, which queries each WinRT object for the interface whose vtable
    /// slots are then called.
    /// </summary>
    private static readonly Guid IGeolocator = new("a9c3bf62-4524-4989-8aa9-de019d2e551f");
    private static readonly Guid IAsyncInfo = new("00000036-0000-0000-c000-000000000046");
    private static readonly Guid IGeoposition = new("c18d0454-7d41-4ff7-a957-9dffb4ef7f5b");
    private static readonly Guid IGeocoordinate = new("ee21a3aa-976a-4c70-803d-083ea55bcbc4");

    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int PutInt(IntPtr self, int v);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetInt(IntPtr self, out int v);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetPtr(IntPtr self, out IntPtr v);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetDouble(IntPtr self, out double v);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int Plain(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int Begin(IntPtr self, long maximumAge, long timeout, out IntPtr op);

    /// <summary>
    /// Result of Look; Code keeps the raw HRESULT on failure and is 0 on success or timeout.
    /// </summary>
    public readonly record struct Spot(Where.State State, double Lat, double Lon, double Accuracy, int Code);

    /// <summary>
    /// Reads the object's vtable pointer, then the function pointer at the slot index, and wraps it
    /// in delegate T; in a 64-bit process slot 7 is at byte offset 56.
    /// </summary>
    private static T At<T>(IntPtr p, int slot) where T : Delegate
        => Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(p), slot * IntPtr.Size));

    private static IntPtr As(IntPtr p, Guid iid)
    {
        if (p == IntPtr.Zero) return IntPtr.Zero;
        // A null input or a failed QueryInterface both give IntPtr.Zero, so callers test the
        // pointer instead of an HRESULT.
        return Marshal.QueryInterface(p, in iid, out var v) < 0 ? IntPtr.Zero : v;
    }

    /// <summary>Where the PC is, waiting up to <paramref name="patience"/> for the fix; the work runs on a
    /// multithreaded-apartment background thread, and an answer that does not come in time counts as unavailable.</summary>
    public static Spot Look(TimeSpan patience)
    {
        // A fake location from the environment — "lat,lon,acc" — honoured only outside the default paths.
        if (!Paths.IsDefault)
        {
            // Anything but exactly three comma-separated parts falls through to the real lookup; a
            // part that is not a number makes double.Parse throw.
            var f = Environment.GetEnvironmentVariable("ZALVENO_WHERE")?.Split(',');
            if (f is { Length: 3 })
                return new Spot(Where.State.Found, double.Parse(f[0], System.Globalization.CultureInfo.InvariantCulture),
                    double.Parse(f[1], System.Globalization.CultureInfo.InvariantCulture), double.Parse(f[2], System.Globalization.CultureInfo.InvariantCulture), 0);
        }
        // P records each non-null pointer so the worker's finally block can release all of them,
        // whichever return path Run took.
        var held = new List<IntPtr>();
        IntPtr P(IntPtr p) { if (p != IntPtr.Zero) held.Add(p); return p; }

        // Stays an Unavailable spot with code 0 if the thread never assigns it.
        var result = FromCode(0);
        var who = new Thread(() => { try { result = Run(); } catch (Exception ex) { Crash.Note(ex); result = FromCode(ex.HResult); } finally { for (var i = held.Count - 1; i >= 0; i--) { try { Marshal.Release(held[i]); } catch { } } } })
        { IsBackground = true, Name = "where" };
        // Must be set before Start; the WinRT calls run in the multithreaded apartment.
        who.SetApartmentState(ApartmentState.MTA);
        who.Start();
        // Join allows two seconds beyond Run's own deadline of patience plus four seconds, so Run
        // normally returns first; otherwise Unavailable is returned while the thread keeps
        // running.
        if (!who.Join(patience + TimeSpan.FromSeconds(6)))
            return FromCode(0);
        return result;

        // The guts, inside the apartment. Every step is checked and every HRESULT is read.
        Spot Run()
        {
            // 38 is the character count of the class name.
            int r = WindowsCreateString("Windows.Devices.Geolocation.Geolocator", 38, out var np);
            if (r < 0) return FromCode(r);
            r = RoActivateInstance(np, out var made);
            // The name string is freed once activation has used it, whether or not activation
            // succeeded.
            _ = WindowsDeleteString(np);
            if (r < 0) return FromCode(r);
            var gl0 = P(made);
            var gl = P(As(gl0, IGeolocator));
            if (gl == IntPtr.Zero) return FromCode(unchecked((int)0x80004002));
            // Desired accuracy: high.
            At<PutInt>(gl, 7)(gl, 1);
            // maximumAge is five minutes in 100-nanosecond ticks, 3,000,000,000; the timeout is
            // patience, also in ticks.
            r = At<Begin>(gl, 14)(gl, TimeSpan.FromMinutes(5).Ticks, patience.Ticks, out var op0);
            if (r < 0) return FromCode(r);
            var s0 = P(op0);
            // The operation's IAsyncInfo gives its status and error code; s0 itself is kept for
            // fetching the result.
            var op = P(As(s0, IAsyncInfo));
            if (op == IntPtr.Zero) return FromCode(unchecked((int)0x80004002));
            var deadline = DateTime.UtcNow + patience + TimeSpan.FromSeconds(4);
            while (true)
            {
                // Status 0 means still running, so it polls every 100 ms until the deadline, then
                // calls slot 9 and reports Unavailable. Status 1 breaks out to read the result.
                // Any other status reports the operation's error code, so an access-denied error
                // becomes Denied.
                r = At<GetInt>(op, 7)(op, out var st);
                if (r < 0) return FromCode(r);
                if (st == 0) { if (DateTime.UtcNow > deadline) { _ = At<Plain>(op, 9)(op); return FromCode(0); } Thread.Sleep(100); continue; }
                if (st != 1) { _ = At<GetInt>(op, 8)(op, out var ec); return FromCode(ec); }
                break;
            }
            r = At<GetPtr>(s0, 8)(s0, out var pos0);
            if (r < 0 || pos0 == IntPtr.Zero) return FromCode(r);
            var pos = P(pos0);
            var ip = P(As(pos, IGeoposition));
            if (ip == IntPtr.Zero) return FromCode(unchecked((int)0x80004002));
            r = At<GetPtr>(ip, 6)(ip, out var co0);
            if (r < 0 || co0 == IntPtr.Zero) return FromCode(r);
            var co = P(co0);
            var ic = P(As(co, IGeocoordinate));
            if (ic == IntPtr.Zero) return FromCode(unchecked((int)0x80004002));
            // Latitude, longitude and accuracy in metres.
            if ((r = At<GetDouble>(ic, 6)(ic, out var lat)) < 0) return FromCode(r);
            if ((r = At<GetDouble>(ic, 7)(ic, out var lon)) < 0) return FromCode(r);
            if ((r = At<GetDouble>(ic, 9)(ic, out var acc)) < 0) return FromCode(r);
            // Out-of-range values and the (0, 0) default count as no fix.
            if (!(lat >= -90) || !(lat <= 90) || !(lon >= -180) || !(lon <= 180) || !(acc >= 0) || (lat == 0 && lon == 0))
                return FromCode(0);
            return new Spot(Where.State.Found, lat, lon, acc, 0);
        }
    }

    /// <summary>
    /// Only AccessDenied maps to Denied; 0 and every other HRESULT map to Unavailable. Coordinates
    /// are always zero.
    /// </summary>
    internal static Spot FromCode(int hr) => new(hr == AccessDenied ? Where.State.Denied : Where.State.Unavailable, 0, 0, 0, hr);
}
