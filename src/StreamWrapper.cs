/*
 * Exposes a Stream through IGfxStream with a 2048-byte buffer, working in one direction fixed at
 * construction; Read and Write throw InvalidOperationException in the wrong mode. Writes
 * accumulate in the buffer and reach the stream only as full blocks or through Flush.
 */
using System;
using System.IO;

namespace RobotStudio.Services.Graphics
{
	public class StreamWrapper : IGfxStream
	{
		public Stream _stream;
		byte[] _buf;
		const int _bufSize = 2048;
		int _offset;
		int _currentBufSize;
		bool _read;

		public StreamWrapper(Stream stream, bool read)
		{
			_stream = stream;
			_read = read;
			_buf = new byte[_bufSize];
			_offset = 0;
			_currentBufSize = 0;
		}

		public void Read(IntPtr pv, uint cb, out uint pcbRead)
		{
			if (!_read)
				throw new InvalidOperationException();

			pcbRead = 0;

			// Requests are served from buffered bytes, and the buffer is refilled whenever fewer
			// bytes remain than were requested; an empty read from the stream ends with
			// EndOfStreamException.
			int remains = _currentBufSize - _offset;
			while(remains < cb)
			{
				if (remains > 0)
				{
					System.Runtime.InteropServices.Marshal.Copy(_buf, _offset, pv, remains);
					pcbRead += (uint)remains;
					pv = new IntPtr(pv.ToInt64() + remains);
					cb -= (uint)remains;
				}

				_currentBufSize = _stream.Read(_buf, 0, _bufSize);
				if (_currentBufSize == 0)
				    throw new EndOfStreamException();

				_offset = 0;
				remains = _currentBufSize;
			}

			System.Runtime.InteropServices.Marshal.Copy(_buf, _offset, pv, (int)cb);
			_offset += (int)cb;
			pcbRead += cb;
		}

		public void Write(IntPtr pv, uint cb, out uint pcbWritten)
		{
			if (_read)
				throw new InvalidOperationException();

			pcbWritten = 0;

			int remains = _bufSize - _offset;
			// Full buffers are topped up and written out until the rest fits; writing 3000 bytes
			// into an empty buffer sends one 2048-byte block and keeps 952 bytes buffered.
			while (remains < cb)
			{
				if (remains > 0)
				{
					System.Runtime.InteropServices.Marshal.Copy(pv, _buf, _offset, remains);
					pcbWritten += (uint)remains;
					pv = new IntPtr(pv.ToInt64() + remains);
					cb -= (uint)remains;
				}
				_stream.Write(_buf, 0, _bufSize);
				_offset = 0;
				remains = _bufSize;
			}
			System.Runtime.InteropServices.Marshal.Copy(pv, _buf, _offset, (int)cb);
			_offset += (int)cb;
			pcbWritten += cb;
		}

		public void Flush()
		{
			if (_read)
				throw new InvalidOperationException();

			// Only the filled part is written, and the underlying stream's own Flush is not called
			// here.
			if (_offset > 0)
			{
				_stream.Write(_buf, 0, _offset);
				_offset = 0;
			}
		}
	}
}
