/*
 * Hears music from the default audio input through waveIn on one background thread while it is
 * started. Each block of about 23 ms gives a level and an onset strength (the rise of the log
 * level). Every fourth block the onsets of the last six seconds are autocorrelated to find the
 * beat period and combed to find its phase, and a beat clock follows them. Playing turns on only
 * after a steady level and the same period have held for a second and a half, and turns off after
 * a second of quiet or two seconds without a beat.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace MakerFriends
{
	sealed class MusicListener
	{
		/// <summary>
		/// 512 mono frames at 22050 Hz make a block of about 23.2 ms; 256 blocks of onsets cover
		/// about six seconds, and lags of 13 to 43 blocks are beats 0.3 s to 1 s apart.
		/// </summary>
		const int Rate = 22050, Frames = 512, Buffers = 8, History = 256, MinLag = 13, MaxLag = 43;
		const double Block = (double)Frames / Rate, Quiet = 0.01, MinConfidence = 0.3;
		const uint WHDR_DONE = 1;
		/// <summary>
		/// The WAVEHDR layout, as in AudioMixer; dwBytesRecorded follows the pointer and the length.
		/// </summary>
		static readonly int P = IntPtr.Size, HdrSize = 4 * IntPtr.Size + 16, FlagsOffset = 2 * IntPtr.Size + 8;

		[StructLayout(LayoutKind.Sequential)]
		struct WAVEFORMATEX
		{
			public ushort wFormatTag, nChannels;
			public uint nSamplesPerSec, nAvgBytesPerSec;
			public ushort nBlockAlign, wBitsPerSample, cbSize;
		}

		[DllImport("winmm.dll")] static extern int waveInOpen(out IntPtr h, uint dev, ref WAVEFORMATEX fmt, IntPtr cb, IntPtr inst, uint flags);
		[DllImport("winmm.dll")] static extern int waveInPrepareHeader(IntPtr h, IntPtr hdr, int size);
		[DllImport("winmm.dll")] static extern int waveInUnprepareHeader(IntPtr h, IntPtr hdr, int size);
		[DllImport("winmm.dll")] static extern int waveInAddBuffer(IntPtr h, IntPtr hdr, int size);
		[DllImport("winmm.dll")] static extern int waveInStart(IntPtr h);
		[DllImport("winmm.dll")] static extern int waveInReset(IntPtr h);
		[DllImport("winmm.dll")] static extern int waveInClose(IntPtr h);

		readonly object gate = new object();
		readonly Stopwatch clock = Stopwatch.StartNew();
		Thread thread;
		volatile bool stop;

		// The tracker, under gate. Times are audio seconds: blocks heard times Block.
		readonly double[] onsets = new double[History];
		long blocks;
		double lastLog, level, heardAt;
		double period, beatAt;
		int beatIndex;
		bool playing;
		/// <summary>
		/// When the level last fell quiet, when the current run of agreeing estimates began, and
		/// the last good estimate; -1 for none.
		/// </summary>
		double quietSince, steadySince, lastGood;

		public bool Playing { get { lock (gate) return playing; } }
		public int BeatIndex { get { lock (gate) return beatIndex; } }
		public double Level { get { lock (gate) return Math.Min(1, level * 3); } }

		/// <summary>
		/// How far the beat clock is into the current beat, 0 to just under 1, carried on from the
		/// last block by the wall clock.
		/// </summary>
		public double BeatPhase
		{
			get
			{
				lock (gate)
				{
					if (period <= 0) return 0;
					double t = blocks * Block + Math.Min(2 * Block, clock.Elapsed.TotalSeconds - heardAt);
					return Math.Max(0, Math.Min(0.999, (t - beatAt) / period));
				}
			}
		}

		public void Start()
		{
			if (thread != null) return;
			lock (gate)
			{
				blocks = 0; lastLog = Math.Log(1e-4); level = 0; period = 0; beatAt = 0; playing = false;
				quietSince = steadySince = lastGood = -1;
				Array.Clear(onsets, 0, History);
			}
			stop = false;
			thread = new Thread(Run); thread.IsBackground = true; thread.Name = "listen"; thread.Start();
		}

		public void Stop()
		{
			if (thread == null) return;
			stop = true;
			thread.Join(1000);
			thread = null;
			lock (gate) playing = false;
		}

		// Keeps the input device's buffers going round until Stop; each full one is heard.
		void Run()
		{
			var fmt = new WAVEFORMATEX { wFormatTag = 1, nChannels = 1, nSamplesPerSec = Rate, wBitsPerSample = 16, nBlockAlign = 2, nAvgBytesPerSec = Rate * 2 };
			IntPtr dev = IntPtr.Zero;
			IntPtr[] hdrs = new IntPtr[Buffers];
			IntPtr[] bufs = new IntPtr[Buffers];
			try
			{
				// uint.MaxValue is WAVE_MAPPER, and flags 0 means no callback: WHDR_DONE is polled.
				if (waveInOpen(out dev, uint.MaxValue, ref fmt, IntPtr.Zero, IntPtr.Zero, 0) != 0) { dev = IntPtr.Zero; return; }
				for (int b = 0; b < Buffers; b++)
				{
					bufs[b] = Marshal.AllocHGlobal(Frames * 2);
					hdrs[b] = Marshal.AllocHGlobal(HdrSize);
					for (int k = 0; k < HdrSize; k++) Marshal.WriteByte(hdrs[b], k, 0);
					Marshal.WriteIntPtr(hdrs[b], 0, bufs[b]);
					Marshal.WriteInt32(hdrs[b], P, Frames * 2);
					waveInPrepareHeader(dev, hdrs[b], HdrSize);
					waveInAddBuffer(dev, hdrs[b], HdrSize);
				}
				waveInStart(dev);
				short[] pcm = new short[Frames];
				while (!stop)
				{
					bool heard = false;
					for (int b = 0; b < Buffers; b++)
					{
						uint flags = (uint)Marshal.ReadInt32(hdrs[b], FlagsOffset);
						if ((flags & WHDR_DONE) == 0) continue;
						int n = Math.Min(Frames, Marshal.ReadInt32(hdrs[b], P + 4) / 2);
						Marshal.Copy(bufs[b], pcm, 0, n);
						if (n > 0) Hear(pcm, n);
						Marshal.WriteInt32(hdrs[b], FlagsOffset, (int)(flags & ~WHDR_DONE));
						waveInAddBuffer(dev, hdrs[b], HdrSize);
						heard = true;
					}
					if (!heard) Thread.Sleep(5);
				}
			}
			catch { }
			finally
			{
				if (dev != IntPtr.Zero)
				{
					waveInReset(dev);
					for (int b = 0; b < Buffers; b++)
						if (hdrs[b] != IntPtr.Zero) waveInUnprepareHeader(dev, hdrs[b], HdrSize);
					waveInClose(dev);
				}
				for (int b = 0; b < Buffers; b++)
				{
					if (hdrs[b] != IntPtr.Zero) Marshal.FreeHGlobal(hdrs[b]);
					if (bufs[b] != IntPtr.Zero) Marshal.FreeHGlobal(bufs[b]);
				}
			}
		}

		// One block of 16-bit samples.
		internal void Hear(short[] pcm, int n)
		{
			double sum = 0;
			for (int i = 0; i < n; i++) sum += (double)pcm[i] * pcm[i];
			double rms = Math.Sqrt(sum / n) / 32768;
			lock (gate)
			{
				// The level rises at once and falls by a tenth a block, so the gaps between beats
				// don't count as quiet.
				level = rms > level ? rms : level * 0.9 + rms * 0.1;
				double lg = Math.Log(rms + 1e-4);
				onsets[blocks % History] = Math.Max(0, lg - lastLog);
				lastLog = lg;
				blocks++;
				heardAt = clock.Elapsed.TotalSeconds;
				double t = blocks * Block;
				if (level >= Quiet) quietSince = -1;
				else if (quietSince < 0) quietSince = t;
				if (blocks % 4 == 0 && blocks >= 96) Estimate(t);
				if (period > 0)
					while (t >= beatAt + period) { beatAt += period; beatIndex++; }
				if (quietSince >= 0 && t - quietSince >= 1.0) { playing = false; steadySince = -1; }
				else if (lastGood < 0 || t - lastGood >= 2.0) playing = false;
				else if (steadySince >= 0 && t - steadySince >= 1.5) playing = true;
			}
		}

		// Finds the beat in the onsets heard so far and steers the beat clock toward it.
		void Estimate(double t)
		{
			int n = (int)Math.Min(blocks, History);
			double[] raw = new double[n], o = new double[n];
			double mean = 0;
			for (int i = 0; i < n; i++) raw[i] = onsets[(blocks - n + i) % History];
			// Each onset is spread over its neighbours, so that a beat that falls between blocks
			// still scores at the lags on either side of it.
			for (int i = 0; i < n; i++) { o[i] = raw[i] + 0.5 * ((i > 0 ? raw[i - 1] : 0) + (i < n - 1 ? raw[i + 1] : 0)); mean += o[i] / n; }
			double ac0 = 0;
			for (int i = 0; i < n; i++) { o[i] -= mean; ac0 += o[i] * o[i]; }
			if (ac0 < 1e-9 || quietSince >= 0) return;
			// Autocorrelation per lag, normalised so that a perfectly periodic train scores 1.
			double[] r = new double[MaxLag + 2];
			for (int lag = MinLag - 1; lag <= MaxLag + 1; lag++)
			{
				double s = 0;
				for (int i = lag; i < n; i++) s += o[i] * o[i - lag];
				r[lag] = s / (n - lag) / (ac0 / n);
			}
			int best = MinLag;
			for (int lag = MinLag; lag <= MaxLag; lag++) if (r[lag] > r[best]) best = lag;
			if (r[best] < MinConfidence) return;
			// Two beats score about as well as one; the shorter lag is the beat when it nearly does.
			int h = Math.Max(MinLag, (best + 1) / 2 - 1);
			for (int lag = h + 1; lag <= (best + 1) / 2 + 1; lag++) if (r[lag] > r[h]) h = lag;
			if (h < best && r[h] >= 0.8 * r[best]) best = h;
			// A parabola through the peak and its neighbours places the period between blocks.
			double den = r[best - 1] - 2 * r[best] + r[best + 1];
			double lagF = best + (den < 0 ? Math.Max(-0.5, Math.Min(0.5, 0.5 * (r[best - 1] - r[best + 1]) / den)) : 0);
			double per = lagF * Block;
			// The phase: the offset back from now whose comb of beats collects the most onset.
			int phase = 0; double top = double.MinValue;
			for (int f = 0; f < best; f++)
			{
				double s = 0;
				for (double i = n - 1 - f; i >= 0; i -= lagF) s += o[(int)Math.Round(i)];
				if (s > top) { top = s; phase = f; }
			}
			double heardBeat = t - (phase + 0.5) * Block;
			if (period > 0 && Math.Abs(per - period) < 0.06 * period)
			{
				period = period * 0.8 + per * 0.2;
				// The clock moves half of the way toward the beat it heard, by less than a beat.
				double e = heardBeat - beatAt;
				e -= Math.Round(e / period) * period;
				beatAt += e * 0.5;
				if (steadySince < 0) steadySince = t;
			}
			else
			{
				period = per;
				beatAt = heardBeat;
				steadySince = -1;
			}
			lastGood = t;
		}
	}
}
