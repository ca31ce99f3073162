/*
 * Base class for sprites that hold a reference on a native sprite handle. Subclasses redraw in
 * Update, which runs only when Position or Scale actually changes; setting Size never calls
 * Update.
 */
using RobotStudio.API.Internal;
using System;
using System.Drawing;

namespace RobotStudio.Services.Graphics
{
	abstract class GfxSprite : IApiGfxSprite, IDisposable
	{
		IntPtr _nativeSprite;
		Point _position;
		float _scale;
		public void Dispose()
		{
			NativeSprite = IntPtr.Zero;
		}
		public IntPtr NativeSprite
		{
			get { return _nativeSprite; }
			// Releases any old handle before adding a reference to the new one, so Dispose, which
			// assigns zero, drops this object's reference.
			protected set
			{
				if (_nativeSprite != IntPtr.Zero)
				{
					GfxInterop.RefCounted_Release(_nativeSprite);
				}
				_nativeSprite = value;
				if (_nativeSprite != IntPtr.Zero)
				{
					GfxInterop.RefCounted_AddRef(_nativeSprite);
				}
			}
		}
		protected abstract void Update();
		public Point Position
		{
			get { return _position; }
			set
			{
				if (value != Position)
				{
					_position = value;
					Update();
				}
			}
		}
		public Size Size { get; protected set; }
		public float Scale
		{
			get { return _scale; }
			set
			{
				if (value != Scale)
				{
					_scale = value;
					Update();
				}
			}
		}
		public Rectangle Rect
		{
			get
			{
				return new Rectangle(Position, Size);
			}
		}
	}
}
