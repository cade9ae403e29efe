/*
 * Tracks the last seen ready and total mail counts, with -1 meaning nothing observed yet, to
 * decide when an arrival notice shows; Dispatch hides it until a later observation shows growth.
 */
namespace BeltaRa;

internal sealed class MailPresence
{
    internal int Ready { get; private set; } = -1;
    internal int Count { get; private set; } = -1;
    internal bool Waiting { get; private set; }
    internal bool ArrivalPending { get; private set; }
    internal bool ShouldShow => Ready > 0 && !Waiting;

    internal bool Observe(int ready, int count)
    {
        // Growth means more ready, or fewer pending: ready 1 of 3 then 1 of 2 counts. The first
        // observation never does.
        bool growth = Ready >= 0 && (ready > Ready || count - ready < Count - Ready);
        if (ready == 0) ArrivalPending = false;
        else if (growth) { Waiting = false; ArrivalPending = true; }
        bool changed = ready != Ready || count != Count;
        Ready = ready; Count = count;
        return changed;
    }

    internal void Dispatch()
    {
        Waiting = true; ArrivalPending = false;
    }

    internal void MarkShown() => ArrivalPending = false;
    internal void Reset() { Ready = Count = -1; Waiting = ArrivalPending = false; }
}
