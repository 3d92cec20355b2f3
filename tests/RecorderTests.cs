using System;
using System.Diagnostics;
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
