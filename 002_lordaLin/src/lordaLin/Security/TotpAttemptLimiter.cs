/*
 * Counts failed attempts up to a fixed maximum and reports a lock once the maximum is reached;
 * only Reset clears it.
 */
using System;

namespace lordaLin.Security
{
    public sealed class TotpAttemptLimiter
    {
        public TotpAttemptLimiter(int maxAttempts)
        {
            if (maxAttempts <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxAttempts));
            }

            MaxAttempts = maxAttempts;
        }

        public int MaxAttempts { get; }
        public int FailedAttempts { get; private set; }
        public bool IsLocked => FailedAttempts >= MaxAttempts;

        public bool RecordFailure()
        {
            // The count stops at MaxAttempts: with a maximum of 3, a fourth failure leaves it at 3
            // and returns true.
            if (FailedAttempts < MaxAttempts)
            {
                FailedAttempts++;
            }

            return IsLocked;
        }

        public void Reset()
        {
            FailedAttempts = 0;
        }
    }
}
