/*
 * Wraps caller-supplied work that returns IAPIResponse with a per-thread logging database, a
 * concurrency guard and a timeout. The singleton and queued variants build a key from the
 * delegate's method name and ledger (plus the database for singletons) and register it with
 * MethodProcessingTracker before running. They remove the key in a finally block, and a second
 * caller holding the same key gets a HALTED or ERROR response instead of running the work.
 * Timeouts are given in seconds and come back as a TIMEOUT APIResponse, and exceptions are logged
 * and returned as ERROR responses. The Run helpers only set and clear the logger's thread database
 * around the call and rethrow errors.
 */
using System;
using System.Collections.Generic;
using GarlaVia.Object_Classes;
using System.Threading;
using System.Threading.Tasks;

namespace GarlaVia.Handler_Classes
{
    public static class ActionEnrollment
    {
        /// <summary>
        /// Shared by every caller of the singleton wrappers and passed as the third argument to
        /// AddMethodIfNotProcessing; the queued variant passes its own fixed value instead.
        /// </summary>
        private static int customTimeout = 120000;
        /// <summary>
        /// The backing field is static, so setting this changes the value used by all later
        /// singleton registrations in the process.
        /// </summary>
        public static int CustomTimeout
        {
            get { return customTimeout; }
            set { customTimeout = value; }
        }

