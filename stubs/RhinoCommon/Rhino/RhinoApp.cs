// Stand-in for Rhino.RhinoApp: the command line is standard output; work handed to the UI thread is queued and run,
// followed by the Idle event, each time the host pumps its loop (RhinoApp.Pump).
using System.Collections.Concurrent;

namespace Rhino
{
    public static partial class RhinoApp
    {
        private static readonly ConcurrentQueue<(Delegate method, object[] args)> UiQueue = new ConcurrentQueue<(Delegate, object[])>();

        public static event EventHandler Idle;
        public static event EventHandler Initialized;

        public static void WriteLine(string message) => Console.Out.WriteLine(message);
        public static void WriteLine(string format, params object[] args) => Console.Out.WriteLine(format, args);
        public static void Write(string message) => Console.Out.Write(message);

        /// <summary>Queues the call for the UI thread: it runs the next time the host pumps its loop.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            if (method is not null) UiQueue.Enqueue((method, args ?? Array.Empty<object>()));
        }

        /// <summary>The host's loop turn: runs the queued UI work, then raises Idle. Returns the number of queued calls run.</summary>
        public static int Pump()
        {
            int ran = 0;
            int pending = UiQueue.Count;
            while (ran < pending && UiQueue.TryDequeue(out var call))
            {
                ran++;
                call.method.DynamicInvoke(call.args.Length == 0 && call.method.Method.GetParameters().Length > 0 ? new object[call.method.Method.GetParameters().Length] : call.args);
            }
            Idle?.Invoke(null, EventArgs.Empty);
            return ran;
        }

        /// <summary>Raised once by the host when it has started.</summary>
        public static void RaiseInitialized() => Initialized?.Invoke(null, EventArgs.Empty);
    }
}
