/*
 * Compares FakePeriodic items by Period alone. Two nulls count as unequal, and a null item hashes
 * to 0.
 */
using System;
using System.Collections.Generic;

namespace Elrolix.Common.Primitive.Statistics.TestDoubles;

public class FakePeriodicEqualityComparer : IEqualityComparer<FakePeriodic>
{
    public bool Equals(FakePeriodic x, FakePeriodic y)
    {
        if (x != null && y != null)
        {
            if (x.Period.Equals(y.Period))
            {
                return true;
            }
        }

        return false;
    }

    public int GetHashCode(FakePeriodic obj) => obj?.Period.GetHashCode() ?? 0;
}
