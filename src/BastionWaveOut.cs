/*
 * Plays mixer output through the Windows wave-out API. The constructor opens the default device
 * for 16-bit stereo at the mixer's rate and prepares three buffers; a background thread polls them
 * and refills, converts and resubmits any buffer not yet queued or already marked done by the
 * driver. An error on that thread stops the loop and is reported through the failure callback, and
 * Dispose stops the thread before releasing the buffers and the device handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace IvoryBastion;

/// <summary>Native Windows wave-out voice output fed from a background thread.</summary>
internal sealed class BastionWaveOut : IDisposable {
	/// <summary>
	/// Each buffer holds 1024 frames × 2 channels × 2 bytes = 4096 bytes, so the two constants must
	/// change together.
	/// </summary>
	private const int Frames = 1024, BufferBytes = 4096;
	private readonly BastionPcmMixer mixer;
	private readonly Action<string> failure;
	private readonly uint headerSize = (uint)Marshal.SizeOf<Header>();
	private readonly Buffer[] buffers = new Buffer[3];
	private IntPtr device;
	private Thread thread;
	private volatile bool running;
	private bool disposed;
	private long submittedFrames;

	internal BastionWaveOut(BastionPcmMixer mixer, Action<string> failure = null) {
		this.mixer = mixer; this.failure = failure;
		try {
			Format format = new() { Tag = 1, Channels = 2, SamplesPerSecond = BastionPcmMixer.Rate, AverageBytesPerSecond = BastionPcmMixer.Rate * 4, BlockAlign = 4, BitsPerSample = 16 };
			// uint.MaxValue selects the wave mapper (the default device), and flags 0 request no
			// callback, which is why Pump polls the header flags.
			Check(waveOutOpen(out device, uint.MaxValue, ref format, IntPtr.Zero, UIntPtr.Zero, 0), "open audio device");
			for (int i = 0; i < buffers.Length; i++) {
				Buffer buffer = buffers[i] = new Buffer { Data = Marshal.AllocHGlobal(BufferBytes), Header = Marshal.AllocHGlobal((int)headerSize) };
				Marshal.StructureToPtr(new Header { Data = buffer.Data, Length = BufferBytes }, buffer.Header, false);
				Check(waveOutPrepareHeader(device, buffer.Header, headerSize), "prepare PCM buffer");
				buffer.Prepared = true;
			}
			running = true; thread = new Thread(Pump) { IsBackground = true, Name = "Bastion PCM output" };
			thread.Start();
		} catch {
			// Dispose releases any partial setup before the exception reaches the caller.
			Dispose(); throw;
		}
	}

	internal long SubmittedFrames => Interlocked.Read(ref submittedFrames);
	internal bool IsRunning => running;

	private static void Check(uint result, string action) {
		if (result != 0) throw new InvalidOperationException($"Bastion could not {action} (Windows audio result {result}).");
	}

	private void Pump() {
		float[] mix = new float[Frames * 2];
		short[] samples = new short[mix.Length];
		try {
			while (running) {
				foreach (Buffer buffer in buffers) {
					// Flag value 1 is the driver's WHDR_DONE bit; a queued buffer without it is
					// still playing and is skipped.
					if (buffer.Queued && (Marshal.PtrToStructure<Header>(buffer.Header).Flags & 1) == 0) continue;
					mixer.Render(mix, Frames);
					// Samples are clamped to ±.98 before scaling, so loud mixes clip instead of
					// wrapping around the 16-bit range.
					for (int i = 0; i < mix.Length; i++) samples[i] = (short)(Math.Max(-.98f, Math.Min(.98f, mix[i])) * short.MaxValue);
					Marshal.Copy(samples, 0, buffer.Data, samples.Length);
					Check(waveOutWrite(device, buffer.Header, headerSize), "submit PCM buffer");
					buffer.Queued = true;
					Interlocked.Add(ref submittedFrames, Frames);
				}
				Thread.Sleep(3);
			}
		} catch (Exception exception) {
			running = false;
			failure?.Invoke(exception.Message);
		}
	}

	public void Dispose() {
		if (disposed) return; disposed = true; running = false;
		// Joining is skipped when Dispose runs on the pump thread itself, which would otherwise
		// wait on itself forever.
		if (thread != null && thread != Thread.CurrentThread) thread.Join();
		// Reset returns every queued buffer to the application so the headers can be unprepared
		// and freed.
		if (device != IntPtr.Zero) waveOutReset(device);
		foreach (Buffer buffer in buffers) {
			if (buffer == null) continue;
			if (device != IntPtr.Zero && buffer.Prepared) waveOutUnprepareHeader(device, buffer.Header, headerSize);
			if (buffer.Header != IntPtr.Zero) Marshal.FreeHGlobal(buffer.Header);
			if (buffer.Data != IntPtr.Zero) Marshal.FreeHGlobal(buffer.Data);
		}
		if (device != IntPtr.Zero) { waveOutClose(device); device = IntPtr.Zero; }
	}

	private sealed class Buffer {
		internal IntPtr Data, Header;
		internal bool Prepared, Queued;
	}

	/// <summary>
	/// Pack = 2 matches the native WAVEFORMATEX layout; ExtraSize stays 0 for plain PCM.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 2)]
	private struct Format {
		internal ushort Tag, Channels;
		internal uint SamplesPerSecond, AverageBytesPerSecond;
		internal ushort BlockAlign, BitsPerSample, ExtraSize;
	}

	private struct Header {
		internal IntPtr Data;
		internal uint Length, BytesRecorded;
		internal UIntPtr User;
		internal uint Flags, Loops;
		internal IntPtr Next;
		internal UIntPtr Reserved;
	}

	[DllImport("winmm.dll")] private static extern uint waveOutOpen(out IntPtr handle, uint device, ref Format format, IntPtr callback, UIntPtr instance, uint flags);
	[DllImport("winmm.dll")] private static extern uint waveOutPrepareHeader(IntPtr handle, IntPtr header, uint size);
	[DllImport("winmm.dll")] private static extern uint waveOutUnprepareHeader(IntPtr handle, IntPtr header, uint size);
	[DllImport("winmm.dll")] private static extern uint waveOutWrite(IntPtr handle, IntPtr header, uint size);
	[DllImport("winmm.dll")] private static extern uint waveOutReset(IntPtr handle);
	[DllImport("winmm.dll")] private static extern uint waveOutClose(IntPtr handle);
}
