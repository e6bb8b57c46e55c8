/*
 * A named undo record with separate start, end and release steps.
 */
namespace PrideDor.WordAddIn.Services
{
    internal interface IUndoRecordHandle
    {
        void Start(string name);
        void End();
        void Release();
    }
}
