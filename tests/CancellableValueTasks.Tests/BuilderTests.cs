/*
 * Tests for ReturnFrom, BindReturn, Run and both MergeSources overloads, run through one shared
 * builder. Lambdas are wrapped as F# functions, and TaskCompletionSource controls exactly when
 * each awaited task completes. The tests check synchronous completion, resuming after a pending
 * awaiter, mapping and faults, cancellation before and during a wait, and the order in which
 * merged sources start.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FSharp.Core;
using Xunit;
using static IcedTasks.CancellableValueTasks;

namespace IcedTasks.Tests
{
    /// <summary>
    /// Gives ValueTaskAwaiter&lt;T&gt; a GetAwaiter method so that `await` accepts it directly,
    /// which lets the tests await a MergeSources result without wrapping it in a task.
    /// </summary>
    public static class ValueTaskAwaiterExtensions
    {
        /// <summary>
        /// Lets a test await the awaiter that a MergeSources result returns.
        /// </summary>
        public static ValueTaskAwaiter<T> GetAwaiter<T>(this ValueTaskAwaiter<T> awaiter)
        {
            return awaiter;
        }
    }

    public class BuilderTests
    {
        /// <summary>
        /// Run gives every Invoke its own state machine and resumption info, so one builder
        /// instance serves all tests.
        /// </summary>
        private static readonly CancellableValueTaskBuilderBase Builder = new CancellableValueTaskBuilderBase();

        private static FSharpFunc<A, R> Fn<A, R>(Converter<A, R> f)
        {
            return FSharpFunc<A, R>.FromConverter(f);
        }

        private static FSharpFunc<TaskAwaiter<T>, T> GetResult<T>()
        {
            return Fn<TaskAwaiter<T>, T>(a => a.GetResult());
        }

        private static FSharpFunc<TaskAwaiter<T>, bool> IsCompleted<T>()
        {
            return Fn<TaskAwaiter<T>, bool>(a => a.IsCompleted);
        }

        private static FSharpFunc<CancellationToken, TaskAwaiter<T>> AwaiterOf<T>(Task<T> task)
        {
            // Ignores the token and hands back the same task's awaiter on every call, so
            // cancellation can only be seen through the builder's own checks, never through the
            // task.
            return Fn<CancellationToken, TaskAwaiter<T>>(_ => task.GetAwaiter());
        }

        private static FSharpFunc<CancellationToken, ValueTask<T>> RunReturnFrom<T>(Task<T> task)
        {
            return Builder.Run(Builder.ReturnFrom(GetResult<T>(), IsCompleted<T>(), AwaiterOf(task)));
        }

        [Fact]
        public async Task ReturnFromACompletedAwaiterYieldsItsValueAtOnce()
        {
            // Task.FromResult is already complete, so the machine finishes within Invoke and the
            // ValueTask is completed before it is awaited.
            var result = RunReturnFrom(Task.FromResult(7)).Invoke(CancellationToken.None);

            Assert.True(result.IsCompletedSuccessfully);
            Assert.Equal(7, await result);
        }

        [Fact]
        public async Task ReturnFromAPendingAwaiterYieldsItsValueAfterResuming()
        {
            var source = new TaskCompletionSource<int>();
            var result = RunReturnFrom(source.Task).Invoke(CancellationToken.None);
            // The source is unset, so the machine has stored the awaiter and suspended and the
            // task is still pending.
            Assert.False(result.IsCompleted);

            source.SetResult(8);

            Assert.Equal(8, await result);
        }

        [Fact]
        public async Task BindReturnAppliesTheMappingToTheAwaitedValue()
        {
            var source = new TaskCompletionSource<int>();
            var run = Builder.Run(Builder.BindReturn(GetResult<int>(), IsCompleted<int>(), AwaiterOf(source.Task), Fn<int, string>(v => "v" + v)));

            var result = run.Invoke(CancellationToken.None);
            // Completing the source after Invoke makes the machine resume, and the mapping turns 3
            // into "v3".
            source.SetResult(3);

            Assert.Equal("v3", await result);
        }

        [Fact]
        public async Task BindReturnFaultsTheTaskWhenTheMappingThrows()
        {
            // The awaited task is already complete, so the mapping throws during Invoke, and the
            // exception goes to the method builder as a fault rather than escaping the call.
            var run = Builder.Run(Builder.BindReturn(GetResult<int>(), IsCompleted<int>(), AwaiterOf(Task.FromResult(1)),
                Fn<int, int>(_ => throw new InvalidOperationException("mapping"))));

            var result = run.Invoke(CancellationToken.None);

            Assert.True(result.IsFaulted);
            await Assert.ThrowsAsync<InvalidOperationException>(async () => await result);
        }

        [Fact]
        public void RunWithACancelledTokenNeverCreatesTheAwaiter()
        {
            // Counts calls to the awaiter function to prove that a cancelled token returns a
            // cancelled task before the code runs.
            var calls = 0;
            var run = Builder.Run(Builder.ReturnFrom(GetResult<int>(), IsCompleted<int>(),
                Fn<CancellationToken, TaskAwaiter<int>>(_ => { calls++; return Task.FromResult(1).GetAwaiter(); })));

            var result = run.Invoke(new CancellationToken(true));

            Assert.True(result.IsCanceled);
            Assert.Equal(0, calls);
        }

        [Fact]
        public async Task CancellingWhileTheAwaiterIsPendingEndsTheTaskCanceled()
        {
            var cancellation = new CancellationTokenSource();
            var source = new TaskCompletionSource<int>();
            var result = RunReturnFrom(source.Task).Invoke(cancellation.Token);

            // Cancelling before the source succeeds with 5 must still end the task canceled, not
            // with 5.
            cancellation.Cancel();
            source.SetResult(5);

            await Assert.ThrowsAnyAsync<OperationCanceledException>(async () => await result);
            Assert.True(result.IsCanceled);
        }

        /// <summary>
        /// The right awaiter is taken from its task when the merge is built, while the left
        /// function runs only when the merge is invoked.
        /// </summary>
        private static FSharpFunc<CancellationToken, ValueTaskAwaiter<ValueTuple<int, string>>> MergeFunctionLeft(
            FSharpFunc<CancellationToken, TaskAwaiter<int>> left, Task<string> right)
        {
            return Builder.MergeSources(GetResult<int>(), GetResult<string>(), IsCompleted<int>(), IsCompleted<string>(), left, right.GetAwaiter());
        }

        /// <summary>
        /// Here the left awaiter is taken at build time and the right function is invoked later.
        /// </summary>
        private static FSharpFunc<CancellationToken, ValueTaskAwaiter<ValueTuple<int, string>>> MergeAwaiterLeft(
            Task<int> left, FSharpFunc<CancellationToken, TaskAwaiter<string>> right)
        {
            return Builder.MergeSources(GetResult<int>(), GetResult<string>(), IsCompleted<int>(), IsCompleted<string>(), left.GetAwaiter(), right);
        }

        [Fact]
        public async Task MergeWithAFunctionLeftYieldsThePairInOrder()
        {
            // Both sides are already complete, so the pair (1, "a") is ready without any
            // suspension.
            var done = MergeFunctionLeft(AwaiterOf(Task.FromResult(1)), Task.FromResult("a")).Invoke(CancellationToken.None);
            Assert.True(done.IsCompleted);
            Assert.Equal((1, "a"), await done);

            var left = new TaskCompletionSource<int>();
            var right = new TaskCompletionSource<string>();
            var pending = MergeFunctionLeft(AwaiterOf(left.Task), right.Task).Invoke(CancellationToken.None);
            left.SetResult(2);
            // Only the left side has completed, so the merge still waits for the right.
            Assert.False(pending.IsCompleted);
            right.SetResult("b");

            Assert.Equal((2, "b"), await pending);
        }

        [Fact]
        public async Task MergeWithAFunctionLeftHonoursCancellation()
        {
            var calls = 0;
            var counted = Fn<CancellationToken, TaskAwaiter<int>>(_ => { calls++; return Task.FromResult(1).GetAwaiter(); });
            // With a cancelled token the left function is never invoked, and awaiting the result
            // throws.
            var before = MergeFunctionLeft(counted, Task.FromResult("a")).Invoke(new CancellationToken(true));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(async () => await before);
            Assert.Equal(0, calls);

            var cancellation = new CancellationTokenSource();
            var left = new TaskCompletionSource<int>();
            var pending = MergeFunctionLeft(AwaiterOf(left.Task), Task.FromResult("a")).Invoke(cancellation.Token);
            // Cancelled after start, so the merge ends canceled even though the left then
            // succeeds.
            cancellation.Cancel();
            left.SetResult(2);

            await Assert.ThrowsAnyAsync<OperationCanceledException>(async () => await pending);
        }

        [Fact]
        public async Task MergeWithAnAwaiterLeftStartsTheRightOnlyAfterTheLeftCompletes()
        {
            var done = MergeAwaiterLeft(Task.FromResult(1), AwaiterOf(Task.FromResult("a"))).Invoke(CancellationToken.None);
            Assert.True(done.IsCompleted);
            Assert.Equal((1, "a"), await done);

            var calls = 0;
            var left = new TaskCompletionSource<int>();
            var right = new TaskCompletionSource<string>();
            var pending = MergeAwaiterLeft(left.Task, Fn<CancellationToken, TaskAwaiter<string>>(_ => { calls++; return right.Task.GetAwaiter(); }))
                .Invoke(CancellationToken.None);
            // The right function must not run while the left awaiter is pending.
            Assert.Equal(0, calls);
            left.SetResult(2);
            // By the time SetResult(2) returns, the right function has been invoked exactly once.
            Assert.Equal(1, calls);
            Assert.False(pending.IsCompleted);
            right.SetResult("b");

            Assert.Equal((2, "b"), await pending);
        }

        [Fact]
        public async Task MergeWithAnAwaiterLeftCancelledWhileLeftIsPendingNeverStartsTheRight()
        {
            var calls = 0;
            var cancellation = new CancellationTokenSource();
            var left = new TaskCompletionSource<int>();
            var pending = MergeAwaiterLeft(left.Task, Fn<CancellationToken, TaskAwaiter<string>>(_ => { calls++; return Task.FromResult("a").GetAwaiter(); }))
                .Invoke(cancellation.Token);

            // Cancelling while the left is pending means the right function is never invoked, even
            // after the left completes.
            cancellation.Cancel();
            left.SetResult(2);

            await Assert.ThrowsAnyAsync<OperationCanceledException>(async () => await pending);
            Assert.Equal(0, calls);
        }

        [Fact]
        public async Task MergeSourcesFedToReturnFromAndRunYieldsThePair()
        {
            var left = new TaskCompletionSource<int>();
            var merged = MergeFunctionLeft(AwaiterOf(left.Task), Task.FromResult("a"));
            // The merged function maps a token to a ValueTaskAwaiter, so it fits ReturnFrom's
            // awaiter parameter, given accessors for that awaiter type.
            var run = Builder.Run(Builder.ReturnFrom(
                Fn<ValueTaskAwaiter<ValueTuple<int, string>>, ValueTuple<int, string>>(a => a.GetResult()),
                Fn<ValueTaskAwaiter<ValueTuple<int, string>>, bool>(a => a.IsCompleted),
                merged));

            var result = run.Invoke(CancellationToken.None);
            // Setting the left only after Invoke makes the run suspend on the merged awaiter
            // before it yields (1, "a").
            left.SetResult(1);

            Assert.Equal((1, "a"), await result);
        }
    }
}
