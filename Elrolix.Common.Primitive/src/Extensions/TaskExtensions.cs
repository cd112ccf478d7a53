using System;
using System.Threading.Tasks;

namespace Elrolix.Common.Primitive.Extensions
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Blocks the State thread until the task has been completed.
        /// </summary>
        /// <remarks>
        /// Pretty much only to be used as part of porting old code - and even then do it one layer at a time
        /// Only really acceptable when the caller does not care about the result e.g. an E-mail notification
        /// </remarks>
        /// <param name="task">The task that we're waiting for</param>
        [Obsolete("Should only be used when porting code - the entire chain should be made async/await")]
        public static void Wait(this Task task)
        {
            // GetAwaiter().GetResult() rethrows the original exception rather than an
            // AggregateException; blocking can deadlock under a single-threaded synchronization
            // context.
            if (task is null)
                throw new ArgumentNullException(nameof(task));
            // ReSharper disable once MethodHasAsyncOverload
            task.GetAwaiter().GetResult();
        }

        /// <inheritdoc cref="Wait(Task)"/>
        [Obsolete("Should only be used when porting code - the entire chain should be made async/await")]
        public static void RunSync(this Task task) => Wait(task);

        /// <summary>
        /// Blocks the State thread until the task has been completed.
        /// </summary>
        /// <typeparam name="T">The type of the task's result</typeparam>
        /// <param name="task">The task that we're waiting for</param>
        /// <returns>The result of the task</returns>
        [Obsolete("Should only be used when porting code - the entire chain should be made async/await")]
        public static T GetResult<T>(this Task<T> task)
        {
            // Blocks the calling thread with the same deadlock risk and exception behaviour as
            // Wait.
            if (task is null)
                throw new ArgumentNullException(nameof(task));
            // ReSharper disable once MethodHasAsyncOverload
            return task.GetAwaiter().GetResult();
        }
    }
}
