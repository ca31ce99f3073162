/*
 * Builds a texture whose left half is white and whose right half is the icon, then wraps it in a
 * two-element native sprite. Any change to position, scale, checked, enabled, tracked or alpha
 * redraws both elements through Update. Update draws them over one rectangle, enlarges it while
 * the button is tracked and enabled, tints the background when checked and fades the icon when
 * disabled.
 */
using RobotStudio.API.Internal;
using ABB.Robotics.RobotStudio.Stations;
using System.Drawing;

namespace RobotStudio.Services.Graphics
{
	class GfxButton : GfxSprite, IApiGfxButton
	{
		public GfxButton(int x, int y, Bitmap icon)
		{
			using (Bitmap b = new Bitmap(icon.Width * 2, icon.Height))
			{
				using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(b))
				{
					// Fill the background texture part
					Rectangle rw = new Rectangle(0, 0, icon.Width, icon.Height);
					using (SolidBrush sb = new SolidBrush(Color.White))
					{
						g.FillRectangle(sb, rw);
                        // Moving the rectangle here makes the DrawImage below put the icon in the
                        // right half, next to the white fill.
                        rw.X += icon.Width;
					}

					// Draw icon image
					g.DrawImage(icon, rw);
				}
                NativeSprite = GfxInterop.Sprite_CreateSprite(2,
                    GfxTextureService.CreateGfxTexture(b, null, TextureType.Regular, false));
			}
            Position = new Point(x, y);
            Size = icon.Size;
			// Scale is set last because 1.25 always differs from its initial zero, so this
			// triggers an Update after Size is known.
			Scale = 1.25f;
		}

		bool _checked;
		public bool Checked 
		{ 
			get { return _checked; }
			set
			{
				if (value != Checked)
				{
					_checked = value;
					Update();
				};
			}
		}
		bool _enabled;
		public bool Enabled 
		{ 
			get { return _enabled; }
			set
			{
				if (value != Enabled)
				{
					_enabled = value;
					Update();
				};
			}
		}

		bool _tracked;
		internal bool Tracked 
		{ 
			get { return _tracked; }
			set
			{
				if (value != Tracked)
				{
					_tracked = value;
					Update();
				};
			}
		}
		float _alpha;
		internal float Alpha
		{
			get { return _alpha; }
			set
			{
				if (value != Alpha)
				{
					_alpha = value;
					Update();
				};
			}
		}
		protected override void Update()
		{
			float scale = Tracked && Enabled ? Scale * 1.2f : Scale;

			// Background
			GfxSpriteElement element = new GfxSpriteElement();
            // Scaling keeps the centre fixed: a 32-wide button at x with scale 1.5 starts at x - 8
            // and is 48 wide.
            element.Position = new GfxVector2(
                (float)(Position.X + Size.Width * 0.5 - Size.Width * 0.5 * scale),
                (float)(Position.Y + Size.Height * 0.5 - Size.Height * 0.5 * scale));
            element.Size = new GfxVector2(Size.Width * scale, Size.Height * scale);
			element.TextureSize = new GfxVector2(0.5f, 1f);
			element.TexturePosition = new GfxVector2(0f, 0f);
			element.Color = new GfxColor(Checked ? Color.FromArgb(250, 166, 79) : Color.White);
			element.Color.a = Alpha - 0.2f;
			GfxInterop.Sprite_SetElement(NativeSprite, 0, element);

			// Foreground
			element.TexturePosition.u = 0.5f;
			element.Color = new GfxColor(1f, 1f, 1f, Alpha);
			if (!Enabled)
			{
				element.Color.a *= 0.5f;
			}
			GfxInterop.Sprite_SetElement(NativeSprite, 1, element);
		}
	}
}
