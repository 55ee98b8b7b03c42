/*
 * Imitates the wave API over real AudioDevice.Header memory. Submit queues a header per direction
 * with its flags cleared, and each Pump completes at most one capture and one playback header by
 * writing data, byte count and flags through Marshal. Reset completes and drops all of a
 * direction's queued headers. The capture list's lock guards both queues, and Fail with FailInput
 * picks one call and direction to answer with 9.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TorleVel.Voice.Tests {
    /// <summary>
    /// A wave device double: Pump finishes the oldest queued capture buffer with the next samples
    /// of Source while started, and the oldest queued playback buffer into Played unless Hold.
    /// </summary>
    sealed class FakeWave : IWaveApi {
        /// <summary>
        /// These are the byte offsets of the header's fields, so flags and recorded can be written
        /// at a raw header address.
        /// </summary>
        static readonly int Flags = (int)Marshal.OffsetOf(typeof(AudioDevice.Header), "flags");
        static readonly int Recorded = (int)Marshal.OffsetOf(typeof(AudioDevice.Header), "recorded");
        public Func<short[]> Source = () => new short[960];
        public readonly List<short[]> Played = new List<short[]>();
        public volatile bool Hold;
        public string Fail = "";
        public bool FailInput;
        readonly List<IntPtr> capture = new List<IntPtr>(), playback = new List<IntPtr>();
        bool started;

        uint Result(string call, bool input) { return call == Fail && input == FailInput ? 9u : 0u; }
        public uint Open(bool input, out IntPtr handle, ref AudioDevice.Format format) { handle = new IntPtr(input ? 1 : 2); return Result("Open", input); }
        public uint Prepare(bool input, IntPtr handle, IntPtr header, uint size) { return Result("Prepare", input); }
        public uint Unprepare(bool input, IntPtr handle, IntPtr header, uint size) { return 0; }
        public uint Submit(bool input, IntPtr handle, IntPtr header, uint size) {
            uint result = Result("Submit", input);
            // Flags 0 marks the header as pending; Pump or Reset later sets it to 1.
            if (result == 0) lock (capture) { Marshal.WriteInt32(header, Flags, 0); (input ? capture : playback).Add(header); }
            return result;
        }
        public uint Start(IntPtr handle) { started = true; return 0; }
        public uint Stop(IntPtr handle) { started = false; return 0; }
        /// <summary>
        /// Marks every queued header done without data; resetting input also halts capture, so Pump
        /// stops filling.
        /// </summary>
        public uint Reset(bool input, IntPtr handle) {
            lock (capture) {
                var queue = input ? capture : playback;
                foreach (IntPtr header in queue) Marshal.WriteInt32(header, Flags, 1);
                queue.Clear();
                if (input) started = false;
            }
            return 0;
        }
        public uint Close(bool input, IntPtr handle) { return 0; }
        public void Pump() {
            lock (capture) {
                if (started && capture.Count > 0) {
                    short[] samples = Source();
                    // The header's first pointer-sized field is read as its data buffer. Source's
                    // whole array is copied there, and recorded is set to its length in bytes, so
                    // 600 samples give 1200.
                    Marshal.Copy(samples, 0, Marshal.ReadIntPtr(capture[0]), samples.Length);
                    Marshal.WriteInt32(capture[0], Recorded, samples.Length * 2);
                    Marshal.WriteInt32(capture[0], Flags, 1);
                    capture.RemoveAt(0);
                }
                if (!Hold && playback.Count > 0) {
                    var samples = new short[960];
                    // Playback always reads exactly 960 samples from the buffer, whatever the
                    // header's size.
                    Marshal.Copy(Marshal.ReadIntPtr(playback[0]), samples, 0, 960);
                    lock (Played) Played.Add(samples);
                    Marshal.WriteInt32(playback[0], Flags, 1);
                    playback.RemoveAt(0);
                }
            }
        }
    }
}
