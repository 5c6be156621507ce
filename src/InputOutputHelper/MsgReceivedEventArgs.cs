/*
 * Carries one received message of type T to event handlers; it is set once, at construction.
 */
using System;

namespace InputOutputHelper
{
    public class MsgReceivedEventArgs<T> : EventArgs
    {
        public MsgReceivedEventArgs(T message)
        {
            Message = message;
        }

        public T Message { get; }
    }
}
