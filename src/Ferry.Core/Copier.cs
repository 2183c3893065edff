using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace Ferry.Core;

/// <summary>How a copy is paced and reported: a byte rate limit, a pause gate, a cancellation token and one place
/// that hears every buffer.</summary>
public sealed class CopyControl
{
    /// <summary>
    /// Null means no pause gate at all, so Pace never blocks on one.
    /// </summary>
    public ManualResetEventSlim? Go;                          // cleared while paused; the waiting costs no cpu
    /// <summary>
    /// Bytes per second; zero or less means no rate limit.
    /// </summary>
    public long Limit;
    public CancellationToken Ct = CancellationToken.None;
    public Action<long>? OnBytes;
    public bool FlushToDisk;                                  // write-through, so everything is on the target when the count drops

    private readonly System.Diagnostics.Stopwatch _watch = System.Diagnostics.Stopwatch.StartNew();
    private long _sent;

    /// <summary>One buffer is through. Say so; then, while paused, wait until the gate opens again - waiting here
    /// rather than between files, so a file of any size obeys the pause too; and while a limit is set, sleep off
    /// whatever the clock is ahead by. The count starts over every few seconds, so an unused budget cannot bank
    /// into a long burst.</summary>
    public void Pace(long bytes)
    {
        // The listener hears the buffer before any cancel or pause, so its count includes bytes
        // already written.
        OnBytes?.Invoke(bytes);
        Ct.ThrowIfCancellationRequested();

        var gate = Go;
        if (gate is not null && !gate.IsSet)
        {
            _watch.Stop();                                    // a held copy has not been sending
            gate.Wait(Ct);
            _watch.Start();
        }

        if (Limit <= 0) return;
        _sent += bytes;
        // Seconds the transfer is ahead of the limit. Example: Limit 10 MiB/s and 30 MiB sent
        // after 2 s gives 3 - 2 = 1 s to sleep.
        double ahead = _sent / (double)Limit - _watch.Elapsed.TotalSeconds;
        // Waiting on the token's handle rather than sleeping lets a cancel end the wait at once;
        // leads under 10 ms are not worth a wait.
        if (ahead > 0.01) Ct.WaitHandle.WaitOne(TimeSpan.FromSeconds(ahead));
        Ct.ThrowIfCancellationRequested();

        if (_watch.Elapsed.TotalSeconds > 5)                  // an unused budget must not bank into a burst
        {
            _watch.Restart();
            _sent = 0;
        }
    }
}

/// <summary>Copies and hashes by long path with one buffer per call: 256 KiB, or 4 MiB for files above 64 MiB.</summary>
public static class Copier
{
    private const int Small = 256 << 10;
    private const int Large = 4 << 20;
    private const uint ReadOnly = (uint)FileAttributes.ReadOnly;
    private const uint Settable = (uint)(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System | FileAttributes.Archive | FileAttributes.NotContentIndexed);

    /// <summary>Copies to a file that must not exist yet, pacing every block, and hashes the bytes written so the agreement
    /// check needs no second read. Null when it was not asked for.</summary>
    public static byte[]? CopyTo(string from, string temp, bool verify, CopyControl c)
    {
        byte[]? digest = null;
        bool made = false;
        try
        {
            // no write sharing: the source cannot be changed while it is being copied
            using var src = new FileStream(Paths.Lp(from), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 1, FileOptions.SequentialScan);
            long length = src.Length;
            // CreateNew throws when the temp file already exists, and made is still false then, so
            // the catch never deletes a file this call did not create.
            using var dst = new FileStream(Paths.Lp(temp), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.SequentialScan);
            made = true;
            if (length > 0) dst.SetLength(length);   // reserve the whole run before the first byte, so the writes follow each other
            using var hasher = verify ? IncrementalHash.CreateHash(HashAlgorithmName.SHA256) : null;
            // Files above 64 MiB get the 4 MiB buffer; everything else gets 256 KiB.
            byte[] buf = new byte[length > (64 << 20) ? Large : Small];
            long done = 0;
            while (true)
            {
                int n = src.Read(buf, 0, buf.Length);
                if (n <= 0) break;
                dst.Write(buf, 0, n);
                hasher?.AppendData(buf, 0, n);
                done += n;
                Hooks.CopyProgress?.Invoke(temp, done);
                c.Pace(n);
            }
            // Also trims the reserved length when fewer bytes came than the source first reported.
            if (done != length) dst.SetLength(done);          // the source shrank while it was being read
            // With FlushToDisk the data is pushed through to the device before the call returns.
            dst.Flush(c.FlushToDisk);
            // The digest covers exactly the bytes handed to Write, in order.
            digest = hasher?.GetHashAndReset();
        }
        catch
        {
            if (made) TryDelete(temp);                        // never leave a half-written file behind
            throw;
        }
        return digest;
    }

