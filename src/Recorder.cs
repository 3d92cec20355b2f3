/*
 * Records microphone audio on a Unity GameObject, compresses it to AAC on a background thread
 * through a native library, and turns ADTS-framed AAC bytes back into an AudioClip. Start adds a
 * single Recorder component, and each Update copies newly captured samples out of a looping
 * one-second microphone clip into a queue. The encoding thread drains that queue, converts the
 * first channel to 16-bit PCM and feeds the Encoder. EndRec queues a null entry, which flushes the
 * encoder, and the thread then stores the bytes in _outputData. The next Update sees _outputData,
 * calls the finish callback once and destroys the component.
 */
using UnityEngine;
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AAC
{
	/// <summary>
	/// At most one instance is active at a time, tracked by the static _instance; the component
	/// destroys itself after delivering its result or when it is disabled.
	/// </summary>
	public sealed class Recorder : MonoBehaviour
	{
		// 聲音錄製的參數與用戶設定無關
		private const int kFrequency = 8000; // 頻率必須是 8000，配合編碼器輸入輸出
		private const int kMaxChannels = 1; // 聲道數

		// 解碼後長度達到此秒數以上時，以串流方式建立 AudioClip
		private const float kMinStreamLength = 2f;

		// 錄音長度上限（秒）
		private const float kMaxRecordingLength = 60f;

		// 比例設定 Encode 轉換時會先轉成 PCM 16bit，再進一步壓縮
		private const float kEncodeFactor = 32767f;

		// 錯誤碼，備於以後外部可取得錯誤原因
		public enum Error
		{
			OK = 0,
			NotSupport,
			NoDevice,
			MultipleRecorder,
			InactiveContainer,
			StartFailed,
		}

		// 限定音效最低限度的音量配合 AudioClip 轉換為 AAC 的精度下降
		// volScale 的比例限定在 1.0 ~ 10.0 之間
		public static AudioClip Decode(byte[] data, float volScale = 1f, bool is3D = false)
		{
			// Clips of at least kFrequency * kMinStreamLength = 8000 * 2 = 16000 samples are
			// created as streamed. Input that is not valid ADTS, or that the native decoder
			// rejects, yields null.
			Decoder dec = new Decoder(data, is3D, (int)(kFrequency * kMinStreamLength), volScale);
			return dec.OutputData;
		}

		/// <summary>
		/// totalSeconds is the whole-second recording length, or 0 when encodeData is empty; the
		/// update callback gets elapsed whole seconds and the largest sample in the latest chunk.
		/// </summary>
		public delegate void FinishCallback(int totalSeconds, byte[] encodeData);
		public delegate void UpdateCallback(int seconds, float maxSampleData);

		// 啟動錄音，指定承載的 GameObject 與回呼
		public static Error Start(GameObject container, FinishCallback finishCallback, UpdateCallback updateCallback = null)
		{
			// Any platform not listed here returns NotSupport before the device list is read.
			switch (Application.platform)
			{
			case RuntimePlatform.WindowsPlayer:
			case RuntimePlatform.WindowsEditor:
			case RuntimePlatform.IPhonePlayer:
			case RuntimePlatform.Android:
				break;
			default:
				return Error.NotSupport;
			}

			string[] devs = Microphone.devices;
			if (devs.Length == 0)
				return Error.NoDevice;

			if (_instance != null)
				return Error.MultipleRecorder;

			// Start refuses an inactive container, because the added component's Update would not
			// run and the finish callback would never fire.
			if (!container.activeInHierarchy)
				return Error.InactiveContainer;

			// The first device in Microphone.devices is used.
			_instance = container.AddComponent<Recorder>();
			_instance._defaultDevice = devs[0];
			_instance._cb_update = updateCallback;
			_instance._cb_finish = finishCallback;
			// If the microphone cannot start, StartRec clears _instance and destroys the
			// component, so Start can be called again.
			return _instance.StartRec();
		}

		// 結束錄音
		public static void End()
		{
			if (_instance != null)
				_instance.EndRec();
		}

		/// <summary>
		/// The empty array means there is no result; Update then reports 0 seconds.
		/// </summary>
		public static readonly byte[] kNoData = new byte[0];

		string _defaultDevice;
		UpdateCallback _cb_update;
		FinishCallback _cb_finish;

		AudioClip _recordingClip;
		int _recChannels;
		/// <summary>
		/// Sample index in the looping clip up to which data has already been queued.
		/// </summary>
		int _recLastPosition;
		/// <summary>
		/// Holds the start time while recording; EndRec replaces it with the duration in seconds.
		/// </summary>
		float _recTime;
		/// <summary>
		/// Written by the encoding thread or OnDisable; a non-null value tells Update to finish.
		/// </summary>
		byte[] _outputData;

		// 轉換編碼用的數據封裝
		private sealed class Encoder : IDisposable
		{
			#region Native DLL import & Enumeration & Struct Definition

			private const string LIBNAME = "aac";

			/// <summary>
			/// Field order and types must match the native configuration struct, because it is
			/// copied to and from native memory.
			/// </summary>
			[StructLayout(LayoutKind.Sequential, Pack = 0)]
			private struct faacEncConfiguration
			{
				public int version;
				[MarshalAs(UnmanagedType.LPStr)]
				public string name;
				[MarshalAs(UnmanagedType.LPStr)]
				public string copyright;
				public MPEGVersion mpegVersion;
				public AACObjectType aacObjectType;
				public IsAllow allowMidside;
				public IsAllow useLfe;
				public IsAllow useTns;
				public uint bitRate;
				public uint bandWidth;
				public uint quantqual;
				public OutputFormat outputFormat;
				public IntPtr psymodellist;
				public uint psymodelidx;
				public InputFormat inputFormat;
				public int shortctl;
				[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
				public int[] channel_map;

				public enum AACObjectType : uint
				{
					MAIN = 1, LOW, SSR, LTP
				};

				public enum InputFormat : uint
				{
					FAAC_INPUT_NULL = 0,
					FAAC_INPUT_16BIT = 1,
					FAAC_INPUT_24BIT = 2,
					FAAC_INPUT_32BIT = 3,
					FAAC_INPUT_FLOAT = 4
				};

				public enum IsAllow : uint
				{
					Deny = 0, Allow
				};

				public enum MPEGVersion : uint
				{
					MPEG4 = 0,
					MPEG2 = 1,
				}

				public enum OutputFormat : uint
				{
					Raw = 0,
					ADTS = 1,
				}
			}

			[DllImport(LIBNAME, EntryPoint = "faacEncOpen")]
			private static extern IntPtr faacEncOpen(uint sampleRate, uint numChannels, out uint inputSamples, out uint maxOutputBytes);

			[DllImport(LIBNAME, EntryPoint = "faacEncClose")]
			private static extern int faacEncClose(IntPtr hEncoder);

			[DllImport(LIBNAME, EntryPoint = "faacEncGetCurrentConfiguration")]
			private static extern IntPtr faacEncGetCurrentConfiguration(IntPtr hEncoder);

			[DllImport(LIBNAME, EntryPoint = "faacEncSetConfiguration")]
			private static extern int faacEncSetConfiguration(IntPtr hEncoder, IntPtr config);

			[DllImport(LIBNAME, EntryPoint = "faacEncEncode")]
			private static extern int faacEncEncode(IntPtr hEncoder, IntPtr inputBuffer, uint samplesInput, [In, Out] byte[] outputBuffer, uint bufferSize);

			#endregion

			#region Public Interface

			public Encoder(uint sampleRate)
			{
				_hEncoder = IntPtr.Zero;

				uint inputSamples;
				uint maxOutputBytes;
				// The encoder reports how many samples it takes per call and the largest output
				// per call; the buffers below are sized from these values.
				_hEncoder = faacEncOpen(sampleRate, kMaxChannels, out inputSamples, out maxOutputBytes);
				if (_hEncoder == IntPtr.Zero)
					throw new Exception("faacEncOpen failed");

				// The configuration is read into a managed copy, changed to low-complexity AAC
				// with 16-bit input, written back to the same native memory and then applied.
				IntPtr ptrConf = faacEncGetCurrentConfiguration(_hEncoder);
				faacEncConfiguration conf = (faacEncConfiguration)Marshal.PtrToStructure(ptrConf, typeof(faacEncConfiguration));
				conf.aacObjectType = faacEncConfiguration.AACObjectType.LOW;
				conf.inputFormat = faacEncConfiguration.InputFormat.FAAC_INPUT_16BIT;
				Marshal.StructureToPtr(conf, ptrConf, false);
				faacEncSetConfiguration(_hEncoder, ptrConf);

				_inputBuffer = new short[inputSamples];
				_inputSampleCount = 0;
				_outputBuffer = new byte[maxOutputBytes];
				_outputStream = new MemoryStream();
			}

			public void Dispose()
			{
				if (_hEncoder != IntPtr.Zero)
				{
					faacEncClose(_hEncoder);
					_hEncoder = IntPtr.Zero;
				}

				_inputBuffer = null;
				_outputBuffer = null;

				if (_outputStream != null)
				{
					_outputStream.Close();
					_outputStream = null;
				}
			}

			// Encode short (16bit signed) PCM data.
			public int Encode(short[] data)
			{
				// A null argument flushes the encoder. Otherwise samples are copied into
				// _inputBuffer, and each time it fills up, one native encode call runs. Example
				// with 1024 samples per call, 1000 already buffered and 100 new: 24 are copied, a
				// frame is encoded, then the remaining 76 start the next buffer.
				bool flush = (data == null);
				int inputCount = flush ? 0 : data.Length;
				int total = 0;
				int written = 0;
				do
				{
					if (!flush)
					{
						int len = (inputCount + _inputSampleCount > _inputBuffer.Length
							? _inputBuffer.Length - _inputSampleCount : inputCount);
						// The source offset data.Length - inputCount skips the samples already
						// copied in earlier passes.
						Array.Copy(data, data.Length - inputCount, _inputBuffer, _inputSampleCount, len);
						inputCount -= len;
						_inputSampleCount += len;
					}

					// On flush the partial buffer is encoded first. Later passes send zero samples
					// and repeat until the encoder returns no bytes, which drains frames it still
					// holds.
					if (flush || _inputSampleCount == _inputBuffer.Length)
					{
						IntPtr ptr = Marshal.UnsafeAddrOfPinnedArrayElement(_inputBuffer, 0);
						written = faacEncEncode(_hEncoder, ptr, (uint)_inputSampleCount, _outputBuffer, (uint)_outputBuffer.Length);
						// A negative result closes the encoder and is returned as is; OutputData
						// then yields kNoData.
						if (written < 0)
						{
							Dispose();
							return written;
						}

						if (written > 0)
						{
							total += written;
							_outputStream.Write(_outputBuffer, 0, written);
						}

						_inputSampleCount = 0;
					}
				}
				while (inputCount > 0 || (flush && written > 0));

				// Bytes added in this call only; 0 when the samples were just buffered.
				return total;
			}

			public byte[] OutputData
			{
				get
				{
					// After Dispose the stream is gone, so the empty kNoData is returned.
					if (_outputStream == null)
						return kNoData;

					return _outputStream.ToArray();
				}
			}

			#endregion

			private IntPtr _hEncoder;
			private short[] _inputBuffer;
			private int _inputSampleCount;
			private byte[] _outputBuffer;
			private MemoryStream _outputStream;
		}

		// 轉換解碼用的數據封裝，需要記錄各幀的位置以支援定位播放
		private sealed class Decoder : IDisposable
		{
			#region Native DLL import & Enumeration & Struct Definition

			private const string LIBNAME = "aac";

			/// <summary>
			/// Field layout must match the native decoder configuration struct.
			/// </summary>
			[StructLayout(LayoutKind.Sequential, Pack = 0)]
			private struct NeAACDecConfiguration
			{
				public ObjectType defObjectType;
				public uint defSampleRate;
				public OutputFormat outputFormat;
				public byte downMatrix;
				public byte useOldADTSFormat;
				public byte dontUpSampleImplicitSBR;

				public enum ObjectType : byte
				{
					MAIN = 1,
					LC = 2,
					SSR = 3,
					LTP = 4,
					HE_AAC = 5,
					ER_LC = 17,
					ER_LTP = 19,
					LD = 23,
				};

				public enum OutputFormat : byte
				{
					FAAD_FMT_16BIT = 1,
					FAAD_FMT_24BIT,
					FAAD_FMT_32BIT,
					FAAD_FMT_FLOAT,
					FAAD_FMT_DOUBLE
				};
			}

			/// <summary>
			/// Filled by each native decode call; the layout must match the native frame info
			/// struct.
			/// </summary>
			[StructLayout(LayoutKind.Sequential, Pack = 0)]
			private struct NeAACDecFrameInfo
			{
				public uint bytesconsumed;
				public uint samples;
				public byte channels;
				public byte error;
				public uint samplerate;
				public SBR sbr;
				public NeAACDecConfiguration.ObjectType object_type;
				public HeaderType header_type;
				public byte num_front_channels;
				public byte num_side_channels;
				public byte num_back_channels;
				public byte num_lfe_channels;
				[MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
				public ChannelPosition[] channel_position;
				public PS ps;

				public enum HeaderType : byte
				{
					RAW = 0,
					ADIF,
					ADTS,
				};

				public enum SBR : byte
				{
					NO_SBR = 0,
					SBR_UPSAMPLED,
					SBR_DOWNSAMPLED,
					NO_SBR_UPSAMPLED
				};

				public enum PS : byte
				{
					NOT_USED = 0,
					USED
				};

				public enum ChannelPosition : byte
				{
					UNKNOWN_CHANNEL = 0,
					FRONT_CHANNEL_CENTER = 1,
					FRONT_CHANNEL_LEFT,
					FRONT_CHANNEL_RIGHT,
					SIDE_CHANNEL_LEFT,
					SIDE_CHANNEL_RIGHT,
					BACK_CHANNEL_LEFT,
					BACK_CHANNEL_RIGHT,
					BACK_CHANNEL_CENTER,
					LFE_CHANNEL
				}
			}

			[DllImport(LIBNAME, EntryPoint = "NeAACDecOpen")]
			private static extern IntPtr NeAACDecOpen();

			[DllImport(LIBNAME, EntryPoint = "NeAACDecClose")]
			private static extern void NeAACDecClose(IntPtr hDecoder);

			[DllImport(LIBNAME, EntryPoint = "NeAACDecGetCurrentConfiguration")]
			private static extern IntPtr NeAACDecGetCurrentConfiguration(IntPtr hDecoder);

			[DllImport(LIBNAME, EntryPoint = "NeAACDecSetConfiguration")]
			private static extern byte NeAACDecSetConfiguration(IntPtr hDecoder, IntPtr config);

			[DllImport(LIBNAME, EntryPoint = "NeAACDecInit")]
			private static extern int NeAACDecInit(IntPtr hDecoder, byte[] buffer, uint buffer_size, out uint samplerate, out byte channels);

			[DllImport(LIBNAME, EntryPoint = "NeAACDecDecode")]
			private static extern IntPtr NeAACDecDecode(IntPtr hDecoder, ref NeAACDecFrameInfo hInfo, IntPtr buffer, uint buffer_size);

			#endregion

			#region Function Purpose Specific

			/// <summary>
			/// Reader callback of the AudioClip. It fills data with mono floats: first leftovers
			/// from the previous call, then frames decoded from _offset onward. Each sample is
			/// taken from the first channel and scaled, and values above 1 become 1. Samples from a
			/// frame that do not fit are kept in _remainSamples.
			/// </summary>
			private void PCMReader(float[] data)
			{
				if (_hDecoder == IntPtr.Zero)
					return;

				int dataSize = data.Length;
				if (dataSize > 0)
				{
					if (_remain > 0)
					{
						// If the leftovers exceed the request, data is filled from them and the
						// rest is shifted to the front.
						if (_remain > dataSize)
						{
							_remain -= dataSize;
							Array.Copy(_remainSamples, data, dataSize);
							Array.Copy(_remainSamples, dataSize, _remainSamples, 0, _remain);
							return;
						}
						Array.Copy(_remainSamples, data, _remain);
						dataSize -= _remain;
						_remain = 0;
					}

					while (dataSize > 0)
					{
						IntPtr pData = Marshal.UnsafeAddrOfPinnedArrayElement(_data, _offset); // 数据头
						IntPtr samples = NeAACDecDecode(_hDecoder, ref _info, pData, (uint)(_data.Length - _offset));
						// On a decode error the loop stops, and the unfilled part of data keeps
						// its prior contents.
						if (_info.error != 0)
							break;

						_offset += (int)_info.bytesconsumed;
						int size = (int)_info.samples;
						if (size != 0)
						{
							int channels = _info.channels;
							// The native count covers all channels; dividing gives samples per
							// channel.
							size /= channels;
							if (size > _skip)
							{
								if (_skip > 0)
								{
									// Skips past the seek target inside this frame, at 2 bytes per
									// 16-bit sample: 300 mono samples move 600 bytes.
									samples = new IntPtr(samples.ToInt64() + _skip * channels * 2);
									size -= _skip;
									_skip = 0;
								}

								int pcmCount = size * channels;
								short[] pcmbuf = new short[pcmCount];
								Marshal.Copy(samples, pcmbuf, 0, pcmCount);

								if (size > dataSize)
								{
									_remain = size - dataSize;
									if (_remainSamples.Length < _remain)
										Array.Resize(ref _remainSamples, _remain);
									size = dataSize;
									pcmCount = size * channels;
								}

								// i starts after the part already filled, and k steps by channels
								// so that only the first channel is read.
								int k = 0;
								int i = data.Length - dataSize;
								while (k < pcmCount)
								{
									float v = pcmbuf[k] * _scale;
									data[i] = v > 1f ? 1f : v;
									k += channels;
									i++;
								}

								// Continues from k to store the frame's overflow for the next
								// call.
								i = 0;
								while (k < pcmbuf.Length)
								{
									float v = pcmbuf[k] * _scale;
									_remainSamples[i] = v > 1f ? 1f : v;
									k += channels;
									i++;
								}

								dataSize -= size;
							}
							else
							{
								// The whole frame lies before the seek target and is dropped.
								_skip -= size;
							}
						}
					}
				}
			}

			/// <summary>
			/// Seek callback. Example: position 2500 gives index 2, so decoding restarts at the
			/// third frame with _skip = 2500 - 2048 = 452. Pending leftovers are discarded.
			/// </summary>
			private void PCMSetPosition(int position)
			{
				if (_hDecoder == IntPtr.Zero)
					return;

				if (position == 0)
				{
					_offset = 0;
					_skip = 0;
				}
				else
				{
					int index = position / FRAME_LEN;
					_offset = _fh[index];
					_skip = position - index * FRAME_LEN;
				}

				_remain = 0;
			}

			#endregion

			// 數據必須是 ADTS 封裝的 AAC 編碼
			public Decoder(byte[] data, bool is3D, int minStreamSamples, float volScale)
			{
				// An ADTS header is 7 bytes, so shorter input leaves the handle zero and the clip
				// null.
				if (data.Length <= 7)
					return;

				int i = 0;
				int n = 0;
				_info = new NeAACDecFrameInfo();
				_data = data;
				_fh = new int[32];

				_ac = null;
				// Maps 16-bit samples to floats: with volScale 1, 32767 becomes 1.0; volScale is
				// clamped to 1..10.
				_scale = Mathf.Clamp(volScale, 1f, 10f) / kEncodeFactor;
				_offset = 0;		// 轉換後讀取的位置
				_skip = 0;			// 轉換後需要偏移的位置
				_remainSamples = new float[0]; // 錄音讀取剩餘量
				_remain = 0;		// 音頻片斷解碼後需要拆分時，剩餘量的存放位置

				// 每一個畫格會有一個 ADTS 表頭，記錄每個畫格的起始位置
				while (i + 7 < data.Length)
				{
					// Each frame must begin with the 12-bit all-ones sync word; otherwise the
					// constructor stops and no clip is made.
					if (data[i] != 0xff || (data[i + 1] >> 4) != 0xf)
						return;
					// Frame length including header, 13 bits spread over bytes 3 to 5. Example:
					// low bits of byte 3 = 0, byte 4 = 0x20, top bits of byte 5 = 0 gives 256
					// bytes.
					int len = ((data[i + 3] & 3) << 11) | (data[i + 4] << 3) | (data[i + 5] >> 5);
					// A frame shorter than its header, or one running past the data, ends parsing
					// with no clip. Trailing bytes of 7 or fewer are ignored by the loop
					// condition.
					if (len < 7 || i + len > data.Length)
						return;
					// The frame-offset table starts with 32 entries and doubles when full.
					if (n >= _fh.Length)
						Array.Resize(ref _fh, _fh.Length * 2);
					_fh[n++] = i;
					i += len;
				}

				_hDecoder = NeAACDecOpen();
				if (_hDecoder == IntPtr.Zero)
					return;

				// 不對隱含的 SBR 做升頻處理
				IntPtr ptrConf = NeAACDecGetCurrentConfiguration(_hDecoder);
				NeAACDecConfiguration conf = (NeAACDecConfiguration)Marshal.PtrToStructure(ptrConf, typeof(NeAACDecConfiguration));
				conf.defSampleRate = kFrequency;
				conf.dontUpSampleImplicitSBR = 1;
				Marshal.StructureToPtr(conf, ptrConf, false);
				NeAACDecSetConfiguration(_hDecoder, ptrConf);
				uint sampleRate;
				byte channels;
				// A nonzero init result or a sample rate other than 8000 closes the decoder, and
				// no clip is made.
				int ret = NeAACDecInit(_hDecoder, _data, (uint)_data.Length, out sampleRate, out channels);
				if (ret != 0 || sampleRate != kFrequency)
				{
					Dispose();
					return;
				}

				// Trims the table to the n frame offsets found; PCMSetPosition indexes it by
				// frame.
				Array.Resize(ref _fh, n);

				// 長度達到 minStreamSamples 以上時以串流方式建立
				int samples = (n - 1) * FRAME_LEN;
				// Length is (n - 1) * 1024 samples; 20 frames give 19456, which is at least 16000,
				// so the clip streams.
				_ac = AudioClip.Create("decaudio", samples, kMaxChannels, kFrequency, is3D, samples >= minStreamSamples, PCMReader, PCMSetPosition);
			}

			/// <summary>
			/// Closes the native handle when the object is collected without Dispose.
			/// </summary>
			~Decoder()
			{
				Dispose();
			}

			/// <summary>
			/// After this, both clip callbacks return at once because the handle is zero.
			/// </summary>
			public void Dispose()
			{
				if (_hDecoder != IntPtr.Zero)
				{
					NeAACDecClose(_hDecoder);
					_hDecoder = IntPtr.Zero;
				}

				_data = null;
				_fh = null;
			}

			public AudioClip OutputData { get { return _ac; } }

			private IntPtr _hDecoder;
			private NeAACDecFrameInfo _info;
			private byte[] _data;
			private int[] _fh;
			private AudioClip _ac;
			private float _scale; // 播放時的音量控制
			private int _offset;
			private int _skip;
			private float[] _remainSamples;
			private int _remain;
			private const int FRAME_LEN = 1024; // 每幀 AAC 的取樣數
		}

		/// <summary>
		/// The active recorder; Start refuses to run while it is set.
		/// </summary>
		static Recorder _instance = null;

		// 用於跨線程的傳遞
		private Queue<float[]> _rawAudioData = new Queue<float[]>();

		Error StartRec()
		{
			// Looping one-second buffer at 8000 Hz; Update must read faster than it wraps, or
			// unread samples are overwritten.
			_recordingClip = Microphone.Start(_defaultDevice, true, 1, kFrequency);
			if (_recordingClip == null)
			{
				_instance = null;
				Destroy(this);
				return Error.StartFailed;
			}
			_recChannels = _recordingClip.channels; // 录音的声道数（单双声道）
			_recTime = Time.realtimeSinceStartup;

			new Thread(Encoding).Start();

			return Error.OK;
		}

		/// <summary>
		/// Runs on its own thread, polling the queue every millisecond. It leaves the loop by
		/// throwing: on a null entry after the flush, or on an encode error. The finally block
		/// stores the result only if _outputData is still null, so an earlier kNoData from
		/// OnDisable is kept.
		/// </summary>
		void Encoding()
		{
			int compressedSize = 0;
			Encoder encoder = null;
			try
			{
				encoder = new Encoder(kFrequency);
				while (true)
				{
					// 數據不足時稍微停頓再取得數據
					while (_rawAudioData.Count <= 0)
						Thread.Sleep(1);

					short[] sdata = null;
					float[] data;

					lock (_rawAudioData)
					{
						data = _rawAudioData.Dequeue();
					}

					if (data != null)
					{
						// Only the first channel is kept: 200 stereo floats give 100 shorts.
						int count = data.Length / _recChannels;
						sdata = new short[count];
						for (int i = 0; i < count; ++i)
							sdata[i] = (short)(kEncodeFactor * data[i * _recChannels]);
					}

					// A null sdata makes Encode flush the remaining audio.
					compressedSize = encoder.Encode(sdata);
					if (compressedSize < 0 || data == null)
						throw new Exception("Encode failed or completed");
				}
			}
			catch
			{
			}
			finally
			{
				// Encoder construction failed, so the result is empty.
				if (encoder == null)
					_outputData = kNoData;
				else
				{
					if (_outputData == null)
						_outputData = encoder.OutputData;
					encoder.Dispose();
				}
			}
		}

		// 停止麥克風錄音，並通知編碼線程結束
		void EndRec()
		{
			// Only the first call acts, because it ends the microphone and clears _recordingClip;
			// _recTime then becomes the elapsed seconds.
			if (_recordingClip != null && Microphone.IsRecording(_defaultDevice))
			{
				_recTime = Time.realtimeSinceStartup - _recTime;
				Microphone.End(_defaultDevice);

				lock (_rawAudioData)
				{
					_rawAudioData.Enqueue(null); // null 表示 encoding 結束
				}

				Destroy(_recordingClip);
				_recordingClip = null;
			}
		}

		/// <summary>
		/// A second Recorder added to an object is destroyed at once.
		/// </summary>
		void OnEnable()
		{
			if (_instance != null && _instance != this)
				Destroy(this);
		}

		void OnDisable()
		{
			// Marks the result empty before ending, so the encoding thread keeps kNoData and the
			// recording is discarded.
			_outputData = kNoData;
			EndRec();
			Destroy(this);
		}

		void OnDestroy()
		{
			// Empties and drops the queue, and frees the singleton slot so a new recording can
			// start.
			lock (_rawAudioData)
			{
				_rawAudioData.Clear();
			}
			_rawAudioData = null;

			if (_instance == this)
				_instance = null;
		}

		// 已取得聲音數據會更新原始檔（未經編碼），從上一次更新到本次更新的數值差異為 (currentPos - lastPos)
		void Update()
		{
			// Result ready: the finish callback runs once with the duration, or 0 when no data,
			// then the component is destroyed.
			if (_outputData != null)
			{
				if (_cb_finish != null)
				{
					_cb_finish((_outputData.Length == 0) ? 0 : (int)_recTime, _outputData);
					_cb_finish = null;
				}
				_outputData = null;
				Destroy(this);
			}
			else if (_recordingClip != null && Microphone.IsRecording(_defaultDevice))
			{
				int currentPos = Microphone.GetPosition(_defaultDevice);
				int len;
				// The microphone position wraps at 8000; example: last 7500 and current 500 give
				// 8000 - 7500 + 500 = 1000 new samples.
				if (currentPos > _recLastPosition)
					len = currentPos - _recLastPosition;
				else if (currentPos < _recLastPosition)
					len = kFrequency - _recLastPosition + currentPos; // 差值為負表示要回算到第一個值，顯然環形再加上本次數值
				else
					return;

				float[] raw = new float[len * _recChannels];
				// Reads len frames for every recorded channel, starting where the previous read
				// ended.
				_recordingClip.GetData(raw, _recLastPosition);
				lock (_rawAudioData)
				{
					_rawAudioData.Enqueue(raw);
				}
				_recLastPosition = currentPos;
				// Seconds since recording started; at 60 or more, EndRec stops the recording after
				// the update callback.
				float passed = Time.realtimeSinceStartup - _recTime;

				if (_cb_update != null)
				{
					// Starts at 0, so the reported value is the largest positive sample, or 0 if
					// all samples are at or below 0.
					float max = 0;
					foreach (float f in raw)
					{
						if (max < f)
							max = f;
					}
					_cb_update((int)passed, max);
				}

				// 音量回報後檢查錄音有沒有達到最大值
				if (passed >= kMaxRecordingLength)
					EndRec();
			}
		}
	}
}
