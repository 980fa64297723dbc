using System;
using System.Collections.Generic;
using KRPC.Utils;

namespace KRPC {
  internal sealed class CallWait {
    internal const int WindowSize = 16;
    static readonly long priorTicks = StopwatchExtensions.MicrosecondsToTicks (1000);
    static readonly long marginTicks = StopwatchExtensions.MicrosecondsToTicks (100);
    readonly long[] window = new long[WindowSize];
    int count;
    int next;
    long sent;
    bool decided;
    long deadline;

    /// <summary> Marks the response just sent. </summary>
    public void ResponseSent (long now)
    {
      sent = now;
      decided = false;
      deadline = 0;
    }

    /// <summary> Records the turn-around from the last response to the request that arrived. </summary>
    public void RequestArrived (long arrived)
    {
      if (sent == 0)
        return;
      if (arrived >= sent) {
        window [next] = arrived - sent;
        next = (next + 1) % WindowSize;
        if (count < WindowSize)
          count++;
      }
      sent = 0;
      decided = false;
      deadline = 0;
    }

    /// <summary>
    /// Appends the recorded turn-around times, in ticks.
    /// </summary>
    public void CopyTurnarounds (List<long> list)
    {
      // After wrapping, order is by slot, not arrival.
      for (var i = 0; i < count; i++)
        list.Add (window [i]);
    }

    /// <summary>
    /// The tick at which the reply must be sent, or zero if it is due now.
    /// </summary>
    public long Deadline (long now, long budget, long maxCallWait, out bool limited)
    {
      limited = false;
      if (sent == 0)
        return 0;
      // Decided once per response, so limited is only reported on the deciding call.
      if (!decided) {
        decided = true;
        var elapsed = now - sent;
        var wait = Wait (elapsed, Math.Min (budget, maxCallWait), maxCallWait);
        deadline = wait > 0 ? now + wait : 0;
        limited = wait == 0 && budget < maxCallWait && Wait (elapsed, maxCallWait, maxCallWait) > 0;
      }
      return deadline > now ? deadline : 0;
    }

    /// <summary>
    /// How much longer a reply may wait, or zero if it should not wait.
    /// </summary>
    long Wait (long elapsed, long limit, long maxCallWait)
    {
      if (limit <= 0)
        return 0;
      var pending = 0;
      var due = 0;
      long projected = 0, latest = 0;
      var n = count > 0 ? count : 1;
      for (var i = 0; i < n; i++) {
        // With no samples yet, the prior stands in as the one gap.
        var gap = (count > 0 ? window [i] : priorTicks) - elapsed;
        if (gap <= 0)
          continue;
        pending++;
        if (gap > limit)
          continue;
        due++;
        projected += gap;
        latest = Math.Max (latest, gap);
      }
      if (due == 0)
        return 0;
      // Pad the longest due gap by a quarter plus margin, at least the prior, capped by limit; a
      // 400-tick gap gives 500 ticks plus margin.
      var remaining = Math.Min (limit, Math.Max (priorTicks, latest + latest / 4 + marginTicks));
      var total = projected + (pending - due) * remaining;
      // Wait only if the due gaps plus each pending gap beyond the limit, charged the full wait,
      // average at most maxCallWait per due gap.
      return total <= due * maxCallWait ? remaining : 0;
    }
  }
}