    /// <summary>The sha-256 of a file. When asked to read from the disk it first tries to bypass the cache; if that
    /// fails for any reason other than cancellation or the file being in use, it reads through the cache instead.</summary>
    public static byte[] HashFile(string path, CopyControl c, bool fromDisk = false)
    {
        if (fromDisk)
            try { return HashUnbuffered(path, c); }
            catch (Exception e) when (e is not OperationCanceledException && !Native.InUse(e)) { }
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var src = new FileStream(Paths.Lp(path), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 1, FileOptions.SequentialScan);
        byte[] buf = new byte[src.Length > (64 << 20) ? Large : Small];
        while (true)
        {
            int n = src.Read(buf, 0, buf.Length);
            if (n <= 0) break;
            hasher.AppendData(buf, 0, n);
            // Zero bytes: cancel and pause still apply, but the rate limit never slows hashing
            // because nothing is added to the count.
            c.Pace(0);
        }
        return hasher.GetHashAndReset();
    }

    /// <summary>Hashes a file read past the disk cache, sequentially, in aligned 4 MiB blocks.</summary>
    private static unsafe byte[] HashUnbuffered(string path, CopyControl c)
    {
        using SafeFileHandle h = File.OpenHandle(Paths.Lp(path), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, (FileOptions)0x2000_0000 | FileOptions.SequentialScan, 0);
        // Native memory so the block can be aligned; the collector does not track it, hence the
        // free in finally.
        byte* raw = (byte*)NativeMemory.AlignedAlloc((nuint)Large, 4096);
        try
        {
            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long at = 0;
            while (true)
            {
                // Reads by explicit offset, advanced by each count, so the handle keeps no
                // position of its own.
                int n = RandomAccess.Read(h, new Span<byte>(raw, Large), at);
                if (n <= 0) break;
                hasher.AppendData(new ReadOnlySpan<byte>(raw, n));
                at += n;
                if (n < Large) break;                        // short read: the end of the file
                c.Pace(0);
            }
            return hasher.GetHashAndReset();
        }
        finally { NativeMemory.AlignedFree(raw); }
    }

    /// <summary>Compares two files' bytes; null on a read error so the caller falls back to another check.</summary>
    public static bool? SameContent(string a, string b, CancellationToken ct)
    {
        try
        {
            using var fa = new FileStream(Paths.Lp(a), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 1, FileOptions.SequentialScan);
            using var fb = new FileStream(Paths.Lp(b), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 1, FileOptions.SequentialScan);
            // Different lengths are decided without reading either file.
            if (fa.Length != fb.Length) return false;
            var x = new byte[1 << 20];
            var y = new byte[1 << 20];
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // ReadAtLeast fills the buffer unless the stream ends, so both sides move in equal
                // steps; plain Read could return short counts and compare mismatched ranges.
                int n = fa.ReadAtLeast(x, x.Length, throwOnEndOfStream: false);
                int m = fb.ReadAtLeast(y, y.Length, throwOnEndOfStream: false);
                if (n != m) return false;
                // Both files ended at the same point with every block equal.
                if (n == 0) return true;
                if (!x.AsSpan(0, n).SequenceEqual(y.AsSpan(0, m))) return false;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Deletes a file if it is there, clearing its read-only bit first; errors are ignored.</summary>
    public static void TryDelete(string path)
    {
        try
        {
            string lp = Paths.Lp(path);
            // Null from Stat means nothing is there, so a missing file is a quiet no-op.
            if (Native.Stat(path) is not Native.AttrData a) return;
            // File.Delete refuses read-only files, so the bit is cleared first.
            if ((a.Attributes & ReadOnly) != 0) File.SetAttributes(lp, FileAttributes.Normal);
            File.Delete(lp);
        }
        catch { }
    }

    /// <summary>Clears the read-only bit of a file whose attributes carry it, keeping its other bits.</summary>
    public static void Unprotect(string path, uint attributes)
    {
        if ((attributes & ReadOnly) != 0)
            File.SetAttributes(Paths.Lp(path), (FileAttributes)(((attributes & ~ReadOnly) == 0 ? (uint)FileAttributes.Normal : attributes) & ~ReadOnly));
    }

    /// <summary>The attribute bits a backup copy carries over from the file it was made from - read-only, hidden, system,
    /// archive and not-indexed; Normal when none of them is set.</summary>
    public static FileAttributes Carry(uint attributes)
    {
        uint bits = attributes & Settable;
        // Bits outside the set are dropped. Example: ReadOnly|Archive|Compressed gives
        // ReadOnly|Archive.
        return bits == 0 ? FileAttributes.Normal : (FileAttributes)bits;
    }
}
