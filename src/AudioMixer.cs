/*
 * Mixes fire-and-forget clips on one background thread and streams them to the default waveOut
 * device. Play queues a Voice under gate and starts Run if no thread exists. Run primes four
 * buffers, then polls their done flags and refills each through Mix, which sums and advances
 * voices under the same lock. After about two seconds of silence Run closes the device and frees
 * its memory.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace MakerFriends
{
	// One mixer thread. Voices (one-shot clips) are summed into 16-bit PCM and written to the
	// waveOut kernel buffer - that buffer keeps playing across animation frames and device hiccups,
	// instead of one synchronous PlaySync per sound which both stalls the speaker thread and
	// cuts off the sound that was playing.
	sealed class AudioMixer : IDisposable
	{
		/// <summary>
		/// Each buffer holds 1024 mono frames, about 23.2 ms at 44100 Hz, so four queued buffers
		/// give roughly 93 ms of lead.
		/// </summary>
		const int Rate = 44100, Frames = 1024, Buffers = 4;
		const uint WHDR_DONE = 1;
		/// <summary>
		/// These match the native WAVEHDR layout: data pointer, length, recorded count, a
		/// pointer-sized user field, then flags. Flags therefore sit at 2P+8, and the whole header
		/// is 48 bytes on 64-bit and 32 on 32-bit.
		/// </summary>
		static readonly int P = IntPtr.Size, HdrSize = 4 * IntPtr.Size + 16, FlagsOffset = 2 * IntPtr.Size + 8;

		[StructLayout(LayoutKind.Sequential)]
		struct WAVEFORMATEX
		{
			public ushort wFormatTag, nChannels;
			public uint nSamplesPerSec, nAvgBytesPerSec;
			public ushort nBlockAlign, wBitsPerSample, cbSize;
		}

		[DllImport("winmm.dll")] static extern int waveOutOpen(out IntPtr h, uint dev, ref WAVEFORMATEX fmt, IntPtr cb, IntPtr inst, uint flags);
		[DllImport("winmm.dll")] static extern int waveOutPrepareHeader(IntPtr h, IntPtr hdr, int size);
		[DllImport("winmm.dll")] static extern int waveOutUnprepareHeader(IntPtr h, IntPtr hdr, int size);
		[DllImport("winmm.dll")] static extern int waveOutWrite(IntPtr h, IntPtr hdr, int size);
		[DllImport("winmm.dll")] static extern int waveOutReset(IntPtr h);
		[DllImport("winmm.dll")] static extern int waveOutClose(IntPtr h);

		sealed class Voice { public float[] Data; public int Pos; public float Gain; }

		readonly object gate = new object();
		readonly List<Voice> voices = new List<Voice>();
		Thread thread;
		volatile bool disposed;
		public float Volume = 0.8f;

		// fire-and-forget; the oldest voice is dropped when too many overlap
		public void Play(float[] samples, float gain = 1f)
		{
			if (samples == null || samples.Length == 0 || disposed) return;
			lock (gate)
			{
				// Overlap is capped at eight voices, and index 0 is the oldest because voices are
				// appended.
				if (voices.Count >= 8) voices.RemoveAt(0);
				voices.Add(new Voice { Data = samples, Gain = gain });
				if (thread == null)
				{
					thread = new Thread(Run); thread.IsBackground = true; thread.Name = "audio"; thread.Start();
				}
			}
		}

		// Sum the active voices for one buffer; .Data/.Pos are touched under gate.
		void Mix(short[] outBuf)
		{
			float[] acc = new float[outBuf.Length];
			lock (gate)
			{
				// Walks backwards so RemoveAt on a finished voice does not skip the next one.
				for (int v = voices.Count - 1; v >= 0; v--)
				{
					Voice vc = voices[v];
					int n = Math.Min(acc.Length, vc.Data.Length - vc.Pos);
					for (int i = 0; i < n; i++) acc[i] += vc.Data[vc.Pos + i] * vc.Gain;
					vc.Pos += n;
					if (vc.Pos >= vc.Data.Length) voices.RemoveAt(v);
				}
			}
			float vol = Volume;
			for (int i = 0; i < acc.Length; i++)
			{
				float s = acc[i] * vol;
				// Clamps before scaling to 32000; e.g. two full-scale voices at volume 0.8 sum to
				// 1.6, clamp to 1 and write 32000.
				if (s > 1f) s = 1f; else if (s < -1f) s = -1f;
				outBuf[i] = (short)(s * 32000f);
			}
		}

		// Keeps the device fed until about two seconds of silence, then closes it;
		// a voice queued meanwhile starts a fresh thread.
		void Run()
		{
			var fmt = new WAVEFORMATEX { wFormatTag = 1, nChannels = 1, nSamplesPerSec = Rate, wBitsPerSample = 16, nBlockAlign = 2, nAvgBytesPerSec = Rate * 2 };
			IntPtr dev = IntPtr.Zero;
			IntPtr[] hdrs = new IntPtr[Buffers];
			IntPtr[] bufs = new IntPtr[Buffers];
			try
			{
				// uint.MaxValue is WAVE_MAPPER, and flags 0 means no callback, so completion is
				// found by polling WHDR_DONE. The queue is cleared on failure so the finally block
				// does not start another thread for pending voices.
				if (waveOutOpen(out dev, uint.MaxValue, ref fmt, IntPtr.Zero, IntPtr.Zero, 0) != 0)
				{
					lock (gate) voices.Clear();
					return;
				}
				short[] pcm = new short[Frames];
				for (int b = 0; b < Buffers; b++)
				{
					bufs[b] = Marshal.AllocHGlobal(Frames * 2);
					hdrs[b] = Marshal.AllocHGlobal(HdrSize);
					for (int k = 0; k < HdrSize; k++) Marshal.WriteByte(hdrs[b], k, 0);
					Marshal.WriteIntPtr(hdrs[b], 0, bufs[b]);
					Marshal.WriteInt32(hdrs[b], P, Frames * 2);
					waveOutPrepareHeader(dev, hdrs[b], HdrSize);
					Mix(pcm);
					Marshal.Copy(pcm, 0, bufs[b], Frames);
					waveOutWrite(dev, hdrs[b], HdrSize);
				}
				int idle = 0;
				while (!disposed)
				{
					bool wrote = false;
					for (int b = 0; b < Buffers; b++)
					{
						uint flags = (uint)Marshal.ReadInt32(hdrs[b], FlagsOffset);
						if ((flags & WHDR_DONE) == 0) continue;
						bool busy;
						lock (gate) busy = voices.Count > 0;
						// idle counts refills with no active voices; 86 refills of about 23.2 ms
						// make roughly two seconds.
						idle = busy ? 0 : idle + 1;
						Mix(pcm);
						Marshal.Copy(pcm, 0, bufs[b], Frames);
						// The done bit is cleared before resubmitting so the next poll does not
						// refill this buffer while it is still playing.
						Marshal.WriteInt32(hdrs[b], FlagsOffset, (int)(flags & ~WHDR_DONE));
						waveOutWrite(dev, hdrs[b], HdrSize);
						wrote = true;
					}
					if (idle > 86) break;
					if (!wrote) Thread.Sleep(4);
				}
			}
			catch { }
			finally
			{
				if (dev != IntPtr.Zero)
				{
					waveOutReset(dev);
					for (int b = 0; b < Buffers; b++)
						if (hdrs[b] != IntPtr.Zero) waveOutUnprepareHeader(dev, hdrs[b], HdrSize);
					waveOutClose(dev);
				}
				for (int b = 0; b < Buffers; b++)
				{
					if (hdrs[b] != IntPtr.Zero) Marshal.FreeHGlobal(hdrs[b]);
					if (bufs[b] != IntPtr.Zero) Marshal.FreeHGlobal(bufs[b]);
				}
				lock (gate)
				{
					thread = null;
					// Play skips starting a thread while this one still exists, so a voice queued
					// during shutdown is picked up here.
					if (voices.Count > 0 && !disposed)
					{
						thread = new Thread(Run); thread.IsBackground = true; thread.Name = "audio"; thread.Start();
					}
				}
			}
		}

		public void Dispose()
		{
			disposed = true;
		}
	}
}
