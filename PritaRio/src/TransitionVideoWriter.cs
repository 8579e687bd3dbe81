using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

using OpenCvSharp;

internal sealed partial class TransitionVideoWriter : IImageComparer
{
    private sealed class VideoWriteSession
    {
        public CancellationToken CancelToken;
        public List<UMat> Frames;
        public Channel<Mat> FrameChannel;
        public int FrameCount;
        public VideoWriter VideoOutput;

		#region Encoding

		/// <summary>
		/// Producer: copies each frame into a Mat and writes <see cref="FrameCount"/> clones
		/// of it into the channel. Completes the channel and disposes the frames when done.
		/// </summary>
        internal async Task WriteFramesAsync()
        {
            try
            {
                foreach (var umat in Frames)
                {
                    CancelToken.ThrowIfCancellationRequested();

                    var mat = new Mat();
                    umat.CopyTo(mat);

                    // Each source frame is queued FrameCount times. Every write needs its own
                    // clone because the consumer disposes each frame it reads. A FrameCount of
                    // zero queues nothing for that frame.
                    for (int i = 0; i < FrameCount; i++)
                        await FrameChannel.Writer.WriteAsync(mat.Clone(), CancelToken);
                    mat.Dispose();
                }
            }
            finally
            {
                // The channel is completed in finally so the consumer's read loop can end even
                // after cancellation or an exception. Without this it would wait for more frames
                // forever.
                FrameChannel.Writer.Complete();
                foreach (var umat in Frames)
                    umat.Dispose();
            }
        }

		/// <summary>
		/// Consumer: pops frames off the read side of the channel and writes them
		/// to the OpenCvSharp <see cref="VideoWriter"/>. Runs until the input
		/// stream completes or the channel is closed.
		/// </summary>
		internal async Task ConsumeChannelAsync()
        {
            try
            {
                // This ends once the producer completes the channel, or throws when CancelToken is
                // cancelled.
                await foreach (var frame in FrameChannel.Reader.ReadAllAsync(CancelToken))
                {
                    using (frame)
                    {
                        VideoOutput.Write(frame);
                    }
                }
            }
            finally
            {
                // This runs even if reading throws, so the output is always released and the
                // writer disposed.
                VideoOutput.Release();
                VideoOutput.Dispose();
            }
        }
        #endregion
    }
}
