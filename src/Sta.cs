/*
 * Runs a function on a single-threaded-apartment thread and returns its result, calling it inline
 * when the caller already is STA.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace EvtaLix.Setup
{
    static class Sta
    {
        public static T Run<T>(Func<T> func)
        {
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA) return func();

            T result = default(T);
            Exception error = null;
            var t = new Thread(() => { try { result = func(); } catch (Exception ex) { error = ex; } });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            t.Join();
            // Join blocks until the worker ends; the worker's exception is then rethrown with its
            // original stack trace.
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }
    }
}
