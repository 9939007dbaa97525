using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Liveborn.Upload
{
    /// <summary>
    /// HttpContent that copies the wrapped stream to the request body in chunks and reports the
    /// running byte total after each chunk, so callers can show upload progress.
    /// </summary>
    internal class ProgressEnabledStreamContent : System.Net.Http.HttpContent
    {
        private const int DefaultBufferSize = 16384;
        private readonly IProgress<long> _progressReporter;
        private readonly Stream _content;
        private readonly int _bufferSize;
        private bool _contentConsumed;

        public ProgressEnabledStreamContent(Stream content, IProgress<long> progressReporter, int bufferSize = DefaultBufferSize)
        {
            // A zero or negative size would make every Read return nothing, and the upload would
            // send an empty body.
            if (bufferSize <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(bufferSize));
            }

            _content = content ?? throw new ArgumentNullException(nameof(content));
            _progressReporter = progressReporter;
            _bufferSize = bufferSize;
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            PrepareContent();

            return Task.Run(() =>
            {
                long bytesCopied = 0;
                byte[] buffer = new byte[_bufferSize];

                Zalrevel.BLE.Log.Debug("Starting upload", "SerializeToStreamAsync");
                // The source stream is left open after the copy (Dispose closes it), so a second
                // send, after a redirect or an authentication challenge, can have PrepareContent
                // rewind it.
                {
                    while (true)
                    {
                        int bytesRead = _content.Read(buffer, 0, buffer.Length);

                        if (bytesRead <= 0)
                        {
                            break;
                        }

                        stream.Write(buffer, 0, bytesRead);
                        bytesCopied += bytesRead;
                        // The value passed is cumulative, not per chunk. With a 16384-byte buffer
                        // and 40000 bytes of content, the reports are 16384, 32768 and 40000.
                        _progressReporter?.Report(bytesCopied);
                    }
                }
                Zalrevel.BLE.Log.Debug("Finished upload", "SerializeToStreamAsync");
            });
        }

        protected override bool TryComputeLength(out long length)
        {
            // This needs a stream with a known Length, such as the MemoryStream built in
            // StreamingUpload. A non-seekable stream would throw here.
            length = _content.Length;
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _content.Dispose();
            }

            base.Dispose(disposing);
        }

        private void PrepareContent()
        {
            if (_contentConsumed)
            {
                // If the content needs to be written to a target stream a 2nd time, then the stream must support
                // seeking (e.g. a FileStream), otherwise the stream can't be copied a second time to a target 
                // stream (e.g. a NetworkStream).
                if (_content.CanSeek)
                {
                    // Reset the stream position to 0 so the stream can be copied a second time if needed.
                    _content.Position = 0;
                }
                else
                {
                    // A non-seekable stream that has already been sent cannot be rewound, so a
                    // second serialization has to fail instead of sending an empty body.
                    throw new InvalidOperationException("SR.net_http_content_stream_already_read");
                }
            }

            _contentConsumed = true;
        }
    }
}
