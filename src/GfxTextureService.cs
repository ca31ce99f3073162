using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Graphics
{
	/// <summary>
	/// Creates native textures from bitmaps and maps native texture pointers to the host's texture
	/// objects. Every texture it hands out holds one reference here until Dispose.
	/// </summary>
	internal class GfxTextureService : IApiGfxTextureService, IDisposable
	{
		private static readonly object _lock = new object();
		private static readonly List<IntPtr> _created = new List<IntPtr>();
		private static readonly Dictionary<IntPtr, GfxTexture> _textures = new Dictionary<IntPtr, GfxTexture>();
		private readonly Dictionary<GfxBuiltinTexture, GfxTexture> _builtin = new Dictionary<GfxBuiltinTexture, GfxTexture>();

		/// <summary>
		/// The pixels are copied as 32bpp ARGB during the call, so the image may be disposed right
		/// after it.
		/// </summary>
		public static IntPtr CreateGfxTexture(Image image, string fileName, TextureType usage, bool systemTexture)
		{
			GfxTextureData data = new GfxTextureData();
			data.type = GfxTextureType.GfxTexture2D;
			data.usage = usage;
			data.width = image.Width;
			data.height = image.Height;
			data.systemTexture = systemTexture;
			data.fileName = fileName != null ? Marshal.StringToHGlobalUni(fileName) : IntPtr.Zero;
			try
			{
				using (Bitmap bmp = new Bitmap(image))
				{
					BitmapData bits = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
					IntPtr texture = GfxInterop.Texture_CreateFromBitmap(data, bits.Scan0, bits.Stride);
					bmp.UnlockBits(bits);
					if (texture != IntPtr.Zero)
					{
						GfxInterop.RefCounted_AddRef(texture);
						lock (_lock)
							_created.Add(texture);
					}
					return texture;
				}
			}
			finally
			{
				if (data.fileName != IntPtr.Zero)
					Marshal.FreeHGlobal(data.fileName);
			}
		}

		/// <summary>
		/// The host's texture object for a native texture: null for zero, and the same object for
		/// the same pointer, which is kept alive while the object is cached.
		/// </summary>
		public static GfxTexture EnsureTexture(IntPtr nativeTexture)
		{
			if (nativeTexture == IntPtr.Zero)
				return null;
			lock (_lock)
			{
				GfxTexture texture;
				if (!_textures.TryGetValue(nativeTexture, out texture))
				{
					GfxInterop.RefCounted_AddRef(nativeTexture);
					texture = new GfxTexture(nativeTexture, false);
					_textures.Add(nativeTexture, texture);
				}
				return texture;
			}
		}

		/// <summary>
		/// Built once from a generated 32 × 32 bitmap: Point is a white disc with a hard edge,
		/// Sprite a white spot fading out towards its rim.
		/// </summary>
		public GfxTexture GetBuiltinTexture(GfxBuiltinTexture builtin)
		{
			lock (_builtin)
			{
				GfxTexture texture;
				if (!_builtin.TryGetValue(builtin, out texture))
				{
					const int size = 32;
					using (Bitmap bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb))
					{
						for (int y = 0; y < size; y++)
						{
							for (int x = 0; x < size; x++)
							{
								double dx = (x + 0.5) / size * 2 - 1, dy = (y + 0.5) / size * 2 - 1;
								double r = Math.Sqrt(dx * dx + dy * dy);
								double fade = Math.Max(0, 1 - r);
								int alpha = builtin == GfxBuiltinTexture.Point ? (r <= 1 ? 255 : 0) : (int)(255 * fade * fade);
								bmp.SetPixel(x, y, Color.FromArgb(alpha, 255, 255, 255));
							}
						}
						texture = EnsureTexture(CreateGfxTexture(bmp, null, TextureType.Regular, true));
					}
					_builtin.Add(builtin, texture);
				}
				return texture;
			}
		}

		/// <summary>
		/// Releases every reference taken by CreateGfxTexture and EnsureTexture and forgets the
		/// cached objects.
		/// </summary>
		public void Dispose()
		{
			lock (_lock)
			{
				foreach (IntPtr texture in _created)
					GfxInterop.RefCounted_Release(texture);
				foreach (IntPtr texture in _textures.Keys)
					GfxInterop.RefCounted_Release(texture);
				_created.Clear();
				_textures.Clear();
			}
			lock (_builtin)
				_builtin.Clear();
		}
	}
}
