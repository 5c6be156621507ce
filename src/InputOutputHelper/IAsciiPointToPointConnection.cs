using System;

namespace InputOutputHelper
{
    /// <summary>
    /// A two-party text channel. Each message ends at one of the delimiters given to Open;
    /// MessageReceived is raised once per message, in order, without its delimiter.
    /// </summary>
    public interface IAsciiPointToPointConnection : IDisposable
    {
        event EventHandler<MsgReceivedEventArgs<string>> MessageReceived;

        bool IsOpen { get; }

        void Open(DigitalConnectionParameters parameters, string[] messageDelimiters);

        void CloseIfAny();

        /// <summary>
        /// Writes the text as given; throws when the channel is not open.
        /// </summary>
        void SendMessage(string message);
    }
}
