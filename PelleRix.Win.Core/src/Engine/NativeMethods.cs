/*
 * Declares the calls into the native audio engine and the sequential structs that cross that
 * boundary, all using the Cdecl convention. alloy_engine_create returns an IntPtr handle, which
 * the functions with an e parameter take until alloy_engine_destroy releases it. Route functions
 * also take the uint id that alloy_engine_route_create or alloy_engine_route_create_ex hands back
 * through routeId. Functions without e, such as the licence, budget, layout, EQ, glow and colour
 * helpers, need no engine instance. The glow and visual-sound structs hold state between calls, so
 * the caller keeps each instance and passes that same one by ref on every update.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace PelleRix.Win.Core.Engine;

internal static class NativeMethods
{
    /// <summary>
    /// On Windows the loader adds the .dll extension, so this resolves to PelleRixEngine.dll next
    /// to the app or on the search path.
    /// </summary>
    public const string Dll = "PelleRixEngine";
    /// <summary>
    /// These are character counts, not byte counts. With CharSet.Unicode a ByValTStr field sized
    /// IdLength takes 512 bytes and holds at most 255 UTF-16 characters plus the terminator.
    /// </summary>
    public const int IdLength = 256;
    public const int NameLength = 128;
    public const int PathLength = 512;
    /// <summary>
    /// Sets the inline length of EqSetting.gainsDB and RouteStatus.bands. The native structs must
    /// use the same count, or every field after the array is read from the wrong offset.
    /// </summary>
    public const int BandCount = 25;
    /// <summary>
    /// The engine numbers fixed as 0 and speaker as 1. RouteClockChoice declares Speaker first (0)
    /// and Fixed second (1), so a plain cast between the two would swap them.
    /// </summary>
    public const int ClockFixed = 0;
    public const int ClockSpeaker = 1;
    /// <summary>
    /// VisualBands is the inline length of VisualSoundState's levels and shown arrays. VisualWave
    /// is the inline length of its wave array.
    /// </summary>
    public const int VisualBands = 33;
    public const int VisualWave = 128;

    /// <summary>
    /// The layout must match the native struct field for field. With default alignment, channels
    /// ends at byte 788, so four bytes of padding place sampleRate at 792; reordering the fields
    /// moves that padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct Device
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = IdLength)] public string id;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NameLength)] public string name;
        /// <summary>
        /// state casts to DeviceState and formFactor casts to FormFactor, whose numbers are fixed
        /// to match the engine.
        /// </summary>
        public int state;
        public int formFactor;
        public int isDefault;
        public int isDefaultCommunications;
        public int channels;
        public double sampleRate;
        public int isInput;
    }

    /// <summary>
    /// The four inline strings take 128+128+512+512 characters, which is 2,560 bytes, before
    /// rootPid begins. exePath and iconPath hold at most 511 characters each.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct App
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NameLength)] public string key;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NameLength)] public string name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = PathLength)] public string exePath;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = PathLength)] public string iconPath;
        public uint rootPid;
        public uint sessionPid;
        public int state;
        public int isProtected;
        public int sessionCount;
        public float peak;
    }

    /// <summary>
    /// The inline array makes this struct non-blittable, so a by-ref pass copies it into native
    /// memory and back again. gainsDB must be allocated with exactly BandCount elements first, or
    /// marshaling fails. Any field that native code writes reaches the caller only through that
    /// copy back.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct EqSetting
    {
        public int enabled;
        public float preampDB;
        public float bassDB;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = BandCount)] public float[] gainsDB;
    }

    /// <summary>
    /// Marshals to 16 bytes: structSize takes 4, driftCompensation takes 4, and delaySeconds takes
    /// 8 at offset 8, already aligned, so there is no padding. The struct is blittable, so a by-ref
    /// pass pins it instead of copying it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NativeRouteOptions
    {
        public uint structSize;
        public int driftCompensation;
        public double delaySeconds;
    }

    /// <summary>
    /// Entries are filled by alloy_engine_poll_events, and kind casts to EventKind.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct Event
    {
        public int kind;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = IdLength)] public string id;
        public uint route;
        public int code;
    }

    /// <summary>
    /// Because it is returned through out, only the native-to-managed copy happens, and the
    /// marshaller allocates bands itself. Field order is the contract with the engine. reserved3
    /// keeps the offsets of the fields after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RouteStatus
    {
        public int state;
        public int lastError;
        public ulong framesRouted;
        public uint underruns;
        public uint overruns;
        public uint ringFill;
        public double captureRate;
        public double renderRate;
        public double ratio;
        public int captureIsFloat;
        public float peakIn;
        public float peakOut;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = BandCount)] public float[] bands;
        public int isFadedOut;
        public float peakOutLeft;
        public float peakOutRight;
        public int delayFrames;
        public int delayTargetFrames;
        public int delayDrained;
        public int driftCompensation;
        public int reserved3;
        public double delaySeconds;
        public double nominalRatio;
        public double renderLatencySeconds;
    }

    /// <summary>
    /// Native code receives a function pointer, not the delegate. If the engine keeps that pointer
    /// after alloy_engine_create returns, the caller must hold a reference to the delegate until
    /// alloy_engine_destroy, or the garbage collector can free it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public delegate void LogFn(IntPtr context, [MarshalAs(UnmanagedType.LPWStr)] string line);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int alloy_engine_api_version();

    /// <summary>
    /// selfKey goes to native code as a UTF-16 string. The returned IntPtr is the e passed to the
    /// instance functions below.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public static extern IntPtr alloy_engine_create(LogFn? log, IntPtr context,
                                                    uint selfPid, string selfKey);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void alloy_engine_destroy(IntPtr e);

    /// <summary>
    /// Native code sees only a pointer to outDevices, so capacity is its only bound and must not
    /// exceed the array's length. [Out] copies the filled structs back into the caller's array.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int alloy_engine_devices(IntPtr e, [Out] Device[] outDevices, int capacity);

    /// <summary>
    /// The StringBuilder is passed as a UTF-16 buffer. Its Capacity must be at least capacity
    /// characters, since native code has no other bound on it.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public static extern int alloy_engine_default_device(IntPtr e, StringBuilder id, int capacity);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int alloy_engine_apps(IntPtr e, [Out] App[] outApps, int capacity);

    /// <summary>
    /// initialEq is copied both ways, so its gainsDB array must be sized to BandCount. The new
    /// route's id comes back in routeId and is the id taken by the alloy_engine_route_* functions.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public static extern int alloy_engine_route_create(IntPtr e, uint rootPid, string deviceId,
                                                       int silence, float initialGain,
                                                       float initialBalance, int initialMuted,
                                                       ref EqSetting initialEq, out uint routeId);

    /// <summary>
    /// Takes the same arguments as alloy_engine_route_create and adds options by ref. Because
    /// NativeRouteOptions is blittable, options is pinned rather than copied.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public static extern int alloy_engine_route_create_ex(IntPtr e, uint rootPid,
                                                          string deviceId, int silence, float initialGain,
                                                          float initialBalance, int initialMuted,
                                                          ref EqSetting initialEq,
                                                          ref NativeRouteOptions options,
                                                          out uint routeId);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int alloy_engine_route_set_delay(IntPtr e, uint id, double seconds);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int alloy_engine_route_set_clock(IntPtr e, uint id, int driftCompensation);

    /// <summary>
    /// Takes no engine handle, so it can be called without an engine instance.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int alloy_engine_delay_frames(double seconds, double rate);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int alloy_engine_route_fade_out(IntPtr e, uint id);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int alloy_engine_route_destroy(IntPtr e, uint id);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int alloy_engine_route_set_levels(IntPtr e, uint id, float gain,
                                                           float balance, int muted);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int alloy_engine_route_set_equalizer(IntPtr e, uint id, ref EqSetting eq);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int alloy_engine_route_set_output_split(IntPtr e, uint id,
                                                                 int channelMode,
                                                                 int crossoverRole,
                                                                 float crossoverHz);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int alloy_engine_route_set_band_meters(IntPtr e, uint id, int on);

    /// <summary>
    /// A float[] is blittable, so it is pinned and native writes land directly in the caller's
    /// array. The array's length is not passed, so the caller must allocate enough room.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int alloy_engine_route_read_spectrum(IntPtr e, uint id,
                                                              [Out] float[] bands);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int alloy_engine_route_status(IntPtr e, uint id, out RouteStatus status);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int alloy_engine_route_count(IntPtr e);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int alloy_engine_route_set_visuals(IntPtr e, uint id, int on);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int alloy_engine_route_visuals(IntPtr e, uint id,
                                                        [Out] float[] bands, [Out] float[] wave);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public static extern int alloy_engine_restore_sessions(IntPtr e, string silencedFile);

    /// <summary>
    /// As with alloy_engine_devices, capacity is the only bound native code has on outEvents.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int alloy_engine_poll_events(IntPtr e, [Out] Event[] outEvents, int capacity);

    /// <summary>
    /// LPUTF8Str converts key and publicKeyBase64 to null-terminated UTF-8. payload is pinned as a
    /// byte array, and capacity is the only length native code sees for it.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int alloy_engine_license_verify_key(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string key,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string publicKeyBase64,
        byte[] payload, int capacity);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int alloy_engine_license_verify_token(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string token,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string publicKeyBase64,
        byte[] payload, int capacity);

    /// <summary>
    /// All four arrays reach native code as bare pointers, so count is the only length it has for
    /// live, playing and chosen.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int alloy_engine_plan_within_budget(
        int[] live, int[] playing, int count, int budget, [Out] int[] chosen);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int alloy_engine_strip_glow(int playing, int routed, int muted, int usingEQ);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern double alloy_engine_scale_factor(double width, double height);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern float alloy_engine_db_step(double throwPoints, double spanDB);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern float alloy_engine_balance_step(double throwPoints);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern float alloy_engine_snap(float value, float step, float range);

    /// <summary>
    /// eq is marshaled both ways here too, so its gainsDB array must already hold BandCount
    /// elements.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern double alloy_engine_eq_response_db(
        ref EqSetting eq, double frequency, double sampleRate);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern double alloy_engine_eq_centre(int band);

    /// <summary>
    /// name is sent as UTF-8. Because eq passes by ref, any field the engine writes is copied back
    /// into the caller's struct.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int alloy_engine_eq_apply_preset(ref EqSetting eq,
                                                          [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    /// <summary>
    /// Every field is a primitive, so the struct is blittable and a by-ref pass pins it, letting
    /// native code write straight into the caller's instance. Values such as lastHot carry over
    /// only if the same instance is passed each time.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MeterGlowState
    {
        public double lastHot;
        public float intensity;
        public int hot;
        public int clipped;
        public int hasLastHot;
    }

    /// <summary>
    /// Also blittable, so alloy_engine_glow_envelope_reset and alloy_engine_glow_envelope_update
    /// change the caller's instance in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GlowEnvelopeState
    {
        public double lastBeat;
        public float left;
        public float right;
        public float average;
        public float previousLoud;
        public int beat;
        public int beatCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct GlowPaletteState
    {
        public double hue;
        public double lastChange;
        public double secondsWanted;
        public int beatsSinceChange;
        public int beatsWanted;
    }

    /// <summary>
    /// Holds three inline double arrays, 33+33+128 = 194 doubles or 1,552 bytes, ahead of the
    /// scalar fields, so the struct is not blittable. Every by-ref call therefore copies the whole
    /// struct in and back. levels, shown and wave must first be allocated with exactly VisualBands,
    /// VisualBands and VisualWave elements.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VisualSoundState
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = VisualBands)] public double[] levels;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = VisualBands)] public double[] shown;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = VisualWave)] public double[] wave;
        public double idle;
        public double bass, mids, highs, loud, left, right, balance;
        public double beat;
        public double beatStrength;
        public double lastBeat;
        public double flash;
        public double bassAverage;
        public int beatFired;
        /// <summary>
        /// Counts toward the struct's size, so the native struct must contain a matching field.
        /// </summary>
        public int reserved;
    }

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void alloy_engine_meter_glow_update(ref MeterGlowState g, float level,
                                                             double time);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void alloy_engine_meter_glow_clear_clip(ref MeterGlowState g);

    /// <summary>
    /// count is the only length native code receives for left and right. The two results come back
    /// through the out parameters.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void alloy_engine_master_combine(
        float[] left, float[] right, int count,
        out float outLeft, out float outRight);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void alloy_engine_glow_envelope_reset(ref GlowEnvelopeState e);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void alloy_engine_glow_envelope_update(ref GlowEnvelopeState e,
                                                                float left,
                                                                float right,
                                                                double time,
                                                                double dt);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void alloy_engine_glow_palette_reset(ref GlowPaletteState p);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int alloy_engine_glow_palette_advance(ref GlowPaletteState p,
                                                               int beat,
                                                               double time,
                                                               double r0,
                                                               double r1,
                                                               double r2);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void alloy_engine_oklch_to_srgb(
        double lightness,
        double chroma,
        double hue,
        [Out] double[] rgb);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void alloy_engine_visual_sound_reset(ref VisualSoundState s);

    /// <summary>
    /// bands, sides and wave are pinned float arrays, and their lengths are not passed to native
    /// code.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void alloy_engine_visual_sound_update(
        ref VisualSoundState s,
        double dt,
        float[] bands,
        float[] sides,
        float[] wave,
        double sensitivity,
        double clock,
        double realTime,
        int reduceMotion);

    /// <summary>
    /// rgb is a blittable double array that native code fills in place.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void alloy_engine_visual_rgb(
        int palette,
        int index,
        int count,
        double cycle,
        int light,
        [Out] double[] rgb);
}
