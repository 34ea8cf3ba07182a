/*
 * Plays named interface sounds on a background thread and defines the saved user settings. Play
 * and Configure only touch shared state under a lock and signal the wake event. Pump reads the
 * bank from the embedded gzip resource on first start, then feeds each pending clip to a waveOut
 * device whose rate matches. Output wraps one device with one buffer, and the devices also signal
 * wake when playback state changes. Settings, Provider and Release are plain data holders.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;

namespace RenameStudio {
    internal static class Sounds {
        /// <summary>
        /// Signalled by Play, by Configure and by every open device, so one wait in Pump covers new
        /// requests and playback progress.
        /// </summary>
        static readonly AutoResetEvent wake = new AutoResetEvent(false);
        static readonly object gate = new object();
        internal const int DefaultVolume = 36;
        static volatile int level = DefaultVolume;
        static bool started;
        /// <summary>
        /// A single slot: a second Play before Pump reads it replaces the first name, which then
        /// never plays.
        /// </summary>
        static string pending, last;
        static int lastAt;
        internal static int Level { get { return level; } }
        internal static void Configure(bool enabled, int percent) {
            lock (gate) {
                // Disabled forces 0; otherwise clamped, so 150 becomes 100 and -5 becomes 0.
                level = enabled ? Math.Max(0, Math.Min(100, percent)) : 0;
                if (level == 0) {
                    last = null; pending = null;
                    // Wakes Pump so it sees level 0, leaves its inner loop and closes every
                    // device.
                    if (started) wake.Set();
                }
            }
        }
        internal sealed class Clip { public short[] Samples; public int Rate; public double Gain; }
        internal static Dictionary<string, Clip> ReadBank() {
            var bank = new Dictionary<string, Clip>();
            using (Stream input = typeof(Sounds).Assembly.GetManifestResourceStream("Studio.Audio"))
            using (GZipStream gz = new GZipStream(input, CompressionMode.Decompress))
            using (BinaryReader r = new BinaryReader(gz)) {
                // The stream must begin with this exact tag, and any mismatch rejects the whole
                // bank.
                if (r.ReadInt32() != 0x33305352) throw new InvalidDataException();
                int count = r.ReadInt32();
                if (count <= 0 || count > 78) throw new InvalidDataException();
                for (int i = 0; i < count; i++) {
                    string name = r.ReadString();
                    int gain = r.ReadByte(), rate = r.ReadUInt16(), length = r.ReadInt32();
                    if (rate != 24000 && rate != 44100) throw new InvalidDataException();
                    // Length counts bytes, so it must be even and gives at most 36000 samples: 1.5
                    // s at 24000 Hz or about 0.82 s at 44100 Hz.
                    if (length <= 0 || length > 72000 || length % 2 != 0 || gain > 100) throw new InvalidDataException();
                    byte[] samples = r.ReadBytes(length);
                    if (samples.Length != length) throw new EndOfStreamException();
                    short[] wave = new short[length / 2];
                    int value = 0, split = wave.Length;
                    // Low bytes fill the first half and high bytes the second; each pair is a
                    // delta added to the running value modulo 65536, so deltas 0x0010 then 0xFFF0
                    // give samples 16 then 0.
                    for (int j = 0; j < wave.Length; j++) { value = (value + samples[j] + (samples[j + split] << 8)) & 0xffff; wave[j] = (short)value; }
                    // Gain byte 0..100 maps to 0..5. A repeated name makes Add throw, which ends
                    // Pump before any sound plays.
                    bank.Add(name, new Clip { Samples = wave, Rate = rate, Gain = gain / 20d });
                }
            }
            return bank;
        }
        internal static void Play(string name) {
            // Unlocked fast exit; the check is repeated under the lock because Configure may
            // change level in between.
            if (level == 0 || string.IsNullOrEmpty(name)) return;
            try {
                lock (gate) {
                    if (level == 0) return;
                    int now = Environment.TickCount;
                    // Unsigned difference survives TickCount wrapping: lastAt int.MaxValue-10 and
                    // now int.MinValue+20 give 31, so the repeat is dropped.
                    if (last == name && unchecked((uint)(now - lastAt)) < 55u) return;
                    last = name; lastAt = now; pending = name;
                    if (!started) {
                        // Started at most once, guarded by started under the lock; the thread
                        // loads the bank itself.
                        new Thread(Pump) { IsBackground = true, Name = "Studio audio" }.Start();
                        started = true;
                    }
                    wake.Set();
                }
            } catch (Exception) { }
        }
        static void Pump() {
            Dictionary<string, Clip> bank;
            // If the bank cannot be read the thread ends, and later Play calls only set wake.
            try { bank = ReadBank(); } catch (Exception) { return; }
            var outputs = new List<Output>();
            while (true) {
                wake.WaitOne();
                try { while (true) {
            // Takes and clears the slot under the lock so a concurrent Play is either consumed now
            // or left for the next pass.
            Clip clip; string name; bool done; lock (gate) { name = pending; pending = null; }
            if (level == 0) break;
                    if (name != null && bank.TryGetValue(name, out clip)) {
                        // Reuses an idle device at the clip's rate, since each device is opened
                        // for one fixed rate.
                        Output output = outputs.Find(delegate (Output item) { return item.Rate == clip.Rate && item.Ready; });
                        if (output == null) {
                            // At five devices an idle one is closed to make room; if all five are
                            // busy, no device is available.
                            if (outputs.Count == 5) {
                                Output stale = outputs.Find(delegate (Output item) { return item.Ready; });
                                if (stale != null) { outputs.Remove(stale); stale.Dispose(); }
                            }
                            if (outputs.Count < 5) { output = new Output(clip.Rate); outputs.Add(output); }
                        }
                        // Only these two names are retried: the name goes back in the slot and
                        // Pump waits up to 800 ms for a device or a newer request.
                        if (output == null && (name == "complete" || name == "undo")) {
                            lock (gate) { if (level > 0) pending = name; }
                            if (wake.WaitOne(800)) continue;
                            break;
                        }
                        if (output != null && level > 0) output.Submit(clip, level);
                    }
                    if (outputs.Count == 0) break;
                    done = outputs.TrueForAll(delegate (Output item) { return item.Ready; });
                    // Waits 30 s when everything is idle and 2 s while something plays; a timeout
                    // leaves the inner loop, and the finally block then closes all devices.
                    if (!wake.WaitOne(done ? 30000 : 2000)) break;
                } } catch (Exception) { Thread.Sleep(250); } finally {
                    foreach (Output item in outputs) item.Dispose();
                    outputs.Clear();
                }
            }
        }
        /// <summary>
        /// Example: gain byte 36 gives Gain 1.8, and at 36 percent scale is 0.648, so sample 10000
        /// becomes 6480; larger results clamp to the short range.
        /// </summary>
        internal static short[] Render(Clip clip, int percent) {
            double scale = clip.Gain * percent / 100d;
            // Silence of rate/500 samples (2 ms) on each side: 48 at 24000 Hz, 88 at 44100 Hz.
            int pad = clip.Rate / 500;
            short[] output = new short[clip.Samples.Length + pad * 2];
            for (int i = 0; i < clip.Samples.Length; i++) {
                double sample = clip.Samples[i] * scale;
                output[i + pad] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(sample)));
            }
            return output;
        }
        sealed class Output : IDisposable {
            /// <summary>
            /// Mono 16-bit layout with 2-byte packing to match the native structure the device
            /// reads.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 2)]
            struct Format {
                public ushort type, channels; public uint rate, bytes; public ushort align, bits, extra;
            }
            struct Header {
                public IntPtr data; public uint length, recorded; public IntPtr user; public uint flags; public uint loops;
                public IntPtr next, reserved;
            }
            [DllImport("winmm.dll")] static extern int waveOutOpen(
                out IntPtr handle, uint id, ref Format fmt, IntPtr callback, IntPtr arg, uint flags);
            [DllImport("winmm.dll")] static extern int waveOutPrepareHeader(IntPtr handle, IntPtr header, int bytes);
            [DllImport("winmm.dll")] static extern int waveOutWrite(IntPtr handle, IntPtr header, int bytes);
            [DllImport("winmm.dll")] static extern int waveOutReset(IntPtr handle);
            [DllImport("winmm.dll")] static extern int waveOutUnprepareHeader(IntPtr handle, IntPtr header, int bytes);
            [DllImport("winmm.dll")] static extern int waveOutClose(IntPtr handle);
            static void Verify(int result) { if (result != 0) throw new IOException("waveOut " + result); }
            static readonly int size = Marshal.SizeOf(typeof(Header));
            static readonly int flagsOffset = (int)Marshal.OffsetOf(typeof(Header), "flags");
            public readonly int Rate;
            IntPtr device, header;
            public Output(int rate) {
                Rate = rate;
                Format format = new Format { type = 1, channels = 1, rate = (uint)rate, bytes = (uint)(rate * 2), align = 2, bits = 16 };
                // The wake event handle is passed as the callback target, which is how devices
                // signal Pump.
                Verify(waveOutOpen(out device, uint.MaxValue, ref format, wake.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, 0x00050000));
            }
            public bool Ready {
                // True when no buffer is held, or when bit 0x10 of the flags that the device
                // updates in the header is clear.
                get { return header == IntPtr.Zero || (Marshal.ReadInt32(header, flagsOffset) & 0x10) == 0; }
            }
            void Free() {
                if (header == IntPtr.Zero) return;
                Verify(waveOutUnprepareHeader(device, header, size));
                Marshal.FreeHGlobal(header); header = IntPtr.Zero;
            }
            public void Submit(Clip clip, int percent) {
                // Releases the previous buffer; Pump only submits to a new device or one that is
                // Ready.
                Free();
                short[] wave = Render(clip, percent);
                IntPtr head = Marshal.AllocHGlobal(size + wave.Length * 2);
                try {
                    // Header and samples share one block, with the data right after the header;
                    // the other header fields start at zero.
                    Marshal.StructureToPtr(new Header { data = head + size, length = (uint)(wave.Length * 2) }, head, false);
                    Marshal.Copy(wave, 0, head + size, wave.Length);
                    // header is set only after preparation succeeds, so the catch frees a block
                    // the device never saw.
                    Verify(waveOutPrepareHeader(device, head, size)); header = head;
                } catch { Marshal.FreeHGlobal(head); throw; }
                Verify(waveOutWrite(device, header, size));
            }
            public void Dispose() {
                if (device == IntPtr.Zero) return;
                // A buffer still playing is reset first so it can be unprepared and freed.
                if (!Ready) waveOutReset(device);
                try { Free(); } catch (IOException) { }
                waveOutClose(device); device = IntPtr.Zero;
            }
        }
    }
    /// <summary>
    /// Public fields hold the user's saved choices; the defaults below apply when nothing has been
    /// saved.
    /// </summary>
    public class Settings {
        public int Theme = 0;
        public int NameLayout = 0;
        public bool Pin = false;
        public bool ClearCompleted = false;
        public bool SoundEnabled = true;
        /// <summary>
        /// Uses the same default as Sounds, so a fresh profile plays at the same volume the player
        /// starts with.
        /// </summary>
        public int SoundVolume = Sounds.DefaultVolume;
        public int Active = -1;
        public double W = 1210, H = 778;
        public List<Provider> Apis = new List<Provider>();
        /// <summary>
        /// Each key maps to its own list of rules.
        /// </summary>
        public Dictionary<string, List<Rule>> Templates = new Dictionary<string, List<Rule>>();
        static string Location { get { return Path.Combine(Disk.Home, "settings.json"); } }
        /// <summary>
        /// Nothing saved yet gives the defaults above.
        /// </summary>
        public static Settings Load() { return File.Exists(Location) ? (Settings)Disk.Read(Location, typeof(Settings)) : new Settings(); }
        public void Save() { Disk.Save(Location, this); }
    }
    public class Provider { public string Name = "", Url = "", Key = "", Model = ""; }
    /// <summary>
    /// Version text: Number is the bare version, and Label adds a release tag for display.
    /// </summary>
    internal static class Release {
        public const string Number = "1.0.0";
        public const string Label = "1.0.0 正式版";
    }
}
