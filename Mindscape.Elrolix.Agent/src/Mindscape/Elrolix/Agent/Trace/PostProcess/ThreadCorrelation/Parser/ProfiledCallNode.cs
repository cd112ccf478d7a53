using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser
{
    /// <summary>
    /// Represents a node in a tree structure and its associated trace event.
    /// </summary>
    public class ProfiledCallNode
    {
        /// <summary>
        /// Caches the classification worked out by CallType; Unknown means it has not been resolved
        /// yet, or that no known call subtype matched, in which case it is tried again on each
        /// read.
        /// </summary>
        private ProfiledCallType _callType;
        /// <summary>
        /// Built lazily from Frame on the first read of Children and never rebuilt afterwards, so
        /// frames attached later do not show up here.
        /// </summary>
        private List<ProfiledCallNode> _children;

        /// <summary>
        /// Initializes a new instance of the ProfiledCallNode class.
        /// </summary>
        public ProfiledCallNode(ITraceDetails trace, ProfiledCall call)
        {
            this.OwningTrace = trace;
            this.Call = call;
        }

        public ITraceDetails OwningTrace { get; }

        public ProfiledCall Call { get; }

        internal ParsedFrame Frame { get; set; }

        /// <summary>
        /// Gets the timestamp of the trace event.
        /// </summary>
        public long Timestamp
        {
            get { return Call.Timestamp; }
        }

        /// <summary>
        /// Gets the call associated with the node.
        /// </summary>
        public ProfiledMethodCall MethodCall
        {
            get { return Call as ProfiledMethodCall; }
        }

        public ProfiledQueryCall QueryCall
        {
            get { return Call as ProfiledQueryCall; }
        }

        public ProfiledExternalCall ExternalCall
        {
            get { return Call as ProfiledExternalCall; }
        }

        public ProfiledExceptionCall ExceptionCall
        {
            get { return Call as ProfiledExceptionCall; }
        }

        public ProfiledThreadCall ThreadCall
        {
            get { return Call as ProfiledThreadCall; }
        }

        public ProfiledMethodInfo MethodInfo { get; set; }

        /// <summary>
        /// Gets the call type of the call associated with the node.
        /// </summary>
        public ProfiledCallType CallType
        {
            get
            {
                // The checks run in a fixed order and the first subtype that matches wins. A call
                // that matches none of them stays Unknown and is re-tested on every read.
                if (_callType == ProfiledCallType.Unknown)
                {
                    if (this.MethodCall != null)
                    {
                        _callType = ProfiledCallType.Method;
                    }

                    else if (this.QueryCall != null)
                    {
                        _callType = ProfiledCallType.Query;
                    }

                    else if (this.ExternalCall != null)
                    {
                        _callType = ProfiledCallType.External;
                    }

                    else if (this.ExceptionCall != null)
                    {
                        _callType = ProfiledCallType.Exception;
                    }

                    else if (this.ThreadCall != null)
                    {
                        _callType = ProfiledCallType.Thread;
                    }
                }

                return _callType;
            }
        }

        /// <summary>
        /// Gets the direct child nodes of this node.
        /// </summary>
        public List<ProfiledCallNode> Children
        {
            get
            {
                if (_children != null)
                {
                    return _children;
                }

                // Once this list has been created it is cached. If Frame is still null at this
                // point, the node keeps an empty list for good, even if a frame is assigned later.
                _children = new List<ProfiledCallNode>();

                if (this.Frame != null)
                {
                    for (int a = 0; a < this.Frame.ChildCount; a++)
                    {
                        // Each child's Node is taken as it stands, so a child frame without a node
                        // adds a null entry to the list.
                        _children.Add(this.Frame.GetChild(a).Node);
                    }
                }

                return _children;
            }
        }
    }
}