        /// <summary>
        /// Runs func once per key at a time and awaits it against a delay of timeout seconds.
        /// Example: a func named Sync with ledger L1 and the default database gives the key
        /// Sync[L1][Collected]. A concurrent call with that key returns a HALTED instance of
        /// returnType, which must therefore implement IAPIResponse and be creatable with no
        /// arguments.
        /// </summary>
        public static async Task<IAPIResponse> RunAsSingletonAsync(Func<Task<IAPIResponse>> func, Type returnType, string databaseName = "Collected", string ledger = "", int timeout = 120)
        {
            var functionTimeout = TimeSpan.FromSeconds(timeout); // Timeout for the task
            try
            {
                // Set before anything else so every log line in this call, including the halted
                // and error paths, goes to databaseName; the outer finally clears it on every
                // exit.
                Logger.SetThreadDatabase(databaseName);
                string methodKey = $"{func.Method.Name}[{ledger}][{databaseName}]";
                // Both checks must pass: the first is a plain read, and the second registers the
                // key only if it is still free, so a caller that loses a race falls into the
                // HALTED branch.
                if (!MethodProcessingTracker.IsMethodBeingProcessed(methodKey) && MethodProcessingTracker.AddMethodIfNotProcessing(methodKey, Thread.CurrentThread.ManagedThreadId, customTimeout)) //if the method is not already being processed, adds it to the tracker
                {
                    var cts = new CancellationTokenSource();
                    cts.CancelAfter(functionTimeout);

                    try
                    {
                        var functionTask = func();
                        // Whichever task finishes first wins; with timeout 120 the delay ends
                        // after two minutes. func is given no token, so the race only decides what
                        // is returned.
                        var completedTask = await Task.WhenAny(functionTask, Task.Delay(functionTimeout, cts.Token));

                        if (completedTask == functionTask)
                        {
                            // Awaiting here rethrows a fault from func as its original exception,
                            // which the outer catch turns into an ERROR response.
                            return await functionTask; // Access the result
                        }
                        else
                        {
                            cts.Cancel(); // Cancel the timeout token
                            Logger.Error($"{func.Method.Name} timed out after {functionTimeout.TotalSeconds} seconds.");
                            // The TIMEOUT result is a plain APIResponse whatever returnType was
                            // requested.
                            return new APIResponse
                            {
                                Status = "TIMEOUT",
                                Message = $"Method {func.Method.Name} timed out after {functionTimeout.TotalSeconds} seconds."
                            };
                        }
                    }
                    finally
                    {
                        // Runs on success, timeout and exception alike, freeing the key so the
                        // next caller can run.
                        MethodProcessingTracker.RemoveMethod(methodKey, Thread.CurrentThread.ManagedThreadId);// Remove the method from the tracker

                    }
                }
                else
                {
                    Logger.Info("Method " + methodKey + " is already being processed, please try again later.");
                    // Yields null when returnType does not implement IAPIResponse; a type without
                    // a parameterless constructor makes CreateInstance throw instead. Either way
                    // the outer catch returns an ERROR APIResponse.
                    IAPIResponse response = Activator.CreateInstance(returnType) as IAPIResponse;
                    if (response != null)
                    {
                        response.Status = "HALTED";
                        response.Message = "Method is already being processed.";
                        return response;
                    }
                    else
                    {
                        throw new InvalidOperationException("Failed to create an instance of " + returnType.FullName + ".");
                    }

                }
            }
            catch (Exception ex)
            {
                Logger.Error($"An error occurred in {func.Method.Name}: {ex.Message}");
                return new APIResponse
                {
                    Status = "ERROR",
                    Message = $"An internal error occurred: {ex.Message}"
                };
            }
            finally
            {
                Logger.ClearThreadDatabase();
            }
        }
        /// <summary>
        /// Synchronous twin of RunAsSingletonAsync with the same key format and HALTED handling,
        /// but it runs func on a thread-pool task and blocks the caller until func finishes or
        /// timeout seconds pass.
        /// </summary>
        public static IAPIResponse runAsSingleton(Func<IAPIResponse> func, Type returnType, string databaseName = "Collected", string ledger = "", int timeout = 120)
        {
            var functionTimeout = TimeSpan.FromSeconds(timeout); // Timeout for the task
            try
            {
                Logger.SetThreadDatabase(databaseName);
                string methodKey = $"{func.Method.Name}[{ledger}][{databaseName}]";
                if (!MethodProcessingTracker.IsMethodBeingProcessed(methodKey) && MethodProcessingTracker.AddMethodIfNotProcessing(methodKey, Thread.CurrentThread.ManagedThreadId, customTimeout)) //if the method is not already being processed, adds it to the tracker
                {
                    var cts = new CancellationTokenSource();
                    cts.CancelAfter(functionTimeout);

                    try
                    {
                        // The token is only checked before the task starts; once func is running,
                        // cancelling it does not stop func.
                        var functionTask = Task.Run(() => func(), cts.Token);
                        // Wait throws an AggregateException if func throws, so the outer catch
                        // reports the AggregateException's message rather than func's own.
                        if (functionTask.Wait(functionTimeout))
                        {
                            return functionTask.Result; // Access the result
                        }
                        else
                        {
                            cts.Cancel(); // Cancel the task token after the timeout
                            Logger.Error($"{func.Method.Name} timed out after {functionTimeout.TotalSeconds} seconds.");
                            return new APIResponse
                            {
                                Status = "TIMEOUT",
                                Message = $"Method {func.Method.Name} timed out after {functionTimeout.TotalSeconds} seconds."
                            };
                        }
                    }
                    finally
                    {
                        MethodProcessingTracker.RemoveMethod(methodKey, Thread.CurrentThread.ManagedThreadId);// Remove the method from the tracker

                    }
                }
                else
                {
                    Logger.Info("Method " + methodKey + " is already being processed, please try again later.");
                    // Logs the type about to be instantiated, so a failed CreateInstance below can
                    // be traced.
                    Logger.Info(returnType.FullName);
                    IAPIResponse response = Activator.CreateInstance(returnType) as IAPIResponse;
                    if (response != null)
                    {
                        response.Status = "HALTED";
                        response.Message = "Method is already being processed.";
                        return response;
                    }
                    else
                    {
                        throw new InvalidOperationException("Failed to create an instance of " + returnType.FullName + ".");
                    }

                }
            }
            catch (Exception ex)
            {
                Logger.Error($"An error occurred in {func.Method.Name}: {ex.Message}");
                return new APIResponse
                {
                    Status = "ERROR",
                    Message = $"An internal error occurred: {ex.Message}"
                };
            }
            finally
            {
                Logger.ClearThreadDatabase();
            }
        }

