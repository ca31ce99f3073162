using System;
using System.IO;
using System.Runtime.InteropServices;
using ABB.Robotics.RobotStudio;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Graphics
{
	/// <summary>
	/// Creates geometry shapes for the host, loaded from a stream in the engine's format.
	/// </summary>
	internal class GfxShapeFactory : IApiGfxShapeFactory
	{
		/// <summary>
		/// Progress runs from progressStart to progressEnd while the stream is read; a failed load
		/// throws the engine's HRESULT as an exception.
		/// </summary>
		public IGfxGeoShape LoadGeoShape(Stream stream, ProgressNotification progress, double progressStart, double progressEnd)
		{
			IntPtr shape;
			int hr = GfxInterop.GeoShape_LoadFromStream(new StreamWrapper(stream, true), new ProgressWrapper(progress, progressStart, progressEnd), out shape);
			if (hr < 0)
				Marshal.ThrowExceptionForHR(hr);
			return new GfxGeoShape(shape);
		}
	}
}
