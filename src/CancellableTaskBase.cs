using System.Threading;

namespace IcedTasks
{
    public static class CancellableTaskBase
    {
        /// <summary>
        /// The state that a merge machine carries through its run: the token it checks, the
        /// result it produces and the method builder that completes its task.
        /// </summary>
        public struct CancellableTaskBaseStateMachineData<TResult, TBuilder>
        {
            public CancellationToken CancellationToken;

            public TResult Result;

            public TBuilder MethodBuilder;
        }
    }
}
