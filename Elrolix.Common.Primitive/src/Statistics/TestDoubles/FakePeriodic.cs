/*
 * IPeriodic implementation whose Period is set through the constructor or the property.
 */
using System;
using Elrolix.Common.Primitive.Statistics.Interfaces;

namespace Elrolix.Common.Primitive.Statistics.TestDoubles;

public class FakePeriodic : IPeriodic
{
    public FakePeriodic() { }
    public FakePeriodic(DateTime period)
    {
        Period = period;
    }
    public DateTime Period { get; set; }
}
