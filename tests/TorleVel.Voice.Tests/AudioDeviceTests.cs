/*
 * Drives AudioDevice against FakeWave and checks three things: capture is regrouped into
 * 960-sample frames, playback is buffered, silenced and delivered, and each failing wave call
 * disables only its own direction.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace TorleVel.Voice.Tests {
    public class AudioDeviceTests {
        [Fact]
        public void CaptureHandsOnWholeFramesFromBuffersOfOtherSizes() {
            // Each 600-sample buffer continues a running count from short.MinValue. Three
            // 960-sample frames hold 2880 samples spread over five buffers, so they must read as
            // one unbroken ramp.
            short next = short.MinValue;
            var wave = new FakeWave { Source = () => Enumerable.Range(0, 600).Select(i => next++).ToArray() };
            var frames = new List<short[]>();
            using (var device = new AudioDevice(frame => { lock (frames) frames.Add(frame); }, wave)) {
                device.Record(true);
                StartTests.Until(() => device.InputFrames >= 3);
                Assert.Equal(0, device.InputError);
            }
            // Only the first three frames are compared, since more may arrive before the device is
            // disposed; every frame, though, must be whole.
            short[] heard = frames.Take(3).SelectMany(x => x).ToArray();
            Assert.True(frames.All(x => x.Length == 960));
            Assert.Equal(Enumerable.Range(short.MinValue, 2880).Select(i => (short)i), heard);
        }

        [Fact]
        public void PlaySilenceAndBufferedFrames() {
            // Hold keeps submitted playback buffers queued in the fake, so frames stay counted as
            // buffered until Silence.
            var wave = new FakeWave { Hold = true };
            using (var device = new AudioDevice(frame => { }, wave)) {
                device.Play(new short[960]);
                device.Play(new short[960]);
                // A 10-sample array is not a whole frame, and the test expects only the two
                // 960-sample frames to be buffered.
                device.Play(new short[10]);
                StartTests.Until(() => device.BufferedFrames == 2);
                device.Silence();
                StartTests.Until(() => device.BufferedFrames == 0);
                wave.Hold = false;
                device.Play(Enumerable.Repeat((short)123, 960).ToArray());
                StartTests.Until(() => device.OutputFrames == 1);
                Assert.Equal(0, device.BufferedFrames);
                Assert.Equal(Enumerable.Repeat((short)123, 960), wave.Played.Single());
            }
        }

        [Theory]
        [InlineData("Open", true)]
        [InlineData("Prepare", true)]
        [InlineData("Submit", true)]
        [InlineData("Open", false)]
        [InlineData("Prepare", false)]
        [InlineData("Submit", false)]
        public void AFailingCallLeavesThatDirectionUnavailable(string call, bool input) {
            // FakeWave answers 9 only to the named call in the chosen direction. That code must
            // appear in that direction's error field, while the other direction stays available.
            var wave = new FakeWave { Fail = call, FailInput = input };
            using (var device = new AudioDevice(frame => { }, wave)) {
                device.Record(true);
                device.Play(new short[960]);
                StartTests.Until(() => (input ? device.InputError : device.OutputError) == 9);
                Assert.False(input ? device.MicrophoneAvailable : device.OutputAvailable);
                Assert.True(input ? device.OutputAvailable : device.MicrophoneAvailable);
            }
        }
    }
}
