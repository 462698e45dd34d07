// Stand-in for the Windows platform API (Windows.Foundation, Windows.Foundation.Collections), which does not exist off Windows.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public struct Rect
    {
        public Rect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Top => Y;
    }

    /// <summary>An asynchronous WinRT operation; awaitable through System.WindowsRuntimeSystemExtensions.</summary>
    public interface IAsyncOperation<TResult>
    {
        TResult GetResults();
    }

    /// <summary>Stand-in: an IAsyncOperation backed by a Task.</summary>
    internal sealed class TaskAsyncOperation<TResult>(Task<TResult> task) : IAsyncOperation<TResult>
    {
        internal Task<TResult> Task { get; } = task;
        public TResult GetResults() => Task.GetAwaiter().GetResult();
    }
}

namespace Windows.Foundation.Collections
{
    public enum CollectionChange
    {
        Reset = 0,
        ItemInserted = 1,
        ItemRemoved = 2,
        ItemChanged = 3,
    }

    public interface IVectorChangedEventArgs
    {
        CollectionChange CollectionChange { get; }
        uint Index { get; }
    }

    internal sealed class VectorChangedEventArgs(CollectionChange change, uint index) : IVectorChangedEventArgs
    {
        public CollectionChange CollectionChange { get; } = change;
        public uint Index { get; } = index;
    }
}

namespace System
{
    /// <summary>Makes WinRT asynchronous operations awaitable, as on Windows.</summary>
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// An operation not built from a Task is finished by calling GetResults at once, which
        /// blocks the caller. On Windows, AsTask waits for the operation's Completed callback
        /// instead.
        /// </summary>
        public static Task<TResult> AsTask<TResult>(this global::Windows.Foundation.IAsyncOperation<TResult> source) =>
            source is global::Windows.Foundation.TaskAsyncOperation<TResult> operation
                ? operation.Task
                : Task.FromResult(source.GetResults());

        public static System.Runtime.CompilerServices.TaskAwaiter<TResult> GetAwaiter<TResult>(
            this global::Windows.Foundation.IAsyncOperation<TResult> source) => source.AsTask().GetAwaiter();
    }
}
