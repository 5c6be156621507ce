using System;
using System.IO;
using System.Text;
using System.Threading;

namespace InputOutputHelper
{
    /// <summary>
    /// What the TCP and serial wrappers share: ASCII text written to one stream, and the messages
    /// read from it.
    /// </summary>
    public abstract class AsciiStreamConnection : IAsciiPointToPointConnection
    {
        private readonly object _sendLock = new object();
        private Stream _stream;
        private string[] _messageDelimiters;

        public event EventHandler<MsgReceivedEventArgs<string>> MessageReceived;

        /// <summary>
        /// True while a stream is there to send to.
        /// </summary>
        public virtual bool IsOpen => _stream != null;

        public void Open(DigitalConnectionParameters parameters, string[] messageDelimiters)
        {
            CloseIfAny();
            _messageDelimiters = messageDelimiters;
            OpenChannel(parameters);
        }

        protected abstract void OpenChannel(DigitalConnectionParameters parameters);

        public abstract void CloseIfAny();

        public void SendMessage(string message)
        {
            var bytes = Encoding.ASCII.GetBytes(message);
            // One lock for all writers, so that messages sent from two threads stay whole.
            lock (_sendLock)
            {
                if (_stream == null)
                    throw new InvalidOperationException("The connection is not open.");
                _stream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Sends to the stream from now on and reads it on a background thread.
        /// </summary>
        protected void ReadMessagesInBackground(Stream stream)
        {
            Attach(stream);
            new Thread(() => ReadMessages(stream)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Sends to the stream and reads it until it ends or is closed.
        /// </summary>
        protected void ReadMessages(Stream stream)
        {
            Attach(stream);
            var buffer = new byte[4096];
            var pending = string.Empty;
            try
            {
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The last piece has no delimiter yet and waits for the next read.
                    var pieces = (pending + Encoding.ASCII.GetString(buffer, 0, count)).Split(_messageDelimiters, StringSplitOptions.None);
                    for (var i = 0; i < pieces.Length - 1; i++)
                        if (pieces[i].Length > 0)
                            MessageReceived?.Invoke(this, new MsgReceivedEventArgs<string>(pieces[i]));
                    pending = pieces[pieces.Length - 1];
                }
            }
            catch (IOException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                lock (_sendLock)
                    if (_stream == stream)
                        _stream = null;
            }
        }

        private void Attach(Stream stream)
        {
            lock (_sendLock)
                _stream = stream;
        }

        public void Dispose()
        {
            CloseIfAny();
        }
    }
}
