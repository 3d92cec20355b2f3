/*
 * Runs the command named by the first argument. Record feeds a WAV's samples to the microphone and
 * starts Recorder. It then runs engine frames about every 20 ms, calls End once the given seconds
 * pass, and saves the bytes its finish callback hands over. Decode turns such bytes into a clip
 * with Recorder.Decode and writes the clip's samples, from an offset, as a 16-bit mono PCM WAV.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using AAC;
using UnityEngine;

// example record <in.wav> <out.aac> <seconds>
// example decode <in.aac> <out.wav> [volScale] [offset]
static class Program
{
	static int Main(string[] args)
	{
		if (args.Length >= 4 && args[0] == "record")
			return Record(args[1], args[2], double.Parse(args[3], CultureInfo.InvariantCulture));
		if (args.Length >= 3 && args[0] == "decode")
			return Decode(args[1], args[2],
				args.Length > 3 ? float.Parse(args[3], CultureInfo.InvariantCulture) : 1f,
				args.Length > 4 ? int.Parse(args[4]) : 0);
		Console.Error.WriteLine("usage: example record <in.wav> <out.aac> <seconds>\n       example decode <in.aac> <out.wav> [volScale] [offset]");
		return 2;
	}

	static int Record(string input, string output, double seconds)
	{
		Microphone.input = ReadWav(input);
		byte[] result = null;
		Recorder.Error error = Recorder.Start(new GameObject(),
			(total, data) => { Console.WriteLine("finish: {0} s, {1} bytes", total, data.Length); result = data; },
			(s, peak) => Console.WriteLine("update: {0} s, peak {1:F3}", s, peak));
		if (error != Recorder.Error.OK)
		{
			Console.WriteLine("Start refused: {0}", error);
			return 1;
		}

		Stopwatch clock = Stopwatch.StartNew();
		bool ended = false;
		// Frames keep running after End until the finish callback sets result; the ended flag
		// keeps End to a single call.
		while (result == null)
		{
			Engine.Frame();
			Thread.Sleep(20);
			if (!ended && clock.Elapsed.TotalSeconds >= seconds)
			{
				Recorder.End();
				ended = true;
			}
		}
		File.WriteAllBytes(output, result);
		return 0;
	}

	static int Decode(string input, string output, float volScale, int offset)
	{
		AudioClip clip = Recorder.Decode(File.ReadAllBytes(input), volScale);
		if (clip == null)
		{
			Console.WriteLine("Decode gave no clip");
			return 1;
		}
		Console.WriteLine("clip: {0} samples", clip.samples);

		float[] samples = new float[clip.samples - offset];
		clip.GetData(samples, offset);
		using (BinaryWriter w = new BinaryWriter(File.Create(output)))
		{
			w.Write(Encoding.ASCII.GetBytes("RIFF"));
			// The 36 counts the header bytes after this field, so 8000 samples give 36 + 16000 =
			// 16036.
			w.Write(36 + samples.Length * 2);
			w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
			w.Write(16);
			w.Write((short)1); // PCM
			w.Write((short)1); // mono
			w.Write(clip.frequency);
			w.Write(clip.frequency * 2);
			w.Write((short)2);
			w.Write((short)16);
			w.Write(Encoding.ASCII.GetBytes("data"));
			w.Write(samples.Length * 2);
			// Each sample is scaled by 32767, rounded and clamped so values past ±1 don't wrap:
			// 0.5 gives 16383.5, which rounds to even 16384, and 1.2 clamps to 32767.
			foreach (float v in samples)
				w.Write((short)Math.Max(-32768, Math.Min(32767, Math.Round(v * 32767))));
		}
		return 0;
	}

	// The samples of a 16-bit PCM, mono WAV.
	static float[] ReadWav(string path)
	{
		byte[] b = File.ReadAllBytes(path);
		int i = 12;
		while (Encoding.ASCII.GetString(b, i, 4) != "data")
			i += 8 + BitConverter.ToInt32(b, i + 4);
		// The count is capped by the bytes actually present, so a data size larger than the file
		// reads no further; each sample takes 2 bytes.
		int n = Math.Min(BitConverter.ToInt32(b, i + 4), b.Length - i - 8) / 2;
		float[] samples = new float[n];
		for (int k = 0; k < n; k++)
			samples[k] = BitConverter.ToInt16(b, i + 8 + 2 * k) / 32768f;
		return samples;
	}
}
