/*
 * Handles exception frames. When the entry after the exception in the root's execution path is a
 * CompletesTask with the same parent, that completion is removed and its children are spliced into
 * its place. Exceptions that have no parent, or that sit first or last in the path, are left as
 * they are. The exception frame itself is always returned.
 */
namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Transformers
{
    public class ExceptionCancelsTaskTransformer : ILogicalFlowTransformer
    {
        public ParsedFrame Transform(ParsedFrame frame)
        {
            if (frame == null)
            {
                throw new ArgumentNullException(nameof(frame));
            }

            if (frame.CallType != ProfiledCallType.Exception)
            {
                return frame;
            }

            if (frame.Parent == null)
            {
                return frame;
            }

            ParsedFrame root = frame.GetRoot();
            int index = root.IndexOfInExecutionPath(frame);

            if (index == 0 || index == root.ExecutionPathCount - 1)
            {
                return frame;
            }

            ParsedFrame next = root.GetExecutionPathFrame(index + 1);

            // The completion is only folded away when it is a sibling of the exception. Its
            // children take the place in the shared parent where the completion used to be.
            if (next.Action == FrameAction.CompletesTask && next.Parent == frame.Parent)
            {
                if (next.ChildCount > 0)
                {
                    int position = next.Parent.Children.IndexOf(next);
                    foreach (ParsedFrame child in next.Children)
                    {
                        child.Parent = next.Parent;
                        // The position++ keeps the children in their original order ahead of the
                        // completion. Example: completion at index 3 with two children puts them
                        // at 3 and 4; the completion moves to 5 and is then removed by reference.
                        next.Parent.Children.Insert(position++, child);
                    }
                }

                next.Parent.Children.Remove(next);
            }

            return frame;
        }
    }
}
