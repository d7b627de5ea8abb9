using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace IcedTasks
{
    public static partial class CancellableValueTasks
    {
        /// <summary>
        /// The state that every resumable code step of a cancellable value task reads and
        /// writes: the token it checks, the result it stores and the builder of its task.
        /// </summary>
        public struct CancellableValueTaskStateMachineData<TResult>
        {
            public CancellationToken CancellationToken;

            public TResult Result;

            public AsyncValueTaskMethodBuilder<TResult> MethodBuilder;
        }

        /// <summary>
        /// Creates the resumable code steps that await an awaiter, and runs them as a function of
        /// a token that yields a ValueTask.
        /// </summary>
        public class CancellableValueTaskBuilderBase
        {
            public ResumableCode<CancellableValueTaskStateMachineData<TResult1>, TResult1> ReturnFrom<TResult1, Awaiter>(
                FSharpFunc<Awaiter, TResult1> getResult,
                FSharpFunc<Awaiter, bool> get_IsCompleted,
                FSharpFunc<CancellationToken, Awaiter> getAwaiter)
                where Awaiter : ICriticalNotifyCompletion
            {
                var continuation = new LowPriority.ReturnContinuation<TResult1> { @this = this };
                var factory = new LowPriority.ReturnFromAwaiterFactory<TResult1, Awaiter>(getResult, get_IsCompleted, getAwaiter);
                return new ResumableCode<CancellableValueTaskStateMachineData<TResult1>, TResult1>(
                    new LowPriority.ReturnFromCode<TResult1, Awaiter>(getResult, get_IsCompleted, factory, continuation).Invoke);
            }

            public ResumableCode<CancellableValueTaskStateMachineData<TResult2>, TResult2> BindReturn<TResult1, TResult2, Awaiter>(
                FSharpFunc<Awaiter, TResult1> getResult,
                FSharpFunc<Awaiter, bool> get_IsCompleted,
                FSharpFunc<CancellationToken, Awaiter> getAwaiter,
                FSharpFunc<TResult1, TResult2> f)
                where Awaiter : ICriticalNotifyCompletion
            {
                var continuation = new LowPriority.BindReturnContinuation<TResult1, TResult2> { @this = this, f = f };
                var factory = new LowPriority.BindReturnAwaiterFactory<TResult1, Awaiter>(getResult, get_IsCompleted, getAwaiter);
                return new ResumableCode<CancellableValueTaskStateMachineData<TResult2>, TResult2>(
                    new LowPriority.BindReturnCode<TResult1, TResult2, Awaiter>(getResult, get_IsCompleted, factory, continuation).Invoke);
            }

            /// <summary>
            /// Merges a token function on the left with an awaiter on the right. The left
            /// operation starts when the result is invoked, and the pair is ordered left, then
            /// right.
            /// </summary>
            public FSharpFunc<CancellationToken, ValueTaskAwaiter<ValueTuple<TLeft, TRight>>> MergeSources<Awaiter1, TLeft, Awaiter2, TRight>(
                FSharpFunc<Awaiter1, TLeft> getResult,
                FSharpFunc<Awaiter2, TRight> getResult0,
                FSharpFunc<Awaiter1, bool> get_IsCompleted,
                FSharpFunc<Awaiter2, bool> get_IsCompleted0,
                FSharpFunc<CancellationToken, Awaiter1> left,
                Awaiter2 right)
                where Awaiter1 : ICriticalNotifyCompletion
                where Awaiter2 : ICriticalNotifyCompletion
            {
                var sm = new MergeFuncWithAwaiterCallbackMachine<Awaiter1, TLeft, Awaiter2, TRight>
                {
                    getResult = getResult,
                    getResult0 = getResult0,
                    get_IsCompleted = get_IsCompleted,
                    get_IsCompleted0 = get_IsCompleted0,
                    left = left,
                    right = right,
                };
                return new ComposeGetAwaiter<TLeft, TRight>(
                    new RunMergeMachine<Awaiter1, TLeft, Awaiter2, TRight>(sm), ValueTaskGetAwaiter<TLeft, TRight>.Instance);
            }

            /// <summary>
            /// Merges an awaiter on the left with a token function on the right, which is invoked
            /// only after the left awaiter has completed.
            /// </summary>
            public FSharpFunc<CancellationToken, ValueTaskAwaiter<ValueTuple<TLeft, TRight>>> MergeSources<Awaiter1, TLeft, Awaiter2, TRight>(
                FSharpFunc<Awaiter1, TLeft> getResult,
                FSharpFunc<Awaiter2, TRight> getResult0,
                FSharpFunc<Awaiter1, bool> get_IsCompleted,
                FSharpFunc<Awaiter2, bool> get_IsCompleted0,
                Awaiter1 left,
                FSharpFunc<CancellationToken, Awaiter2> right)
                where Awaiter1 : ICriticalNotifyCompletion
                where Awaiter2 : ICriticalNotifyCompletion
            {
                var sm = new MergeAwaiterWithFuncMachine<Awaiter1, TLeft, Awaiter2, TRight>
                {
                    getResult = getResult,
                    getResult0 = getResult0,
                    get_IsCompleted = get_IsCompleted,
                    get_IsCompleted0 = get_IsCompleted0,
                    left = left,
                    right = right,
                };
                return new ComposeGetAwaiter2<TLeft, TRight>(
                    new RunMergeAwaiterWithFuncMachine<Awaiter1, TLeft, Awaiter2, TRight>(getResult, getResult0, get_IsCompleted, get_IsCompleted0, sm),
                    ValueTaskGetAwaiter2<TLeft, TRight>.Instance);
            }

            public FSharpFunc<CancellationToken, ValueTask<TResult>> Run<TResult>(
                ResumableCode<CancellableValueTaskStateMachineData<TResult>, TResult> code)
            {
                return new RunResumableCode<TResult>(code);
            }
        }

        /// <summary>
        /// Drives resumable code that suspends by storing an awaiter in ResumptionData and the
        /// step to resume with in ResumptionFunc.
        /// </summary>
        internal sealed class CancellableValueTaskResumptionInfo<TResult> : ResumptionDynamicInfo<CancellableValueTaskStateMachineData<TResult>>
        {
            internal CancellableValueTaskResumptionInfo(ResumptionFunc<CancellableValueTaskStateMachineData<TResult>> initial)
                : base(initial)
            {
            }

            public override void MoveNext(ref ResumableStateMachine<CancellableValueTaskStateMachineData<TResult>> sm)
            {
                Exception exception = null;

                try
                {
                    ResumptionData = null;
                    if (ResumptionFunc.Invoke(ref sm))
                    {
                        sm.Data.MethodBuilder.SetResult(sm.Data.Result);
                    }
                    else
                    {
                        // The builder calls MoveNext again once the stored awaiter completes, and
                        // the resumption that the code stored then runs.
                        var awaiter = (ICriticalNotifyCompletion)ResumptionData;
                        sm.Data.MethodBuilder.AwaitUnsafeOnCompleted(ref awaiter, ref sm);
                    }
                }
                catch (Exception ex)
                {
                    exception = ex;
                }

                if (exception != null)
                {
                    sm.Data.MethodBuilder.SetException(exception);
                }
            }

            public override void SetStateMachine(ref ResumableStateMachine<CancellableValueTaskStateMachineData<TResult>> sm, IAsyncStateMachine state)
            {
                sm.Data.MethodBuilder.SetStateMachine(state);
            }
        }

        internal sealed class RunResumableCode<TResult> : FSharpFunc<CancellationToken, ValueTask<TResult>>
        {
            public ResumableCode<CancellableValueTaskStateMachineData<TResult>, TResult> code;

            internal RunResumableCode(ResumableCode<CancellableValueTaskStateMachineData<TResult>, TResult> code)
            {
                this.code = code;
            }

            public override ValueTask<TResult> Invoke(CancellationToken ct)
            {
                // A cancelled token returns a cancelled task without running the code.
                if (ct.IsCancellationRequested)
                    return ValueTask.FromCanceled<TResult>(ct);
                // Each call gets its own machine and resumption info, so that two calls never
                // share a stored resumption.
                var sm = new ResumableStateMachine<CancellableValueTaskStateMachineData<TResult>>();
                sm.Data.CancellationToken = ct;
                sm.ResumptionDynamicInfo = new CancellableValueTaskResumptionInfo<TResult>(
                    new ResumptionFunc<CancellableValueTaskStateMachineData<TResult>>(code.Invoke));
                sm.Data.MethodBuilder = AsyncValueTaskMethodBuilder<TResult>.Create();
                sm.Data.MethodBuilder.Start(ref sm);
                return sm.Data.MethodBuilder.Task;
            }
        }
    }
}
