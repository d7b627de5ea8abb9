/*
 * Runs a console demo of the cancellable value task builder. Each F# function it needs is made
 * from a C# lambda through FSharpFunc.FromConverter. ReturnFrom, BindReturn and both MergeSources
 * overloads combine the awaiter accessors with token functions, and Run turns each into a function
 * of a token that is awaited and printed.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FSharp.Core;
using static IcedTasks.CancellableValueTasks;

var builder = new CancellableValueTaskBuilderBase();

FSharpFunc<A, R> Fn<A, R>(Converter<A, R> f) => FSharpFunc<A, R>.FromConverter(f);
var getResult = Fn<TaskAwaiter<int>, int>(a => a.GetResult());
var isCompleted = Fn<TaskAwaiter<int>, bool>(a => a.IsCompleted);
var getText = Fn<TaskAwaiter<string>, string>(a => a.GetResult());
var isTextCompleted = Fn<TaskAwaiter<string>, bool>(a => a.IsCompleted);
var getPair = Fn<ValueTaskAwaiter<(int, string)>, (int, string)>(a => a.GetResult());
var isPairCompleted = Fn<ValueTaskAwaiter<(int, string)>, bool>(a => a.IsCompleted);

// The awaited work starts only when the function is invoked with a token.
var delayed = Fn<CancellationToken, TaskAwaiter<int>>(ct => Task.Delay(100, ct).ContinueWith(_ => 42, ct).GetAwaiter());
var text = Fn<CancellationToken, TaskAwaiter<string>>(ct => Task.FromResult("right").GetAwaiter());

// Prints 42 once the 100 ms delay has ended.
var returnFrom = builder.Run(builder.ReturnFrom(getResult, isCompleted, delayed));
Console.WriteLine($"ReturnFrom: {await returnFrom.Invoke(CancellationToken.None)}");

// The mapping doubles the awaited 42, so this prints "value 84".
var bindReturn = builder.Run(builder.BindReturn(getResult, isCompleted, delayed, Fn<int, string>(v => $"value {v * 2}")));
Console.WriteLine($"BindReturn: {await bindReturn.Invoke(CancellationToken.None)}");

// Pairs the delayed 42 with "right" in left, then right order, printing (42, right).
var functionLeft = builder.MergeSources(getResult, getText, isCompleted, isTextCompleted, delayed, Task.FromResult("right").GetAwaiter());
Console.WriteLine($"MergeSources, function left: {await builder.Run(builder.ReturnFrom(getPair, isPairCompleted, functionLeft)).Invoke(CancellationToken.None)}");

var awaiterLeft = builder.MergeSources(getResult, getText, isCompleted, isTextCompleted, Task.FromResult(7).GetAwaiter(), text);
Console.WriteLine($"MergeSources, awaiter left: {await builder.Run(builder.ReturnFrom(getPair, isPairCompleted, awaiterLeft)).Invoke(CancellationToken.None)}");

// Run sees the already cancelled token and returns a cancelled task without invoking delayed, so
// IsCanceled is true at once.
var cancelled = returnFrom.Invoke(new CancellationToken(true));
Console.WriteLine($"Cancelled token: canceled = {cancelled.IsCanceled}");
