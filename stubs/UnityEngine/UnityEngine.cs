// A stand-in of the Unity engine, not the engine: only the members that Recorder, the example
// and the tests call. Engine.Frame() runs one frame; the microphone plays Microphone.input.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
	public enum RuntimePlatform
	{
		WindowsPlayer,
		WindowsEditor,
		IPhonePlayer,
		Android,
		LinuxPlayer,
	}

	/// <summary>
	/// Here platform is a settable field fixed at WindowsEditor; Unity's is a read-only property
	/// naming the running platform.
	/// </summary>
	public static class Application
	{
		// The stand-in plays the Windows editor.
		public static RuntimePlatform platform = RuntimePlatform.WindowsEditor;
	}

	public static class Time
	{
		static readonly Stopwatch _clock = Stopwatch.StartNew();

		public static float realtimeSinceStartup { get { return (float)_clock.Elapsed.TotalSeconds; } }
	}

	public static class Mathf
	{
		public static float Clamp(float value, float min, float max)
		{
			return value < min ? min : value > max ? max : value;
		}
	}

	public class Object
	{
		static readonly List<Object> _pending = new List<Object>();
		bool _destroyed;

		// Carried out at the end of the frame.
		public static void Destroy(Object obj)
		{
			if (obj != null && !obj._destroyed && !_pending.Contains(obj))
				_pending.Add(obj);
		}

		internal static void EndOfFrame()
		{
			Object[] objs = _pending.ToArray();
			_pending.Clear();
			foreach (Object obj in objs)
			{
				obj._destroyed = true;
				Component c = obj as Component;
				// A destroyed GameObject is only flagged. Its components keep getting Update and
				// get no OnDisable or OnDestroy, unlike Unity, which destroys them too.
				if (c == null)
					continue;
				Behaviour b = c as Behaviour;
				if (b != null)
					b.SetEnabled(false);
				c.Call("OnDestroy");
				c.gameObject._components.Remove(c);
			}
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }

		// Lifecycle methods are private and found by name.
		internal void Call(string name)
		{
			MethodInfo m = GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if (m != null)
				m.Invoke(this, null);
		}
	}

	public class Behaviour : Component
	{
		internal bool _enabled; // OnEnable called and OnDisable not yet

		internal void SetEnabled(bool value)
		{
			if (_enabled == value)
				return;
			_enabled = value;
			Call(value ? "OnEnable" : "OnDisable");
		}
	}

	public class MonoBehaviour : Behaviour
	{
	}

	public sealed class GameObject : Object
	{
		internal static readonly List<GameObject> _all = new List<GameObject>();
		internal readonly List<Component> _components = new List<Component>();
		bool _active = true;

		public GameObject()
		{
			_all.Add(this);
		}

		public bool activeInHierarchy { get { return _active; } }

		public void SetActive(bool value)
		{
			if (value == _active)
				return;
			_active = value;
			foreach (Component c in _components.ToArray())
			{
				Behaviour b = c as Behaviour;
				if (b != null)
					b.SetEnabled(value);
			}
		}

		public T AddComponent<T>() where T : Component, new()
		{
			T c = new T();
			c.gameObject = this;
			_components.Add(c);
			Behaviour b = c as Behaviour;
			// Only OnEnable runs; this stub never calls Awake or Start, which Unity calls on
			// adding and before the first Update.
			if (b != null && _active)
				b.SetEnabled(true);
			return c;
		}
	}

	public static class Engine
	{
		// One frame: Update on each enabled component, then the frame's Destroy calls.
		public static void Frame()
		{
			foreach (GameObject go in GameObject._all.ToArray())
				foreach (Component c in go._components.ToArray())
					if (c is Behaviour && ((Behaviour)c)._enabled)
						c.Call("Update");
			Object.EndOfFrame();
		}
	}

	public sealed class AudioClip : Object
	{
		public delegate void PCMReaderCallback(float[] data);
		public delegate void PCMSetPositionCallback(int position);

		internal float[] _data; // a stored clip's samples
		PCMReaderCallback _reader;
		PCMSetPositionCallback _setPosition;

		public int channels { get; private set; }
		public int samples { get; private set; }
		public int frequency { get; private set; }

		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool _3D, bool stream,
			PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
		{
			AudioClip clip = new AudioClip();
			clip.channels = channels;
			clip.samples = lengthSamples;
			clip.frequency = frequency;
			clip._reader = pcmreadercallback;
			clip._setPosition = pcmsetpositioncallback;
			if (!stream)
			{
				clip._data = new float[lengthSamples * channels];
				if (pcmreadercallback != null)
					pcmreadercallback(clip._data);
			}
			return clip;
		}

		public bool GetData(float[] data, int offsetSamples)
		{
			if (_data == null)
			{
				if (_setPosition != null)
					_setPosition(offsetSamples);
				if (_reader != null)
					_reader(data);
				return true;
			}
			for (int i = 0; i < data.Length; i++)
				data[i] = _data[(offsetSamples * channels + i) % _data.Length];
			return true;
		}
	}

	// The microphone is a device: it plays Microphone.input (mono, at the rate asked for) into the
	// looping clip at real-time pace, with silence after the array's end. No input, no device.
	public static class Microphone
	{
		public static float[] input;
		public static bool busy; // the device is held elsewhere: Start fails

		const string kDevice = "Stand-in microphone";
		static float[] _playing;
		static AudioClip _clip;
		static Stopwatch _clock;
		static long _written;

		public static string[] devices { get { return input == null ? new string[0] : new[] { kDevice }; } }

		public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
		{
			// A null or empty name fails here, where Unity opens the default microphone.
			if (input == null || busy || deviceName != kDevice)
				return null;
			_playing = input;
			_clip = AudioClip.Create(deviceName, lengthSec * frequency, 1, frequency, false, false, null, null);
			_written = 0;
			_clock = Stopwatch.StartNew();
			return _clip;
		}

		public static void End(string deviceName)
		{
			_clip = null;
		}

		public static bool IsRecording(string deviceName)
		{
			return _clip != null && deviceName == kDevice;
		}

		public static int GetPosition(string deviceName)
		{
			if (!IsRecording(deviceName))
				return 0;
			long now = (long)(_clock.Elapsed.TotalSeconds * _clip.frequency);
			// The loop argument is ignored: writing always wraps round the clip, where Unity stops
			// at the clip's end when loop is false.
			for (; _written < now; _written++)
				_clip._data[_written % _clip._data.Length] = _written < _playing.Length ? _playing[_written] : 0f;
			return (int)(_written % _clip._data.Length);
		}
	}
}
