// Stand-in for Word's Document: the object model over one DocModel (see Model.cs).
using System;

namespace Microsoft.Office.Interop.Word
{
    public partial class Document
    {
        internal readonly DocModel Model = new DocModel();
        internal readonly Application App;

        internal Document(Application application)
        {
            App = application;
        }
    }
}
