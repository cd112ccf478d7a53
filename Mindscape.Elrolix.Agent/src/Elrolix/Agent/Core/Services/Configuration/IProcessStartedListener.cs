using System;
using System.Management;

namespace Elrolix.Agent.Core.Services.Configuration
{
    /// <summary>
    /// The argument is typed EventArgs, so implementations must cast it to EventArrivedEventArgs
    /// before reading event data.
    /// </summary>
    public interface IProcessStartedListener
    {
        /// <summary>
        /// Respond to an event arriving for a specific process instance (identified by the 
        /// sender), providing access to the event args as EventArrivedEventArgs.
        /// </summary>
        void ProcessStarted(object sender, EventArgs e);
    }
}
