using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using AAC;
using UnityEngine;
using Xunit;

// The engine stand-in and Recorder hold static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AAC.Tests
{
	public class RecorderTests
	{
		static float[] Tone(float amplitude, double seconds)
		{
			float[] samples = new float[(int)(seconds * 8000)];
			for (int i = 0; i < samples.Length; i++)
				samples[i] = amplitude * (float)Math.Sin(2 * Math.PI * 440 * i / 8000);
			return samples;
		}

		// Engine frames about every 20 ms until done() or the time runs out.
		static void RunFrames(Func<bool> done, double seconds)
		{
			Stopwatch clock = Stopwatch.StartNew();
			while (!done() && clock.Elapsed.TotalSeconds < seconds)
			{
				Engine.Frame();
				Thread.Sleep(20);
			}
		}

		sealed class Recording
		{
			public List<int> seconds = new List<int>();
			public float peak;
			public int totalSeconds = -1;
			public byte[] data;
		}

		// Records a 0.4 tone for the given seconds, or until the cap ends it (seconds < 0).
		static Recording Record(double seconds)
		{
			Recording r = new Recording();
			Microphone.input = Tone(0.4f, 4);
			Assert.Equal(Recorder.Error.OK, Recorder.Start(new GameObject(),
				(total, data) => { r.totalSeconds = total; r.data = data; },
				(s, max) => { r.seconds.Add(s); r.peak = Math.Max(r.peak, max); }));
			if (seconds >= 0)
			{
				RunFrames(() => false, seconds);
				Recorder.End();
			}
			// Frames run until the finish callback delivers data, for up to 80 s, which leaves
			// room for the 60-second cap when seconds is negative.
			RunFrames(() => r.data != null, 80);
			return r;
		}

		static readonly Lazy<Recording> _tone = new Lazy<Recording>(() => Record(2.5));

		static List<int> FrameStarts(byte[] adts)
		{
			List<int> starts = new List<int>();
			// An ADTS frame's 13-bit length is the low 2 bits of byte 3, all of byte 4 and the top
			// 3 bits of byte 5; stepping by it lists each frame's start, and a tail shorter than a
			// 7-byte header is not counted.
			for (int i = 0; i + 7 <= adts.Length; i += ((adts[i + 3] & 3) << 11) | (adts[i + 4] << 3) | (adts[i + 5] >> 5))
				starts.Add(i);
			return starts;
		}

		static double Rms(float[] samples)
		{
			double sum = 0;
			foreach (float v in samples)
				sum += v * v;
			return Math.Sqrt(sum / samples.Length);
		}

		static float[] Read(AudioClip clip, int offset)
		{
			float[] samples = new float[clip.samples - offset];
			clip.GetData(samples, offset);
			return samples;
		}

		[Fact]
		public void RecordingEncodesTheMicrophoneToAdtsThatDecodesBack()
		{
			Recording r = _tone.Value;
			// Distinct lets a second be reported more than once; 2.5 s of recording reaches
			// seconds 0, 1 and 2.
			Assert.Equal(new[] { 0, 1, 2 }, r.seconds.Distinct());
			Assert.InRange(r.peak, 0.38f, 0.41f);
			Assert.Equal(2, r.totalSeconds);
			Assert.Equal(0xFFF, (r.data[0] << 4) | (r.data[1] >> 4));

			AudioClip clip = Recorder.Decode(r.data);
			// The test expects 1024 samples for each frame but one, so 40 frames would give 39 ×
			// 1024 = 39936 samples.
			Assert.Equal((FrameStarts(r.data).Count - 1) * 1024, clip.samples);
			Assert.Equal(8000, clip.frequency);
			// A sine of amplitude 0.4 has RMS 0.4/√2 ≈ 0.283, so the range runs from about 0.240
			// to 0.311.
			Assert.InRange(Rms(Read(clip, 0)), 0.4 / Math.Sqrt(2) * 0.85, 0.4 / Math.Sqrt(2) * 1.1);
		}

		[Fact]
		public void StreamedClipPlaysFromAPositionInsideAFrame()
		{
			AudioClip clip = Recorder.Decode(_tone.Value.data);
			// Offset 3000 lies inside the third 1024-sample frame (2048 to 3071), so playback must
			// begin mid-frame; each whole 1000-sample window after it is checked.
			float[] samples = Read(clip, 3000);
			for (int i = 0; i + 1000 <= samples.Length; i += 1000)
				Assert.InRange(Rms(samples.Skip(i).Take(1000).ToArray()), 0.4 / Math.Sqrt(2) * 0.8, 0.4 / Math.Sqrt(2) * 1.2);
		}

		[Fact]
		public void RecordingStopsItselfAtSixtySeconds()
		{
			Recording r = Record(-1);
			Assert.Equal(60, r.totalSeconds);
			Assert.NotEmpty(r.data);
		}

		[Fact]
		public void DecodeScalesTheVolumeAndRefusesWhatIsNotAdts()
		{
			byte[] data = _tone.Value.data;
			byte[] part = data.Take(FrameStarts(data)[8]).ToArray(); // 8 frames, shorter than 2 s: filled at once
			double rms = Rms(Read(Recorder.Decode(part), 0));
			Assert.InRange(Rms(Read(Recorder.Decode(part, 2f), 0)) / rms, 1.98, 2.02);
			// The 0.5 scale must give exactly the unscaled RMS, so factors below 1 leave the
			// volume as it is.
			Assert.Equal(rms, Rms(Read(Recorder.Decode(part, 0.5f), 0)));

			Assert.Null(Recorder.Decode(data.Take(7).ToArray()));
			Assert.Null(Recorder.Decode(new byte[100]));
		}

		[Fact]
		public void StartRefusesWhatItCannotRecord()
		{
			bool finished = false;
			GameObject container = new GameObject();
			Microphone.input = Tone(0.5f, 1);

			Application.platform = RuntimePlatform.LinuxPlayer;
			Assert.Equal(Recorder.Error.NotSupport, Recorder.Start(container, (s, d) => finished = true));
			Application.platform = RuntimePlatform.WindowsEditor;

			Microphone.input = null;
			Assert.Equal(Recorder.Error.NoDevice, Recorder.Start(container, (s, d) => finished = true));
			Microphone.input = Tone(0.5f, 1);

			container.SetActive(false);
			Assert.Equal(Recorder.Error.InactiveContainer, Recorder.Start(container, (s, d) => finished = true));
			container.SetActive(true);

			Microphone.busy = true;
			Assert.Equal(Recorder.Error.StartFailed, Recorder.Start(container, (s, d) => finished = true));
			Microphone.busy = false;

			Assert.Equal(Recorder.Error.OK, Recorder.Start(container, (s, d) => finished = true));
			Assert.Equal(Recorder.Error.MultipleRecorder, Recorder.Start(new GameObject(), (s, d) => { }));
			Recorder.End();
			RunFrames(() => finished, 10);
			Assert.True(finished);
		}

		[Fact]
		public void DeactivatingTheContainerAbandonsTheRecording()
		{
			bool abandoned = false, finished = false;
			Microphone.input = Tone(0.5f, 1);
			GameObject container = new GameObject();
			Assert.Equal(Recorder.Error.OK, Recorder.Start(container, (s, d) => abandoned = true));
			// Half a second of frames gives the callback a chance to run; the test then expects it
			// never ran and that a new Start on another object succeeds.
			container.SetActive(false);
			RunFrames(() => abandoned, 0.5);

			Assert.Equal(Recorder.Error.OK, Recorder.Start(new GameObject(), (s, d) => finished = true));
			Recorder.End();
			RunFrames(() => finished, 10);
			Assert.True(finished);
			Assert.False(abandoned);
		}
	}
}
