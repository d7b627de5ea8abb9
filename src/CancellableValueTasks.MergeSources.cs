/*
 * Combines two asynchronous steps that take a CancellationToken into one ValueTask of a pair. The
 * steps run one after the other, never at once. Each Run* class is an F# function from a token to
 * a ValueTask. If the token is already cancelled, it returns a cancelled task at once. Otherwise
 * it copies its template state-machine struct, stores the token and a new
 * AsyncValueTaskMethodBuilder in the copy, and starts it. In MergeAwaiterWithFuncMachine and
 * MergeFuncWithAwaiterCallbackMachine, MoveNext awaits the left awaiter and reads its result, then
 * checks the token again, then awaits the right awaiter and sets the pair as the builder's result;
 * any exception goes to SetException. The small function classes wrap GetAwaiter, chain a
 * token-to-ValueTask function with GetAwaiter, and pair a stored left value with a right one.
 */
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace IcedTasks
{
    public static partial class CancellableValueTasks
    {
        /// <summary>
        /// F# function from a token to a ValueTask of a pair, which runs a copy of a
        /// MergeFuncWithAwaiterCallbackMachine template. Because the template is a struct, each
        /// Invoke works on its own copy, so the same function value can be invoked again and each
        /// run starts from the template's fields.
        /// </summary>
        [Serializable]
        internal sealed class RunMergeMachine<Awaiter1, TLeft, Awaiter2, TRight> : FSharpFunc<CancellationToken, ValueTask<ValueTuple<TLeft, TRight>>>
        where Awaiter1 : ICriticalNotifyCompletion
        where Awaiter2 : ICriticalNotifyCompletion
        {
            /// <summary>
            /// Template machine. Invoke only copies it and starts the copy, so this field keeps its
            /// starting ResumptionPoint and empty awaiter fields between runs.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CancellableValueTasks.MergeFuncWithAwaiterCallbackMachine<Awaiter1, TLeft, Awaiter2, TRight> sm;
            [DebuggerNonUserCode]
            internal RunMergeMachine(MergeFuncWithAwaiterCallbackMachine<Awaiter1, TLeft, Awaiter2, TRight> sm)
            {
                this.sm = sm;
            }

            public override ValueTask<ValueTuple<TLeft, TRight>> Invoke(CancellationToken ct)
            {
                // An already-cancelled token yields a cancelled ValueTask without creating a
                // builder or invoking the left function.
                if (ct.IsCancellationRequested)
                    return ValueTask.FromCanceled<ValueTuple<TLeft, TRight>>(ct);
                // Copying the struct to a local leaves this.sm untouched. Start takes the local by
                // ref, and the builder boxes that copy if it has to suspend.
                var sm = this.sm;
                sm.Data.CancellationToken = ct;
                // Each call gets a new builder, because a builder completes only one task.
                sm.Data.MethodBuilder = AsyncValueTaskMethodBuilder<ValueTuple<TLeft, TRight>>.Create();
                // Start runs MoveNext on the calling thread up to the first awaiter that is not
                // complete. If both sides are already complete, the returned task is already
                // finished.
                sm.Data.MethodBuilder.Start(ref sm);
                // The task is read after Start. It already holds the result or exception if
                // MoveNext finished, and otherwise completes when the resumed boxed copy calls
                // SetResult or SetException.
                return sm.Data.MethodBuilder.Task;
            }
        }


        /// <summary>
        /// Stateless function that maps a ValueTask of a pair to its awaiter. The static
        /// constructor creates one shared Instance for each pair of type arguments.
        /// </summary>
        [Serializable]
        internal sealed class ValueTaskGetAwaiter<TLeft, TRight> : FSharpFunc<ValueTask<ValueTuple<TLeft, TRight>>, ValueTaskAwaiter<ValueTuple<TLeft, TRight>>>
        {
            [DebuggerNonUserCode]
            internal ValueTaskGetAwaiter()
            {
            }


            public override ValueTaskAwaiter<ValueTuple<TLeft, TRight>> Invoke(ValueTask<ValueTuple<TLeft, TRight>> awaitable)
            {
                return awaitable.GetAwaiter();
            }


            internal static readonly ValueTaskGetAwaiter<TLeft, TRight> Instance;

            static ValueTaskGetAwaiter()
            {
                Instance = new ValueTaskGetAwaiter<TLeft, TRight>();
            }
        }


        /// <summary>
        /// Chains func1 then func2. This turns a function from a token to a ValueTask of a pair
        /// into a function from a token to that task's awaiter.
        /// </summary>
        [Serializable]
        internal sealed class ComposeGetAwaiter<TLeft, TRight> : FSharpFunc<CancellationToken, ValueTaskAwaiter<ValueTuple<TLeft, TRight>>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<CancellationToken, ValueTask<ValueTuple<TLeft, TRight>>> func1;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<ValueTask<ValueTuple<TLeft, TRight>>, ValueTaskAwaiter<ValueTuple<TLeft, TRight>>> func2;
            [DebuggerNonUserCode]
            internal ComposeGetAwaiter(FSharpFunc<CancellationToken, ValueTask<ValueTuple<TLeft, TRight>>> func1, FSharpFunc<ValueTask<ValueTuple<TLeft, TRight>>, ValueTaskAwaiter<ValueTuple<TLeft, TRight>>> func2)
            {
                this.func1 = func1;
                this.func2 = func2;
            }

            public override ValueTaskAwaiter<ValueTuple<TLeft, TRight>> Invoke(CancellationToken x)
            {
                // func1 is invoked with the token and its ValueTask goes straight to func2.
                // Nothing is cached, so every Invoke calls func1 again.
                return func2.Invoke(func1.Invoke(x));
            }
        }


        /// <summary>
        /// Closure that holds the left result and, given the right result, returns the pair in
        /// left, right order. For example, leftR 3 and rightR "a" give (3, "a").
        /// </summary>
        [Serializable]
        internal sealed class PairWithLeftResult<TLeft, TRight> : FSharpFunc<TRight, ValueTuple<TLeft, TRight>>
        {
            public TLeft leftR;
            [DebuggerNonUserCode]
            internal PairWithLeftResult(TLeft leftR)
            {
                this.leftR = leftR;
            }

            public override ValueTuple<TLeft, TRight> Invoke(TRight rightR)
            {
                return new ValueTuple<TLeft, TRight>(leftR, rightR);
            }
        }

        /// <summary>
        /// State machine that awaits a left awaiter that already exists, then calls right with the
        /// token to get the second awaiter, and completes with the pair. ResumptionPoint 1 means
        /// the left awaiter was pending, 2 means the right one was, and any other value is a fresh
        /// start. Whatever must survive a suspension lives in fields, because the builder resumes a
        /// boxed copy of this struct.
        /// </summary>
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal struct MergeAwaiterWithFuncMachine<Awaiter1, TLeft, Awaiter2, TRight> : IAsyncStateMachine, IResumableStateMachine<CancellableTaskBase.CancellableTaskBaseStateMachineData<ValueTuple<TLeft, TRight>, AsyncValueTaskMethodBuilder<ValueTuple<TLeft, TRight>>>>
        where Awaiter1 : ICriticalNotifyCompletion
        where Awaiter2 : ICriticalNotifyCompletion
        {
            public CancellableTaskBase.CancellableTaskBaseStateMachineData<ValueTuple<TLeft, TRight>, AsyncValueTaskMethodBuilder<ValueTuple<TLeft, TRight>>> Data;

            public int ResumptionPoint;

            /// <summary>
            /// IsCompleted and GetResult come in as functions, so the machine can use awaiter types
            /// it knows only through the generic parameters. The pair without a suffix works on
            /// Awaiter1, and the pair ending in 0 works on Awaiter2.
            /// </summary>
            public FSharpFunc<Awaiter1, TLeft> getResult;

            public FSharpFunc<Awaiter2, TRight> getResult0;

            public FSharpFunc<Awaiter1, bool> get_IsCompleted;

            public FSharpFunc<Awaiter2, bool> get_IsCompleted0;

            /// <summary>
            /// Left awaiter, which arrives already created. A run copies it into awaiter0 before
            /// testing it.
            /// </summary>
            public Awaiter1 left;

            /// <summary>
            /// Produces the right awaiter from the run's token. It is invoked only after the left
            /// result has been read.
            /// </summary>
            public FSharpFunc<CancellationToken, Awaiter2> right;

            /// <summary>
            /// Set to a PairWithLeftResult once the left result is known, so that value survives a
            /// suspension on the right awaiter.
            /// </summary>
            public FSharpFunc<TRight, ValueTuple<TLeft, TRight>> mapper;

            /// <summary>
            /// The right and left awaiters currently awaited. They are kept in fields so a resumed
            /// MoveNext calls GetResult on the same awaiter it suspended on.
            /// </summary>
            public Awaiter2 awaiter;

            public Awaiter1 awaiter0;

            public void MoveNext()
            {
                // Read once into a local. The branches test this snapshot, while the field is
                // overwritten before each suspension.
                int resumptionPoint = ResumptionPoint;
                Exception exception = null;

                try
                {
                    bool rightCompleted;
                    if (resumptionPoint != 2)
                    {
                        bool leftCompleted;
                        if (resumptionPoint == 1)
                        {
                            leftCompleted = true;
                        }
                        else
                        {
                            // Only a fresh start checks the token here. Resuming at point 1 skips
                            // the check and goes straight to GetResult.
                            Data.CancellationToken.ThrowIfCancellationRequested();
                            awaiter0 = left;
                            leftCompleted = get_IsCompleted.Invoke(awaiter0);
                            if (!leftCompleted)
                            {
                                // ResumptionPoint is set before AwaitUnsafeOnCompleted because the
                                // builder may box a copy of this struct during that call, and the
                                // copy must already record where to resume.
                                ResumptionPoint = 1;
                            }
                        }

                        if (!leftCompleted)
                        {
                            ICriticalNotifyCompletion leftNotifier = awaiter0;
                            // Passing ref this lets the builder call MoveNext on its boxed copy
                            // when the awaiter completes. Returning here leaves the task pending.
                            Data.MethodBuilder.AwaitUnsafeOnCompleted(ref leftNotifier, ref this);
                            return;
                        }

                        // GetResult also rethrows a failure of the left operation, and the catch
                        // below sends it to SetException.
                        TLeft leftResult = getResult.Invoke(awaiter0);
                        mapper = new PairWithLeftResult<TLeft, TRight>(leftResult);
                        // Second token check. If cancellation was requested while the left side
                        // was pending, the run stops before right is invoked and the left result
                        // is dropped.
                        Data.CancellationToken.ThrowIfCancellationRequested();

                        awaiter = right.Invoke(Data.CancellationToken);
                        rightCompleted = get_IsCompleted0.Invoke(awaiter);
                        if (!rightCompleted)
                        {
                            ResumptionPoint = 2;
                        }
                    }
                    else
                    {
                        // Resuming at point 2 means the right awaiter has completed. mapper and
                        // awaiter still hold their values from before the suspension.
                        rightCompleted = true;
                    }

                    if (!rightCompleted)
                    {
                        ICriticalNotifyCompletion rightNotifier = awaiter;
                        Data.MethodBuilder.AwaitUnsafeOnCompleted(ref rightNotifier, ref this);
                        return;
                    }

                    TRight rightResult = getResult0.Invoke(awaiter);
                    // For example, a left result 3 held in mapper and a right result "a" give
                    // Data.Result (3, "a").
                    Data.Result = mapper.Invoke(rightResult);

                    // Clearing these fields before SetResult drops references that the boxed
                    // machine would otherwise keep alive after completion.
                    awaiter = default(Awaiter2);
                    mapper = null;
                    awaiter0 = default(Awaiter1);
                    Data.MethodBuilder.SetResult(Data.Result);
                }
                catch (Exception ex)
                {
                    // A RuntimeWrappedException is replaced by the object it wraps, so the task
                    // faults with that inner exception rather than the wrapper.
                    exception = ex is RuntimeWrappedException wrapped ? (Exception)wrapped.WrappedException : ex;
                }

                // SetException is called after the try block, so an exception it throws goes to
                // the caller of MoveNext instead of back into the catch.
                if (exception != null)
                {
                    Data.MethodBuilder.SetException(exception);
                }
            }

            /// <summary>
            /// Passes the boxed machine on to the builder, as IAsyncStateMachine requires.
            /// </summary>
            public void SetStateMachine(IAsyncStateMachine state)
            {
                Data.MethodBuilder.SetStateMachine(state);
            }

            /// <summary>
            /// Interface views of ResumptionPoint and Data, for code that handles resumable
            /// machines through IResumableStateMachine. They read and write the same fields as
            /// direct access, and the Data setter replaces the token, builder and result together.
            /// </summary>
            int IResumableStateMachine<CancellableTaskBase.CancellableTaskBaseStateMachineData<ValueTuple<TLeft, TRight>, AsyncValueTaskMethodBuilder<ValueTuple<TLeft, TRight>>>>.ResumptionPoint
            {
                get { return ResumptionPoint; }
            }

            CancellableTaskBase.CancellableTaskBaseStateMachineData<ValueTuple<TLeft, TRight>, AsyncValueTaskMethodBuilder<ValueTuple<TLeft, TRight>>> IResumableStateMachine<CancellableTaskBase.CancellableTaskBaseStateMachineData<ValueTuple<TLeft, TRight>, AsyncValueTaskMethodBuilder<ValueTuple<TLeft, TRight>>>>.Data
            {
                get { return Data; }
                set { Data = value; }
            }
        }
        /// <summary>
        /// Starts a MergeAwaiterWithFuncMachine template the same way RunMergeMachine does. A
        /// cancelled token returns a cancelled ValueTask. Otherwise a private copy of sm gets the
        /// token and a new builder and is started.
        /// </summary>
        [Serializable]
        internal sealed class RunMergeAwaiterWithFuncMachine<Awaiter1, TLeft, Awaiter2, TRight> : FSharpFunc<CancellationToken, ValueTask<ValueTuple<TLeft, TRight>>>
        where Awaiter1 : ICriticalNotifyCompletion
        where Awaiter2 : ICriticalNotifyCompletion
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Awaiter1, TLeft> getResult;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Awaiter2, TRight> getResult0;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Awaiter1, bool> get_IsCompleted;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Awaiter2, bool> get_IsCompleted0;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CancellableValueTasks.MergeAwaiterWithFuncMachine<Awaiter1, TLeft, Awaiter2, TRight> sm;
            [DebuggerNonUserCode]
            internal RunMergeAwaiterWithFuncMachine(FSharpFunc<Awaiter1, TLeft> getResult, FSharpFunc<Awaiter2, TRight> getResult0, FSharpFunc<Awaiter1, bool> get_IsCompleted, FSharpFunc<Awaiter2, bool> get_IsCompleted0, MergeAwaiterWithFuncMachine<Awaiter1, TLeft, Awaiter2, TRight> sm)
            {
                this.getResult = getResult;
                this.getResult0 = getResult0;
                this.get_IsCompleted = get_IsCompleted;
                this.get_IsCompleted0 = get_IsCompleted0;
                this.sm = sm;
            }
            public override ValueTask<ValueTuple<TLeft, TRight>> Invoke(CancellationToken ct)
            {
                if (ct.IsCancellationRequested)
                    return ValueTask.FromCanceled<ValueTuple<TLeft, TRight>>(ct);
                // Every run starts from the left awaiter stored in the template, while right is
                // invoked afresh with each run's token.
                var sm = this.sm;
                sm.Data.CancellationToken = ct;
                sm.Data.MethodBuilder = AsyncValueTaskMethodBuilder<ValueTuple<TLeft, TRight>>.Create();
                sm.Data.MethodBuilder.Start(ref sm);
                return sm.Data.MethodBuilder.Task;
            }
        }


        /// <summary>
        /// Same as ValueTaskGetAwaiter, as a separate type with its own shared Instance created in
        /// the static constructor.
        /// </summary>
        [Serializable]
        internal sealed class ValueTaskGetAwaiter2<TLeft, TRight> : FSharpFunc<ValueTask<ValueTuple<TLeft, TRight>>, ValueTaskAwaiter<ValueTuple<TLeft, TRight>>>
        {
            [DebuggerNonUserCode]
            internal ValueTaskGetAwaiter2()
            {
            }


            public override ValueTaskAwaiter<ValueTuple<TLeft, TRight>> Invoke(ValueTask<ValueTuple<TLeft, TRight>> awaitable)
            {
                return awaitable.GetAwaiter();
            }


            internal static readonly ValueTaskGetAwaiter2<TLeft, TRight> Instance;

            static ValueTaskGetAwaiter2()
            {
                Instance = new ValueTaskGetAwaiter2<TLeft, TRight>();
            }
        }


        /// <summary>
        /// Same chaining as ComposeGetAwaiter: for the given token, func2 turns func1's ValueTask
        /// into its awaiter.
        /// </summary>
        [Serializable]
        internal sealed class ComposeGetAwaiter2<TLeft, TRight> : FSharpFunc<CancellationToken, ValueTaskAwaiter<ValueTuple<TLeft, TRight>>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<CancellationToken, ValueTask<ValueTuple<TLeft, TRight>>> func1;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<ValueTask<ValueTuple<TLeft, TRight>>, ValueTaskAwaiter<ValueTuple<TLeft, TRight>>> func2;
            [DebuggerNonUserCode]
            internal ComposeGetAwaiter2(FSharpFunc<CancellationToken, ValueTask<ValueTuple<TLeft, TRight>>> func1, FSharpFunc<ValueTask<ValueTuple<TLeft, TRight>>, ValueTaskAwaiter<ValueTuple<TLeft, TRight>>> func2)
            {
                this.func1 = func1;
                this.func2 = func2;
            }

            public override ValueTaskAwaiter<ValueTuple<TLeft, TRight>> Invoke(CancellationToken x)
            {
                return func2.Invoke(func1.Invoke(x));
            }
        }

        /// <summary>
        /// State machine with left given as a function from a token to an awaiter and right as an
        /// awaiter that already exists. Its fields match those of
        /// MergeFuncWithAwaiterCallbackMachine, minus the accessor functions.
        /// </summary>
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal struct MergeFuncWithAwaiterMachine<Awaiter1, TLeft, Awaiter2, TRight> : IAsyncStateMachine, IResumableStateMachine<CancellableTaskBase.CancellableTaskBaseStateMachineData<ValueTuple<TLeft, TRight>, AsyncValueTaskMethodBuilder<ValueTuple<TLeft, TRight>>>>
        where Awaiter1 : ICriticalNotifyCompletion
        where Awaiter2 : ICriticalNotifyCompletion
        {
            public CancellableTaskBase.CancellableTaskBaseStateMachineData<ValueTuple<TLeft, TRight>, AsyncValueTaskMethodBuilder<ValueTuple<TLeft, TRight>>> Data;

            public int ResumptionPoint;

            public FSharpFunc<CancellationToken, Awaiter1> left;

            public Awaiter2 right;

            public TLeft leftR;

            public Awaiter2 awaiter;

            public Awaiter1 awaiter0;

            public void MoveNext()
            {
                int resumptionPoint = ResumptionPoint;
                Exception exception = null;

                try
                {
                    if (resumptionPoint == 1 || resumptionPoint == 2)
                    {
                        throw new NotSupportedException("Dynamic invocation of GetResult is not supported");
                    }

                    // As in the other machines, the token is checked before left is invoked.
                    Data.CancellationToken.ThrowIfCancellationRequested();
                    awaiter0 = left.Invoke(Data.CancellationToken);
                    throw new NotSupportedException("Dynamic invocation of get_IsCompleted is not supported");
                }
                catch (Exception ex)
                {
                    // A RuntimeWrappedException is replaced by the object it wraps before
                    // SetException is called.
                    exception = ex is RuntimeWrappedException wrapped ? (Exception)wrapped.WrappedException : ex;
                }

                if (exception != null)
                {
                    Data.MethodBuilder.SetException(exception);
                }
            }

            /// <summary>
            /// Passes the boxed machine on to the builder, as IAsyncStateMachine requires.
            /// </summary>
            public void SetStateMachine(IAsyncStateMachine state)
            {
                Data.MethodBuilder.SetStateMachine(state);
            }

            int IResumableStateMachine<CancellableTaskBase.CancellableTaskBaseStateMachineData<ValueTuple<TLeft, TRight>, AsyncValueTaskMethodBuilder<ValueTuple<TLeft, TRight>>>>.ResumptionPoint
            {
                get { return ResumptionPoint; }
            }

            CancellableTaskBase.CancellableTaskBaseStateMachineData<ValueTuple<TLeft, TRight>, AsyncValueTaskMethodBuilder<ValueTuple<TLeft, TRight>>> IResumableStateMachine<CancellableTaskBase.CancellableTaskBaseStateMachineData<ValueTuple<TLeft, TRight>, AsyncValueTaskMethodBuilder<ValueTuple<TLeft, TRight>>>>.Data
            {
                get { return Data; }
                set { Data = value; }
            }
        }
        /// <summary>
        /// Starts a private copy of a MergeFuncWithAwaiterMachine template. A cancelled token
        /// returns a cancelled ValueTask; otherwise the copy gets the token and a new builder, as
        /// in RunMergeMachine.
        /// </summary>
        [Serializable]
        internal sealed class RunMergeFuncWithAwaiterMachine<Awaiter1, TLeft, Awaiter2, TRight> : FSharpFunc<CancellationToken, ValueTask<ValueTuple<TLeft, TRight>>>
        where Awaiter1 : ICriticalNotifyCompletion
        where Awaiter2 : ICriticalNotifyCompletion
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public CancellableValueTasks.MergeFuncWithAwaiterMachine<Awaiter1, TLeft, Awaiter2, TRight> sm;
            [DebuggerNonUserCode]
            internal RunMergeFuncWithAwaiterMachine(MergeFuncWithAwaiterMachine<Awaiter1, TLeft, Awaiter2, TRight> sm)
            {
                this.sm = sm;
            }

            public override ValueTask<ValueTuple<TLeft, TRight>> Invoke(CancellationToken ct)
            {
                if (ct.IsCancellationRequested)
                    return ValueTask.FromCanceled<ValueTuple<TLeft, TRight>>(ct);
                var sm = this.sm;
                sm.Data.CancellationToken = ct;
                sm.Data.MethodBuilder = AsyncValueTaskMethodBuilder<ValueTuple<TLeft, TRight>>.Create();
                sm.Data.MethodBuilder.Start(ref sm);
                return sm.Data.MethodBuilder.Task;
            }
        }


        /// <summary>
        /// Same as ValueTaskGetAwaiter: a stateless GetAwaiter wrapper with one shared Instance per
        /// pair of type arguments.
        /// </summary>
        [Serializable]
        internal sealed class ValueTaskGetAwaiter3<TLeft, TRight> : FSharpFunc<ValueTask<ValueTuple<TLeft, TRight>>, ValueTaskAwaiter<ValueTuple<TLeft, TRight>>>
        {
            [DebuggerNonUserCode]
            internal ValueTaskGetAwaiter3()
            {
            }


            public override ValueTaskAwaiter<ValueTuple<TLeft, TRight>> Invoke(ValueTask<ValueTuple<TLeft, TRight>> awaitable)
            {
                return awaitable.GetAwaiter();
            }


            internal static readonly ValueTaskGetAwaiter3<TLeft, TRight> Instance;

            static ValueTaskGetAwaiter3()
            {
                Instance = new ValueTaskGetAwaiter3<TLeft, TRight>();
            }
        }


        /// <summary>
        /// Same chaining as ComposeGetAwaiter: func1 is invoked with the token and func2 takes the
        /// resulting ValueTask's awaiter.
        /// </summary>
        [Serializable]
        internal sealed class ComposeGetAwaiter3<TLeft, TRight> : FSharpFunc<CancellationToken, ValueTaskAwaiter<ValueTuple<TLeft, TRight>>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<CancellationToken, ValueTask<ValueTuple<TLeft, TRight>>> func1;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<ValueTask<ValueTuple<TLeft, TRight>>, ValueTaskAwaiter<ValueTuple<TLeft, TRight>>> func2;
            [DebuggerNonUserCode]
            internal ComposeGetAwaiter3(FSharpFunc<CancellationToken, ValueTask<ValueTuple<TLeft, TRight>>> func1, FSharpFunc<ValueTask<ValueTuple<TLeft, TRight>>, ValueTaskAwaiter<ValueTuple<TLeft, TRight>>> func2)
            {
                this.func1 = func1;
                this.func2 = func2;
            }

            public override ValueTaskAwaiter<ValueTuple<TLeft, TRight>> Invoke(CancellationToken x)
            {
                return func2.Invoke(func1.Invoke(x));
            }
        }

        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal partial struct MergeFuncWithAwaiterCallbackMachine<Awaiter1, TLeft, Awaiter2, TRight> : IAsyncStateMachine, IResumableStateMachine<CancellableTaskBase.CancellableTaskBaseStateMachineData<ValueTuple<TLeft, TRight>, AsyncValueTaskMethodBuilder<ValueTuple<TLeft, TRight>>>>
        where Awaiter1 : ICriticalNotifyCompletion
        where Awaiter2 : ICriticalNotifyCompletion
        {
            /// <summary>
            /// Token, builder and result. RunMergeMachine fills in the token and builder on its
            /// copy before calling Start.
            /// </summary>
            public CancellableTaskBase.CancellableTaskBaseStateMachineData<ValueTuple<TLeft, TRight>, AsyncValueTaskMethodBuilder<ValueTuple<TLeft, TRight>>> Data;

            public int ResumptionPoint;

            /// <summary>
            /// IsCompleted and GetResult come in as functions, so the machine can use any awaiter
            /// types. The pair without a suffix works on Awaiter1, and the pair ending in 0 works
            /// on Awaiter2.
            /// </summary>
            public FSharpFunc<Awaiter1, TLeft> getResult;

            public FSharpFunc<Awaiter2, TRight> getResult0;

            public FSharpFunc<Awaiter1, bool> get_IsCompleted;

            public FSharpFunc<Awaiter2, bool> get_IsCompleted0;

            /// <summary>
            /// Invoked with the run's token only on a fresh start, to get the left awaiter.
            /// </summary>
            public FSharpFunc<CancellationToken, Awaiter1> left;

            /// <summary>
            /// Right awaiter, held in the template. It is copied and tested only after the left
            /// result has been read.
            /// </summary>
            public Awaiter2 right;

            public TLeft leftR;

            /// <summary>
            /// The right and left awaiters currently awaited, kept so a resumed MoveNext calls
            /// GetResult on the awaiter it suspended on.
            /// </summary>
            public Awaiter2 awaiter;

            public Awaiter1 awaiter0;

            public void MoveNext()
            {
                int resumptionPoint = ResumptionPoint;
                Exception exception = null;

                try
                {
                    bool rightCompleted;
                    // As in MergeAwaiterWithFuncMachine, point 1 resumes after the left awaiter,
                    // point 2 after the right one, and any other value is a fresh start.
                    if (resumptionPoint != 2)
                    {
                        bool leftCompleted;
                        if (resumptionPoint == 1)
                        {
                            leftCompleted = true;
                        }
                        else
                        {
                            // A cancelled token never starts the left operation.
                            Data.CancellationToken.ThrowIfCancellationRequested();
                            awaiter0 = left.Invoke(Data.CancellationToken);
                            leftCompleted = get_IsCompleted.Invoke(awaiter0);
                            if (!leftCompleted)
                            {
                                // Set before AwaitUnsafeOnCompleted, so the copy the builder boxes
                                // resumes at point 1.
                                ResumptionPoint = 1;
                            }
                        }

                        if (!leftCompleted)
                        {
                            ICriticalNotifyCompletion leftNotifier = awaiter0;
                            // The builder calls MoveNext on its boxed copy when the left awaiter
                            // completes. Returning here leaves the task pending.
                            Data.MethodBuilder.AwaitUnsafeOnCompleted(ref leftNotifier, ref this);
                            return;
                        }

                        // The left result is kept in a field, so that it outlives a suspension on
                        // the right awaiter.
                        leftR = getResult.Invoke(awaiter0);
                        // If cancellation was requested while the left side was pending, the run
                        // ends here before the right awaiter is tested.
                        Data.CancellationToken.ThrowIfCancellationRequested();
                        // The right awaiter is copied into awaiter, so the suspension and the
                        // later GetResult both use the same field.
                        awaiter = right;
                        rightCompleted = get_IsCompleted0.Invoke(awaiter);
                        if (!rightCompleted)
                        {
                            // Point 2 tells the resumed copy to skip the left side entirely and
                            // read the right result.
                            ResumptionPoint = 2;
                        }
                    }
                    else
                    {
                        // Resuming at point 2: leftR and awaiter still hold their values from
                        // before the suspension.
                        rightCompleted = true;
                    }

                    if (!rightCompleted)
                    {
                        ICriticalNotifyCompletion rightNotifier = awaiter;
                        Data.MethodBuilder.AwaitUnsafeOnCompleted(ref rightNotifier, ref this);
                        return;
                    }

                    // Pairs the stored left value with the right result. For example, leftR 3 and
                    // a right result "a" give (3, "a"), as PairWithLeftResult does in
                    // MergeAwaiterWithFuncMachine.
                    Data.Result = new ValueTuple<TLeft, TRight>(leftR, getResult0.Invoke(awaiter));
                    // Resetting the awaiters and leftR before SetResult drops references that the
                    // boxed machine would otherwise hold after completion.
                    awaiter = default(Awaiter2);
                    awaiter0 = default(Awaiter1);
                    leftR = default(TLeft);
                    Data.MethodBuilder.SetResult(Data.Result);
                }
                catch (Exception ex)
                {
                    // A RuntimeWrappedException is replaced by the object it wraps, so the task
                    // faults with that inner exception.
                    exception = ex is RuntimeWrappedException wrapped ? (Exception)wrapped.WrappedException : ex;
                }

                // Called after the try block, so an exception thrown by SetException goes to the
                // caller of MoveNext rather than into the catch.
                if (exception != null)
                {
                    Data.MethodBuilder.SetException(exception);
                }
            }

            /// <summary>
            /// Passes the boxed machine on to the builder, as IAsyncStateMachine requires.
            /// </summary>
            public void SetStateMachine(IAsyncStateMachine state)
            {
                Data.MethodBuilder.SetStateMachine(state);
            }

            /// <summary>
            /// Interface views of ResumptionPoint and Data. They read and write the same fields as
            /// direct access.
            /// </summary>
            int IResumableStateMachine<CancellableTaskBase.CancellableTaskBaseStateMachineData<ValueTuple<TLeft, TRight>, AsyncValueTaskMethodBuilder<ValueTuple<TLeft, TRight>>>>.ResumptionPoint
            {
                get { return ResumptionPoint; }
            }

            CancellableTaskBase.CancellableTaskBaseStateMachineData<ValueTuple<TLeft, TRight>, AsyncValueTaskMethodBuilder<ValueTuple<TLeft, TRight>>> IResumableStateMachine<CancellableTaskBase.CancellableTaskBaseStateMachineData<ValueTuple<TLeft, TRight>, AsyncValueTaskMethodBuilder<ValueTuple<TLeft, TRight>>>>.Data
            {
                get { return Data; }
                set { Data = value; }
            }
        }
    }
}
