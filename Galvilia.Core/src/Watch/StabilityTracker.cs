/*
 * Decides when newly written files are finished by comparing snapshots that the caller supplies on
 * each call. Add records a path with its starting size, modification time and first-seen time.
 * Each Tick samples every tracked path and sorts it into one of four outcomes: ready, timed out,
 * vanished or still pending. Entries keep their stable-tick counters between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Galvilia.Core.Watch;

/// <summary>某个待判定路径此刻的快照：大小、最后修改时间、是否仍被写入方持有。</summary>
public readonly record struct FileSample(long Size, DateTime Modified, bool LockedByWriter);

/// <summary>
/// 一次新写入是否"写完"的判定：
///   1. 此刻没有写入方持有它 —— 写入方还开着句柄或锁就不放行；
///   2. 文件大小与最后修改时间连续 N 次采样（默认 8 次）保持不变。
/// 采样返回 null（文件消失或读不了）即清出跟踪；跟踪超过超时时长（默认 30 分钟）仍未放行则判为超时。
/// 内部状态无锁，只应由单一线程调用。
/// 这里只管判定与计时，不碰真实文件系统 —— 快照靠注入 <see cref="FileSample"/>。
/// </summary>
public sealed class StabilityTracker
{
    public const int DefaultRequiredStableTicks = 8;
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(30);

    private readonly int requiredTicks;
    private readonly TimeSpan timeout;
    /// <summary>
    /// Keys compare case-insensitively, so "A.txt" and "a.txt" share one entry.
    /// </summary>
    private readonly Dictionary<string, Entry> pending = new(StringComparer.OrdinalIgnoreCase);

    public StabilityTracker(int requiredStableTicks = DefaultRequiredStableTicks, TimeSpan? timeout = null)
    {
        // A zero or negative count becomes 1, so a file always needs at least one stable tick.
        requiredTicks = Math.Max(1, requiredStableTicks);
        this.timeout = timeout ?? DefaultTimeout;
    }

    public int Count => pending.Count;

    public bool Contains(string path) => pending.ContainsKey(path);

    public void Clear() => pending.Clear();

    /// <summary>开始跟踪一个新落盘文件；已在跟踪中则忽略（保留原有计时）。</summary>
    public void Add(string path, long size, DateTime modified, DateTime now)
    {
        if (pending.ContainsKey(path))
        {
            return;
        }
        // The first tick compares against these values rather than against a prior sample.
        pending[path] = new Entry { Size = size, Modified = modified, FirstSeen = now };
    }

    /// <summary>
    /// 走一轮稳定性采样。<paramref name="sample"/> 对每个待判定路径给出当前快照；
    /// 返回 null 表示文件已消失或读不了（立即清出跟踪）。
    /// 参数化以便测试注入，不碰真实文件系统。
    /// </summary>
    public TickResult Tick(Func<string, FileSample?> sample, DateTime now)
    {
        List<(string Path, long Size, DateTime Modified)> ready = [];
        List<string> timedOut = [];
        List<string> vanished = [];

        // 快照一份再遍历：判定过程可能从 pending 里移除条目
        foreach (var (path, entry) in pending.ToList())
        {
            var s = sample(path);
            if (s is null)
            {
                pending.Remove(path);
                vanished.Add(path);
                continue;
            }
            var snapshot = s.Value;
            // A locked sample, or any change in size or time, fails this test and goes to the
            // reset branch. For example, with 8 required ticks, an unlocked file that matches its
            // Add values on 8 consecutive ticks is released on the eighth.
            if (snapshot.Size == entry.Size && snapshot.Modified == entry.Modified && !snapshot.LockedByWriter)
            {
                entry.StableTicks++;
                if (entry.StableTicks >= requiredTicks)
                {
                    pending.Remove(path);
                    ready.Add((path, snapshot.Size, snapshot.Modified));
                    continue;
                }
            }
            else
            {
                // The new values become the baseline, and the count restarts from zero.
                entry.Size = snapshot.Size;
                entry.Modified = snapshot.Modified;
                entry.StableTicks = 0;
            }

            // Only entries not released this tick reach this check. The comparison is strict, so
            // an elapsed time exactly equal to the timeout still stays pending.
            if (now - entry.FirstSeen > timeout)
            {
                pending.Remove(path);
                timedOut.Add(path);
            }
        }

        // Each path lands in at most one of the three lists per call.
        return new TickResult(ready, timedOut, vanished);
    }

    private sealed class Entry
    {
        public long Size;
        public DateTime Modified;
        public int StableTicks;
        public DateTime FirstSeen;
    }

    public sealed record TickResult(
        IReadOnlyList<(string Path, long Size, DateTime Modified)> Ready,
        IReadOnlyList<string> TimedOut,
        IReadOnlyList<string> Vanished);
}
