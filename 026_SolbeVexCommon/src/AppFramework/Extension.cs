namespace SolbeVex.Common.AppFramework
{
    ///<summary>An extension that can be added to an editable context (see IEditableContext)</summary>
    public abstract class Extension
    {
    }

    ///<summary>A context that extensions can be added to (see IEditableContext)</summary>
    ///<typeparam name="TContext">Type of the context</typeparam>
    public abstract class EditableContext<TContext> where TContext : EditableContext<TContext>
    {
    }
}
