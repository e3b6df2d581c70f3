using System;
using System.Collections.Generic;
using System.Threading;

namespace IsoDungeons.Launcher;

/// <summary>How a byte count reads on a console's line.</summary>
internal static class Sizes
{
    /// <summary>
    /// Below 1 MiB, whole kB: 1536 bytes reads "2 kB". 3221225472 bytes reads "3.0 GB".
    /// </summary>
    public static string Text(long bytes) => bytes < 1L << 30
        ? bytes < 1 << 20 ? $"{bytes / 1024.0:0} kB" : $"{bytes / 1048576.0:0.0} MB" : $"{bytes / 1073741824.0:0.0} GB";
}

/// <summary>A console progress line, updated from the download's own threads: redrawn in place twice a second on a console, and printed as a new line every ten seconds when the output is redirected. <c>show: false</c> counts without printing anything.</summary>
internal sealed class Progress : IDisposable
{
    private readonly string label;
    private readonly long total;
    private readonly Timer? timer;
    private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// Seeded with (0, 0), so the first rate covers everything since the start.
    /// </summary>
    private readonly Queue<(double Seconds, long Done)> recent = new([(0, 0)]);
    private long done;
    private int shown;

    public Progress(string label, long total, bool show = true)
    {
        this.label = label;
        this.total = total;
        if (show)
        {
            TimeSpan again = Console.IsOutputRedirected ? TimeSpan.FromSeconds(10) : TimeSpan.FromMilliseconds(500);
            timer = new Timer(_ => Print(), null, again, again);
        }
    }

    /// <summary>The lock the progress lines and <see cref="Note"/> write under.</summary>
    public static readonly object ConsoleLock = new();

    /// <summary>
    /// Interlocked, because downloads add from several threads while the timer reads.
    /// </summary>
    public void Add(long bytes) => Interlocked.Add(ref done, bytes);

    /// <summary>Writes a message where the readout would have been, then lets the readout come back where it was.</summary>
    public void Note(string message)
    {
        lock (ConsoleLock)
        {
            // Unlike the readout above, a message ends what was on the line for good.
            Console.WriteLine(Console.IsOutputRedirected ? message : Over(message));
            // Resetting shown means the next readout has nothing left to pad over.
            shown = 0;
        }
    }

    public void Dispose()
    {
        if (timer is null)
            return;
        timer.Dispose();
        // A last print shows the final count; the newline then leaves that readout on its own
        // line.
        Print();
        if (!Console.IsOutputRedirected)
            Console.WriteLine();
    }

    /// <summary>Draws a line over whatever was last shown and notes how long it will stay, <c>shown</c>.</summary>
    private string Over(string line)
    {
        // Padding blanks out what a longer earlier line left behind: after 40 characters, a
        // 35-character line gets 5 spaces.
        string drawn = "\r" + line.PadRight(shown);
        shown = line.Length;
        return drawn;
    }

    /// <summary>The rate comes from roughly the last five seconds. The lock is shared with <see cref="Note"/>: a timer print cut short mid-line would tear a note apart.</summary>
    private void Print()
    {
        lock (ConsoleLock)
        {
            long now = Interlocked.Read(ref done);
            double seconds = clock.Elapsed.TotalSeconds;
            recent.Enqueue((seconds, now));
            // At least two samples always stay, so a stalled timer still yields a rate.
            while (recent.Count > 2 && seconds - recent.Peek().Seconds > 5)
                recent.Dequeue();
            (double since, long then) = recent.Peek();
            // Equal timestamps would divide by zero, so the rate is 0 then.
            double perSecond = seconds > since ? (now - then) / (seconds - since) : 0;

            // Max(total, 1) keeps an empty total from dividing by zero.
            string line = $"{label}: {Sizes.Text(now)} of {Sizes.Text(total)} ({100.0 * now / Math.Max(total, 1):0}%), {Sizes.Text((long)perSecond)}/s";
            Console.Write(Console.IsOutputRedirected ? line + "\n" : Over(line));
        }
    }
}
