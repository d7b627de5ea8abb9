/*
 * Builds the closure objects behind a cancellable value-task builder's return-from, map and
 * bind-return steps over any awaiter type. Factory classes wrap a token-to-awaiter function. Code
 * classes check the machine's cancellation token, obtain an awaiter for that token, and then
 * either finish synchronously or record a resumption and suspend. Resumption classes read the
 * result from the awaiter kept in a ref cell that they share with the code object that built them,
 * and pass it to a continuation. Continuations wrap the value (mapped through f for map and
 * bind-return) in a value-code object that stores it as Data.Result and returns true.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;

namespace IcedTasks
{
    public static partial class CancellableValueTasks
    {
        public static partial class LowPriority
        {
            internal sealed partial class ReturnFromAwaiterFactory<TResult1, Awaiter> : FSharpFunc<CancellationToken, Awaiter>
                where Awaiter : ICriticalNotifyCompletion
            {
                /// <summary>
                /// Function that extracts the finished value from an awaiter; set once by the
                /// constructor along with the two fields below.
                /// </summary>
                public FSharpFunc<Awaiter, TResult1> getResult;
                public FSharpFunc<Awaiter, bool> get_IsCompleted;
                public FSharpFunc<CancellationToken, Awaiter> getAwaiter;

                internal ReturnFromAwaiterFactory(
                    FSharpFunc<Awaiter, TResult1> getResult,
                    FSharpFunc<Awaiter, bool> get_IsCompleted,
                    FSharpFunc<CancellationToken, Awaiter> getAwaiter)
                {
                    this.getResult = getResult;
                    this.get_IsCompleted = get_IsCompleted;
                    this.getAwaiter = getAwaiter;
                }

                /// <summary>
                /// Delegates straight to getAwaiter with the same token, so each call yields
                /// whatever awaiter that function builds, including for an already-cancelled token.
                /// </summary>
                public override Awaiter Invoke(CancellationToken ct)
                {
                    return getAwaiter.Invoke(ct);
                }
            }

            internal sealed class ReturnValueCode<TResult1>
            {
                public TResult1 value;

                public ReturnValueCode(TResult1 value)
                {
                    this.value = value;
                }

                /// <summary>
                /// Finishes the step without suspending: the captured value becomes the machine's
                /// result, and true tells the resumable machinery that this code ran to completion.
                /// </summary>
                internal bool Invoke(ref ResumableStateMachine<CancellableValueTaskStateMachineData<TResult1>> sm)
                {
                    // The check comes before the write, so a token cancelled by this point leaves
                    // Data.Result untouched and raises OperationCanceledException instead.
                    sm.Data.CancellationToken.ThrowIfCancellationRequested();
                    sm.Data.Result = value;
                    return true;
                }
            }

            internal sealed class ReturnContinuation<TResult1>
                : FSharpFunc<TResult1, ResumableCode<CancellableValueTaskStateMachineData<TResult1>, TResult1>>
            {
                public CancellableValueTaskBuilderBase @this;

                /// <summary>
                /// Each call wraps v in a fresh ReturnValueCode, so the returned code checks the
                /// token again when it runs; for example, v = 5 gives code that sets Data.Result to
                /// 5 and returns true.
                /// </summary>
                public override ResumableCode<CancellableValueTaskStateMachineData<TResult1>, TResult1> Invoke(TResult1 v)
                {
                    return new ResumableCode<CancellableValueTaskStateMachineData<TResult1>, TResult1>(
                        new ReturnValueCode<TResult1>(v).Invoke);
                }
            }

            internal sealed class ReturnFromResumption<TResult1, Awaiter>
                where Awaiter : ICriticalNotifyCompletion
            {
                public FSharpFunc<Awaiter, TResult1> getResult;
                public FSharpFunc<Awaiter, bool> get_IsCompleted;
                public FSharpFunc<TResult1, ResumableCode<CancellableValueTaskStateMachineData<TResult1>, TResult1>> continuation;
                /// <summary>
                /// Ref cell shared with the ReturnFromCode call that created this object; it holds
                /// the awaiter whose result is read here.
                /// </summary>
                public FSharpRef<Awaiter> awaiter;

                public ReturnFromResumption(
                    FSharpFunc<Awaiter, TResult1> getResult,
                    FSharpFunc<Awaiter, bool> get_IsCompleted,
                    FSharpFunc<TResult1, ResumableCode<CancellableValueTaskStateMachineData<TResult1>, TResult1>> continuation,
                    FSharpRef<Awaiter> awaiter)
                {
                    this.getResult = getResult;
                    this.get_IsCompleted = get_IsCompleted;
                    this.continuation = continuation;
                    this.awaiter = awaiter;
                }

                /// <summary>
                /// Runs once the awaiter has completed, either immediately from ReturnFromCode or
                /// later when the driver resumes the machine through ResumptionFunc.
                /// </summary>
                internal bool Invoke(ref ResumableStateMachine<CancellableValueTaskStateMachineData<TResult1>> sm)
                {
                    // Any exception raised by getResult (a faulted or cancelled awaited operation,
                    // for example) propagates out of this step unchanged.
                    TResult1 result = getResult.Invoke(awaiter.contents);
                    // The code returned by the continuation runs at once on the same machine, so
                    // its bool becomes this step's answer: true when finished, false if it
                    // suspended again.
                    return continuation.Invoke(result).Invoke(ref sm);
                }
            }

            internal sealed class ReturnFromCode<TResult1, Awaiter>
                where Awaiter : ICriticalNotifyCompletion
            {
                public FSharpFunc<Awaiter, TResult1> getResult;
                public FSharpFunc<Awaiter, bool> get_IsCompleted;
                public FSharpFunc<CancellationToken, Awaiter> getAwaiter;
                public FSharpFunc<TResult1, ResumableCode<CancellableValueTaskStateMachineData<TResult1>, TResult1>> continuation;

                public ReturnFromCode(
                    FSharpFunc<Awaiter, TResult1> getResult,
                    FSharpFunc<Awaiter, bool> get_IsCompleted,
                    FSharpFunc<CancellationToken, Awaiter> getAwaiter,
                    FSharpFunc<TResult1, ResumableCode<CancellableValueTaskStateMachineData<TResult1>, TResult1>> continuation)
                {
                    this.getResult = getResult;
                    this.get_IsCompleted = get_IsCompleted;
                    this.getAwaiter = getAwaiter;
                    this.continuation = continuation;
                }

                /// <summary>
                /// Starts an await. It checks cancellation, asks getAwaiter for an awaiter bound to
                /// the machine's token, and then either resumes inline or hands control back to the
                /// driver.
                /// </summary>
                internal bool Invoke(ref ResumableStateMachine<CancellableValueTaskStateMachineData<TResult1>> sm)
                {
                    // Checking first means a token cancelled before this step never reaches
                    // getAwaiter.
                    sm.Data.CancellationToken.ThrowIfCancellationRequested();
                    // The awaiter goes into a ref cell so that the completion check below and the
                    // resumption object see the same awaiter instance.
                    var awaiterRef = new FSharpRef<Awaiter>(getAwaiter.Invoke(sm.Data.CancellationToken));
                    // The resumption is built before the check so that one object serves both the
                    // synchronous path and the deferred path.
                    var resumption = new ResumptionFunc<CancellableValueTaskStateMachineData<TResult1>>(
                        new ReturnFromResumption<TResult1, Awaiter>(getResult, get_IsCompleted, continuation, awaiterRef).Invoke);

                    // Fast path: when the awaiter already reports completion, the result is
                    // consumed here without ever yielding.
                    if (get_IsCompleted.Invoke(awaiterRef.contents))
                    {
                        // The resumption's bool is returned as is; true here means the whole chain
                        // completed synchronously.
                        return resumption.Invoke(ref sm);
                    }

                    // The awaiter is stored so the driver can register the resume callback on
                    // it. Storing boxes a struct awaiter, and the ref cell still holds its own copy
                    // for getResult.
                    sm.ResumptionDynamicInfo.ResumptionData = awaiterRef.contents;
                    // The driver calls this function after the awaiter signals completion; it
                    // reads the result from the ref cell built above.
                    sm.ResumptionDynamicInfo.ResumptionFunc = resumption;
                    // false reports suspension; Data.Result is produced only when the stored
                    // resumption later runs.
                    return false;
                }
            }

            internal sealed class AwaiterFactory<TResult1, Awaiter> : FSharpFunc<CancellationToken, Awaiter>
                where Awaiter : ICriticalNotifyCompletion
            {
                /// <summary>
                /// Token-to-awaiter function; Invoke passes the token through unchanged and adds no
                /// cancellation check of its own.
                /// </summary>
                public FSharpFunc<CancellationToken, Awaiter> getAwaiter;

                internal AwaiterFactory(FSharpFunc<CancellationToken, Awaiter> getAwaiter)
                {
                    this.getAwaiter = getAwaiter;
                }

                public override Awaiter Invoke(CancellationToken ct)
                {
                    return getAwaiter.Invoke(ct);
                }
            }

            internal sealed class MapValueCode<TResult2>
            {
                /// <summary>
                /// Already-mapped value to store; MapContinuation computes it before this object
                /// exists.
                /// </summary>
                public TResult2 value;

                public MapValueCode(TResult2 value)
                {
                    this.value = value;
                }

                /// <summary>
                /// Same contract as ReturnValueCode.Invoke, but for the mapped result type
                /// TResult2: cancellation check, store value, return true.
                /// </summary>
                internal bool Invoke(ref ResumableStateMachine<CancellableValueTaskStateMachineData<TResult2>> sm)
                {
                    // Cancellation wins over a value that is already mapped: when the token is
                    // cancelled, f's output is discarded and the step throws.
                    sm.Data.CancellationToken.ThrowIfCancellationRequested();
                    sm.Data.Result = value;
                    return true;
                }
            }

            internal sealed class MapContinuation<TResult1, TResult2>
                : FSharpFunc<TResult1, ResumableCode<CancellableValueTaskStateMachineData<TResult2>, TResult2>>
            {
                public CancellableValueTaskBuilderBase @this;
                /// <summary>
                /// Mapping applied to the awaited result before it becomes the machine's result.
                /// </summary>
                public FSharpFunc<TResult1, TResult2> f;

                public override ResumableCode<CancellableValueTaskStateMachineData<TResult2>, TResult2> Invoke(TResult1 v)
                {
                    // f runs eagerly when the continuation is invoked, before the returned code
                    // checks the token; for example, f = x => x * 2 and v = 3 give code that
                    // stores 6.
                    TResult2 mapped = f.Invoke(v);
                    return new ResumableCode<CancellableValueTaskStateMachineData<TResult2>, TResult2>(
                        new MapValueCode<TResult2>(mapped).Invoke);
                }
            }

            internal sealed class DynamicBindResumption<TResult1, TResult2, Awaiter>
                where Awaiter : ICriticalNotifyCompletion
            {
                public FSharpFunc<TResult1, ResumableCode<CancellableValueTaskStateMachineData<TResult2>, TResult2>> continuation;
                public FSharpRef<Awaiter> awaiter;

                public DynamicBindResumption(
                    FSharpFunc<TResult1, ResumableCode<CancellableValueTaskStateMachineData<TResult2>, TResult2>> continuation,
                    FSharpRef<Awaiter> awaiter)
                {
                    this.continuation = continuation;
                    this.awaiter = awaiter;
                }

                internal bool Invoke(ref ResumableStateMachine<CancellableValueTaskStateMachineData<TResult2>> sm)
                {
                    throw new NotSupportedException("Dynamic invocation of GetResult is not supported");
                }
            }

            internal sealed class DynamicBindCode<TResult1, TResult2, Awaiter>
                where Awaiter : ICriticalNotifyCompletion
            {
                public FSharpFunc<CancellationToken, Awaiter> getAwaiter;
                public FSharpFunc<TResult1, ResumableCode<CancellableValueTaskStateMachineData<TResult2>, TResult2>> continuation;

                public DynamicBindCode(
                    FSharpFunc<CancellationToken, Awaiter> getAwaiter,
                    FSharpFunc<TResult1, ResumableCode<CancellableValueTaskStateMachineData<TResult2>, TResult2>> continuation)
                {
                    this.getAwaiter = getAwaiter;
                    this.continuation = continuation;
                }

                internal bool Invoke(ref ResumableStateMachine<CancellableValueTaskStateMachineData<TResult2>> sm)
                {
                    sm.Data.CancellationToken.ThrowIfCancellationRequested();
                    getAwaiter.Invoke(sm.Data.CancellationToken);
                    throw new NotSupportedException("Dynamic invocation of get_IsCompleted is not supported");
                }
            }

            internal sealed class BindReturnAwaiterFactory<TResult1, Awaiter> : FSharpFunc<CancellationToken, Awaiter>
                where Awaiter : ICriticalNotifyCompletion
            {
                /// <summary>
                /// As in ReturnFromAwaiterFactory, this factory carries the result and completion
                /// functions next to getAwaiter, and Invoke consults only getAwaiter.
                /// </summary>
                public FSharpFunc<Awaiter, TResult1> getResult;
                public FSharpFunc<Awaiter, bool> get_IsCompleted;
                public FSharpFunc<CancellationToken, Awaiter> getAwaiter;

                internal BindReturnAwaiterFactory(
                    FSharpFunc<Awaiter, TResult1> getResult,
                    FSharpFunc<Awaiter, bool> get_IsCompleted,
                    FSharpFunc<CancellationToken, Awaiter> getAwaiter)
                {
                    this.getResult = getResult;
                    this.get_IsCompleted = get_IsCompleted;
                    this.getAwaiter = getAwaiter;
                }

                public override Awaiter Invoke(CancellationToken ct)
                {
                    // Forwards the token unchanged to getAwaiter.
                    return getAwaiter.Invoke(ct);
                }
            }

            internal sealed class BindReturnValueCode<TResult2>
            {
                /// <summary>
                /// Result of f, already computed by BindReturnContinuation.
                /// </summary>
                public TResult2 value;

                public BindReturnValueCode(TResult2 value)
                {
                    this.value = value;
                }

                /// <summary>
                /// Stores the mapped value as Data.Result after a cancellation check and returns
                /// true to signal completion.
                /// </summary>
                internal bool Invoke(ref ResumableStateMachine<CancellableValueTaskStateMachineData<TResult2>> sm)
                {
                    // A cancelled token here discards the mapped value and raises
                    // OperationCanceledException.
                    sm.Data.CancellationToken.ThrowIfCancellationRequested();
                    sm.Data.Result = value;
                    return true;
                }
            }

            internal sealed class BindReturnContinuation<TResult1, TResult2>
                : FSharpFunc<TResult1, ResumableCode<CancellableValueTaskStateMachineData<TResult2>, TResult2>>
            {
                public CancellableValueTaskBuilderBase @this;
                /// <summary>
                /// Mapping from the awaited TResult1 to the builder's TResult2 result.
                /// </summary>
                public FSharpFunc<TResult1, TResult2> f;

                public override ResumableCode<CancellableValueTaskStateMachineData<TResult2>, TResult2> Invoke(TResult1 v)
                {
                    // f is applied as soon as the resumption passes in the awaited value, so an
                    // exception from f surfaces during resumption rather than while the returned
                    // code runs.
                    TResult2 mapped = f.Invoke(v);
                    return new ResumableCode<CancellableValueTaskStateMachineData<TResult2>, TResult2>(
                        new BindReturnValueCode<TResult2>(mapped).Invoke);
                }
            }

            internal sealed class BindReturnResumption<TResult1, TResult2, Awaiter>
                where Awaiter : ICriticalNotifyCompletion
            {
                public FSharpFunc<Awaiter, TResult1> getResult;
                public FSharpFunc<Awaiter, bool> get_IsCompleted;
                public FSharpFunc<TResult1, ResumableCode<CancellableValueTaskStateMachineData<TResult2>, TResult2>> continuation;
                /// <summary>
                /// Ref cell holding the awaiter created in BindReturnCode.Invoke; the same cell is
                /// read here whether resumption happens inline or later.
                /// </summary>
                public FSharpRef<Awaiter> awaiter;

                public BindReturnResumption(
                    FSharpFunc<Awaiter, TResult1> getResult,
                    FSharpFunc<Awaiter, bool> get_IsCompleted,
                    FSharpFunc<TResult1, ResumableCode<CancellableValueTaskStateMachineData<TResult2>, TResult2>> continuation,
                    FSharpRef<Awaiter> awaiter)
                {
                    this.getResult = getResult;
                    this.get_IsCompleted = get_IsCompleted;
                    this.continuation = continuation;
                    this.awaiter = awaiter;
                }

                internal bool Invoke(ref ResumableStateMachine<CancellableValueTaskStateMachineData<TResult2>> sm)
                {
                    // Reads the awaited TResult1 from the shared awaiter; any failure of the
                    // awaited operation surfaces here.
                    TResult1 result = getResult.Invoke(awaiter.contents);
                    // The continuation maps the value and returns value code, which is run
                    // immediately; its bool (normally true) is this step's result.
                    return continuation.Invoke(result).Invoke(ref sm);
                }
            }

            internal sealed class BindReturnCode<TResult1, TResult2, Awaiter>
                where Awaiter : ICriticalNotifyCompletion
            {
                public FSharpFunc<Awaiter, TResult1> getResult;
                public FSharpFunc<Awaiter, bool> get_IsCompleted;
                public FSharpFunc<CancellationToken, Awaiter> getAwaiter;
                public FSharpFunc<TResult1, ResumableCode<CancellableValueTaskStateMachineData<TResult2>, TResult2>> continuation;

                public BindReturnCode(
                    FSharpFunc<Awaiter, TResult1> getResult,
                    FSharpFunc<Awaiter, bool> get_IsCompleted,
                    FSharpFunc<CancellationToken, Awaiter> getAwaiter,
                    FSharpFunc<TResult1, ResumableCode<CancellableValueTaskStateMachineData<TResult2>, TResult2>> continuation)
                {
                    this.getResult = getResult;
                    this.get_IsCompleted = get_IsCompleted;
                    this.getAwaiter = getAwaiter;
                    this.continuation = continuation;
                }

                /// <summary>
                /// Mirrors ReturnFromCode.Invoke, except that the continuation maps TResult1 to
                /// TResult2 before the result is stored.
                /// </summary>
                internal bool Invoke(ref ResumableStateMachine<CancellableValueTaskStateMachineData<TResult2>> sm)
                {
                    // Stops before any awaiter is created if the token is already cancelled.
                    sm.Data.CancellationToken.ThrowIfCancellationRequested();
                    // The awaiter is created with the machine's token and placed in a ref cell
                    // that the resumption below also holds.
                    var awaiterRef = new FSharpRef<Awaiter>(getAwaiter.Invoke(sm.Data.CancellationToken));
                    // Built before the completion check so that both the inline path and the
                    // suspended path use the same resumption.
                    var resumption = new ResumptionFunc<CancellableValueTaskStateMachineData<TResult2>>(
                        new BindReturnResumption<TResult1, TResult2, Awaiter>(getResult, get_IsCompleted, continuation, awaiterRef).Invoke);

                    // When the awaiter is already complete, the result is read and mapped without
                    // suspending.
                    if (get_IsCompleted.Invoke(awaiterRef.contents))
                    {
                        return resumption.Invoke(ref sm);
                    }

                    // On suspension the awaiter is exposed as ResumptionData so the driver can
                    // register its callback; as in ReturnFromCode, this boxes a struct awaiter
                    // while the ref cell keeps its own copy.
                    sm.ResumptionDynamicInfo.ResumptionData = awaiterRef.contents;
                    // The driver calls this resumption after completion; it reads the ref cell,
                    // applies f and stores the result.
                    sm.ResumptionDynamicInfo.ResumptionFunc = resumption;
                    // false tells the driver that this step suspended and has not produced a
                    // result yet.
                    return false;
                }
            }

            internal abstract class AwaiterValueFactory<TResult1, Awaiter> : FSharpFunc<CancellationToken, Awaiter>
                where Awaiter : ICriticalNotifyCompletion
            {
                /// <summary>
                /// Holds an awaiter instance, not a function, despite its name; this class
                /// overrides no Invoke, so it stays abstract and a subclass decides how a token
                /// maps to an awaiter.
                /// </summary>
                public Awaiter getAwaiter;

                internal AwaiterValueFactory(Awaiter getAwaiter)
                {
                    // The awaiter is stored as given; for a struct awaiter this field keeps its
                    // own copy.
                    this.getAwaiter = getAwaiter;
                }
            }
        }
    }
}