        /// <summary>
        /// Guards by method name and ledger only, e.g. key Sync[L1] with no database part, and
        /// skips the separate IsMethodBeingProcessed check. It does not set the logger's thread
        /// database, and when the key is taken it returns ERROR rather than HALTED.
        /// </summary>
        public static IAPIResponse runAsQueuedMultiton(Func<IAPIResponse> func, string ledger = "", int timeout = 30)
        {
            var functionTimeout = TimeSpan.FromSeconds(timeout); // Timeout for the task
            try
            {
                // The tracker receives a fixed 60000 here rather than CustomTimeout.
                if (MethodProcessingTracker.AddMethodIfNotProcessing(func.Method.Name + "[" + ledger + "]", Thread.CurrentThread.ManagedThreadId, 60000)) //adds the method to the tracker
                {
                    var cts = new CancellationTokenSource();
                    cts.CancelAfter(functionTimeout);

                    try
                    {
                        // Started and Completed bracket every run that got the key; Completed is
                        // logged in the finally, so it also appears after timeouts and failures.
                        Logger.Info(func.Method.Name + " Started");
                        var functionTask = Task.Run(() => func(), cts.Token);
                        if (functionTask.Wait(functionTimeout))
                        {
                            return functionTask.Result; // Access the result
                        }
                        else
                        {
                            cts.Cancel(); // Cancel the task token after the timeout
                            Logger.Error($"{func.Method.Name} timed out after {functionTimeout.TotalHours} hours.");
                            return new APIResponse
                            {
                                Status = "TIMEOUT",
                                Message = $"Method {func.Method.Name} timed out after {functionTimeout.TotalHours} hours."
                            };
                        }
                    }
                    finally
                    {
                        MethodProcessingTracker.RemoveMethod(func.Method.Name + "[" + ledger + "]", Thread.CurrentThread.ManagedThreadId);// Remove the method from the tracker
                        Logger.Info(func.Method.Name + " Completed");

                    }
                }
                else
                {
                    // The response type comes from the delegate's declared return type, not from a
                    // parameter; if the created object is not an IAPIResponse, a plain APIResponse
                    // with ERROR is used instead.
                    Type type = func.Method.ReturnType;
                    var response = Activator.CreateInstance(type) as IAPIResponse;
                    if (response != null)
                    {
                        response.Status = "ERROR";
                        response.Message = "Method is already being processed, It looks like it timed out";
                    }
                    else
                    {
                        response = new APIResponse { Status = "ERROR", Message = "Failed to create response instance." };
                    }
                    Logger.Error("Method " + func.Method.Name + " is already being processed, It may have timed out");
                    return response;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"An error occurred in {func.Method.Name}: {ex.Message}");
                return new APIResponse { Status = "ERROR", Message = $"An internal error occurred: {ex.Message}" };
            }
        }


/// <summary>
/// Only scopes the logger's thread database around func; unlike the singleton wrappers it applies
/// no guard or timeout and rethrows exceptions after logging them.
/// </summary>
public static IAPIResponse Run(Func<IAPIResponse> func, string? database = null)
        {
            try
            {
                Logger.SetThreadDatabase(database);
                return func();
            }
            catch (Exception ex)
            {
                Logger.Error("Error in RunWithLogging", ex);
                // throw; keeps the original stack trace, and the finally still clears the thread
                // database before the exception leaves this method.
                throw;
            }
            finally
            {
                Logger.ClearThreadDatabase();
            }
        }
        /// <summary>
        /// Async form of Run; the finally runs only after the awaited func completes or faults, so
        /// the thread database stays set for the whole awaited call.
        /// </summary>
        public static async Task<IAPIResponse> RunAsync(Func<Task<IAPIResponse>> func, string? database = null)
        {
            try
            {
                Logger.SetThreadDatabase(database);
                return await func();
            }
            catch (Exception ex)
            {
                Logger.Error("Error in RunAsync", ex);
                throw;
            }
            finally
            {
                Logger.ClearThreadDatabase();
            }
        }
        /// <summary>
        /// Same pattern for list results, but the database defaults to Collected rather than null.
        /// </summary>
        public static List<T> RunList<T>(Func<List<T>> func, string? database = "Collected") where T : IAPIResponse
        {
            try
            {
                Logger.SetThreadDatabase(database);
                return func();
            }
            catch (Exception ex)
            {
                Logger.Error("Error in RunList", ex);
                throw;
            }
            finally
            {
                Logger.ClearThreadDatabase();
            }
        }
    }
}
