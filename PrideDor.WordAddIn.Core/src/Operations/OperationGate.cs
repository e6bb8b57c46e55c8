/*
 * Lets only one operation run at a time. TryEnter atomically moves busy from 0 to 1 and hands back
 * a lease, and disposing the lease clears the name and reopens the gate. A caller that loses the
 * race gets false and can read CurrentOperation to say what is running.
 */
using System;
using System.Threading;

namespace PrideDor.WordAddIn.Core.Operations
{
    public sealed class OperationGate
    {
        private int busy;
        private string currentOperation;

        public string CurrentOperation
        {
            get { return currentOperation ?? string.Empty; }
        }

        public bool TryEnter(string operationName, out IDisposable lease)
        {
            if (Interlocked.CompareExchange(ref busy, 1, 0) != 0)
            {
                lease = null;
                return false;
            }

            currentOperation = string.IsNullOrWhiteSpace(operationName) ? "上一项操作" : operationName;
            lease = new Lease(this);
            return true;
        }

        private void Exit()
        {
            currentOperation = null;
            Volatile.Write(ref busy, 0);
        }

        private sealed class Lease : IDisposable
        {
            private OperationGate owner;
            internal Lease(OperationGate owner) { this.owner = owner; }
            /// <summary>
            /// The exchange makes repeated Dispose calls harmless, because only the first one
            /// reaches Exit.
            /// </summary>
            public void Dispose() { var current = Interlocked.Exchange(ref owner, null); if (current != null) current.Exit(); }
        }
    }
}
