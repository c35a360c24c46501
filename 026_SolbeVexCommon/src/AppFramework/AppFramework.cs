using SolbeVex.Common.Logging;
using System;

namespace SolbeVex.Common.AppFramework
{
    ///<summary>Delegate for async method execution</summary>
    public delegate IAsyncResult AsyncMethodInvoker();

    /// <summary>
    /// Callback run once an async operation finishes, with no result.
    /// </summary>
    public delegate void AsyncResultHandler();

    /// <summary>
    /// Callback run once an async operation finishes, giving a result of type T.
    /// </summary>
    public delegate T AsyncResultHandler<T>();

    public delegate void ExceptionEventHandler(object sender, Exception exception);

    /// <summary>
    /// Raised when an extension is added to or removed from an editable context.
    /// </summary>
    public delegate void ExtensionEventHandler(object sender, Extension extension);

    ///<summary>Object holding an editable context that can be extended</summary>
    ///<typeparam name="TContext">Type of the context</typeparam>
    public interface IEditableContext<TContext> where TContext : EditableContext<TContext>
    {
        ///<summary>Gets the context</summary>
        TContext Context { get; }

        ///<summary>Add an extension</summary>
        ///<param name="extension">The extension to add</param>
        void AddExtension(Extension extension);

        ///<summary>Remove an extension</summary>
        ///<param name="extension">The extension to remove</param>
        void RemoveExtension(Extension extension);
    }

    /// <summary>
    /// Carries a request to show a message box.
    /// </summary>
    public delegate void MessageBoxEventHandler(object sender, MessageBoxEventArgs eventAgrs);

    public delegate void StringEventHandler(object sender, string value);
}
