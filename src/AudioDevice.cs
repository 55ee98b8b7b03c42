/*
 * Runs all device work on one background thread that opens a 48 kHz, mono, 16-bit input and output
 * and prepares four 960-sample unmanaged buffers for each. The thread loop runs every 5 ms, or
 * sooner when woken, starting or stopping capture to match the recording request and pumping the
 * backend. Finished input buffers are cut into 960-sample frames for the capture callback, and
 * queued playback frames go into free output buffers. Public methods only set volatile flags or
 * change the pending queue under the lock, then signal the wake event. Dispose ends the loop,
 * whose finally block closes devices and frees memory.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace TorleVel.Voice
{
public sealed class AudioDevice : IAudioDevice, IAudioDiagnostics, IPlaybackClock
{
    private readonly object gate=new object();
    private readonly Queue<short[]> pending=new Queue<short[]>();
    private readonly List<Buffer> input=new List<Buffer>();
    private readonly List<Buffer> output=new List<Buffer>();
    private readonly AutoResetEvent wake=new AutoResetEvent(false);
    private readonly ManualResetEvent ready=new ManualResetEvent(false);
    private readonly uint size=(uint)Marshal.SizeOf(typeof(Header));
    /// <summary>
    /// Collects samples across input buffers until a full 960-sample frame exists; carried counts
    /// how much of it is filled.
    /// </summary>
    private readonly short[] carry=new short[960];
    private readonly IWaveApi api;
    private readonly Action<short[]> captured;
    private readonly Thread owner;
    private volatile bool stopping,wanted,flush,micReady,outputReady;
    private bool running;
    private IntPtr mic,speaker;
    private int busyOutput,carried,nextInput;
    private int inputFrames,outputFrames,peak,inputError,outputError;
    private uint peakAt;
    /// <summary>
    /// Counts queued frames plus frames submitted but not yet finished, for example 2 pending and 3
    /// busy gives 5.
    /// </summary>
    public int BufferedFrames{get{lock(gate) return pending.Count+busyOutput;}}
    public bool MicrophoneAvailable{get{return micReady;}}
    public bool OutputAvailable{get{return outputReady;}}
    public int InputFrames{get{return inputFrames;}}
    public int OutputFrames{get{return outputFrames;}}
    public int Peak{get{return peak;}}
    public int InputError{get{return inputError;}}
    public int OutputError{get{return outputError;}}
    public AudioDevice(Action<short[]> capture):this(capture,new WinMmApi()){}
    public AudioDevice(Action<short[]> capture,IWaveApi backend)
    {
        captured=capture;api=backend;
        owner=new Thread(Run){IsBackground=true,Name="TorleVel WinMM"};owner.Start();
        // Waits at most 3000 ms for Open, so the constructor can return before the availability
        // flags are set.
        ready.WaitOne(3000);
    }
    private Buffer Make()
    {
        var buffer=new Buffer{Data=Marshal.AllocHGlobal(960*2),Hdr=Marshal.AllocHGlobal((int)size)};
        // The length is in bytes: 960 samples at 2 bytes each is 1920.
        Marshal.StructureToPtr(new Header{data=buffer.Data,length=960*2},buffer.Hdr,false);
        return buffer;
    }
    private bool Prepare(bool record,IntPtr device,List<Buffer> buffers)
    {
        for(int i=0;i<4;i++)
        {
            var b=Make();buffers.Add(b);uint result=api.Prepare(record,device,b.Hdr,size);
            // The failing buffer stays in the list with Prepared false, so Cleanup frees its
            // memory but skips Unprepare.
            if(result!=0){if(record)inputError=(int)result;else outputError=(int)result;return false;}
            b.Prepared=true;
        }
        return true;
    }
    private void Open()
    {
        // The byte rate is rate times align, 48000 × 2 = 96000, so each 960-sample buffer holds 20
        // ms.
        var format=new Format{tag=1,channels=1,rate=48000,bytes=96000,align=2,bits=16,extra=0};
        inputError=(int)api.Open(true,out mic,ref format);if(inputError!=0)mic=IntPtr.Zero;
        outputError=(int)api.Open(false,out speaker,ref format);if(outputError!=0)speaker=IntPtr.Zero;
        micReady=mic!=IntPtr.Zero&&Prepare(true,mic,input);
        outputReady=speaker!=IntPtr.Zero&&Prepare(false,speaker,output);
    }
    private void Begin()
    {
        carried=nextInput=0;
        uint result=api.Reset(true,mic);
        if(result==0)foreach(var b in input)
        {
            // Clears the recorded count before submitting, so a stale count is never read as new
            // data.
            Marshal.WriteInt32(b.Hdr,(int)Marshal.OffsetOf(typeof(Header),"recorded"),0);
            result=api.Submit(true,mic,b.Hdr,size);
            if(result!=0)break;
        }
        if(result==0)result=api.Start(mic);
        if(result!=0)
        {
            // Clearing micReady stops Run from calling Begin again every pass; the reset takes
            // back any buffers already submitted.
            inputError=(int)result;micReady=false;api.Reset(true,mic);return;
        }
        running=true;
    }
    private void End()
    {
        running=false;carried=0;
        if(mic!=IntPtr.Zero)
        {
            uint stopped=api.Stop(mic);if(stopped!=0)inputError=(int)stopped;
            uint reset=api.Reset(true,mic);if(reset!=0)inputError=(int)reset;
        }
    }
    private void Input()
    {
        // Walks the buffers in order from nextInput and stops at the first one without the done
        // bit, so a pass handles at most input.Count buffers.
        for(int loop=0;loop<input.Count&&running;loop++)
        {
            var b=input[nextInput];
            var h=(Header)Marshal.PtrToStructure(b.Hdr,typeof(Header));
            if((h.flags&1)==0)return;
            // The recorded count is in bytes, so it is halved into samples and capped at the
            // buffer size.
            int samples=Math.Min(960,(int)h.recorded/2);
            var source=new short[samples];
            if(samples>0)Marshal.Copy(b.Data,source,0,samples);
            int sourceAt=0;
            while(wanted&&sourceAt<samples)
            {
                // Example: with carried at 700 and 960 new samples, 260 complete the frame and the
                // other 700 start the next one.
                int copied=Math.Min(960-carried,samples-sourceAt);
                Array.Copy(source,sourceAt,carry,carried,copied);
                sourceAt+=copied;carried+=copied;
                if(carried==960)
                {
                    // The callback gets its own copy because carry is reused for the next frame.
                    var frame=(short[])carry.Clone();carried=0;
                    int level=0;foreach(short sample in frame)
                        level=Math.Max(level,Math.Abs((int)sample));
                    peak=level;peakAt=(uint)Environment.TickCount;
                    Interlocked.Increment(ref inputFrames);
                    try{captured(frame);}
                    catch{inputError=-2;}
                }
            }
            // If recording was switched off, the buffer is not resubmitted, and Begin later
            // resubmits every input buffer.
            if(!wanted)return;
            Marshal.WriteInt32(b.Hdr,(int)Marshal.OffsetOf(typeof(Header),"recorded"),0);
            uint result=api.Submit(true,mic,b.Hdr,size);
            if(result!=0)
            {
                inputError=(int)result;End();micReady=false;
                return;
            }
            nextInput=(nextInput+1)%input.Count;
        }
    }
    private void Output()
    {
        if(!outputReady)return;
        if(flush)
        {
            // The reset returns all submitted buffers, so every one is marked free and the busy
            // count starts again at zero.
            flush=false;api.Reset(false,speaker);
            lock(gate)
            {
                foreach(var b in output)b.Busy=false;
                busyOutput=0;
            }
        }
        // Frees busy buffers whose done bit is set and counts each one as a played frame.
        foreach(var b in output)if(b.Busy)
        {
            var h=(Header)Marshal.PtrToStructure(b.Hdr,typeof(Header));
            if((h.flags&1)!=0)
            {
                lock(gate){b.Busy=false;busyOutput--;}
                Interlocked.Increment(ref outputFrames);
            }
        }
        // Fills at most four buffers, stopping when the queue is empty or no buffer is free.
        for(int loop=0;loop<4;loop++)
        {
            var b=output.Find(x=>!x.Busy);
            if(b==null)return;
            short[] frame;
            lock(gate)
            {
                if(pending.Count==0)break;
                frame=pending.Dequeue();b.Busy=true;busyOutput++;
            }
            Marshal.Copy(frame,0,b.Data,960);
            uint result=api.Submit(false,speaker,b.Hdr,size);
            if(result!=0)
            {
                outputError=(int)result;
                lock(gate){b.Busy=false;busyOutput--;}
                outputReady=false;return;
            }
        }
    }
    private void Run()
    {
        try
        {
            Open();ready.Set();
            while(!stopping)
            {
                if(wanted&&micReady&&!running)Begin();
                if(!wanted&&running)End();
                api.Pump();if(running)Input();Output();
                // The unchecked subtraction survives TickCount wrap. Once 100 ms pass without a
                // new frame, each pass lowers the peak by an eighth, for example 8000 to 7000.
                if(unchecked((uint)(Environment.TickCount-(int)peakAt))>100)peak=peak*7/8;
                wake.WaitOne(5);
            }
        }
        catch{inputError=outputError=-1;}
        finally
        {
            // Sets ready again so the constructor does not wait the full 3 s when Open throws.
            outputReady=micReady=false;ready.Set();
            Cleanup(true,mic,input);Cleanup(false,speaker,output);
        }
    }
    private void Cleanup(bool record,IntPtr device,List<Buffer> buffers)
    {
        if(device!=IntPtr.Zero)
        {
            try{api.Reset(record,device);}catch{}
            foreach(var b in buffers)if(b.Prepared)
            {
                try{api.Unprepare(record,device,b.Hdr,size);}catch{}
            }
            try{api.Close(record,device);}catch{}
        }
        foreach(var b in buffers)
        {
            Marshal.FreeHGlobal(b.Hdr);Marshal.FreeHGlobal(b.Data);
        }
    }
    public void Record(bool enabled)
    {
        // Once stopping is set, Record can no longer turn recording on.
        wanted=enabled&&!stopping;
        wake.Set();
    }
    public void Play(short[] frame)
    {
        if(frame==null||frame.Length!=960||stopping)return;
        lock(gate)
        {
            while(pending.Count>=4)pending.Dequeue();
            pending.Enqueue((short[])frame.Clone());
        }
        wake.Set();
    }
    public void Silence()
    {
        lock(gate)pending.Clear();
        flush=true;wake.Set();
    }
    public void Dispose()
    {
        if(stopping)return;
        stopping=true;wanted=false;wake.Set();
        // Joining from the owner thread would wait on itself, so Join runs only from other threads
        // and waits at most 2 s.
        if(Thread.CurrentThread!=owner)owner.Join(2000);
    }
    private sealed class Buffer
    {
        public IntPtr Data,Hdr;
        public bool Prepared,Busy;
    }
    [StructLayout(LayoutKind.Sequential,Pack=2)]
    public struct Format{public ushort tag;public ushort channels;public uint rate;
        public uint bytes;public ushort align;public ushort bits;public ushort extra;}
    public struct Header{public IntPtr data;public uint length,recorded;
        public IntPtr user;public uint flags,loops;public IntPtr next,reserved;}
}
}
