/*
 * Builds or refreshes the native display shape for each graphics object in a batch. UpdateShapes
 * picks a builder from the object's runtime type name, then either swaps the built shape into the
 * object's GfxData or, when the builder hands back the existing shape, raises a shape-state change
 * instead. Cable and particle-system builders reuse the current native shape and update it in
 * place. Frame-like objects (targets, frames, work objects, tools, joint targets) fill a
 * GfxFrameShapeData with six axis endpoints and colours. Light, camera, clip-plane, conveyor and
 * cable shapes are meshed through GfxSimpleShapeHelper.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Diagnostics;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using ParticleSystem = ABB.Robotics.RobotStudio.Stations.ParticleSystem;
using Windows7.Multitouch;
using Windows7.Multitouch.WinForms;

namespace RobotStudio.Services.Graphics
{
	internal class GfxShapeUpdater
	{
		public static void UpdateShapes(IEnumerable<IGfxObject> updateShapes)
		{
			foreach (IGfxObject obj in updateShapes)
			{
				GfxData gfx = obj.Gfx;
				IGfxShape gfxShape = gfx.Shape;
				IGfxShape shape = null;
				try
				{
					// Matching is on the exact type name, so a subclass falls to the default
					// branch and keeps its current shape.
					switch (obj.GetType().Name)
					{
						case "Frame": shape = CreateShape((Frame) obj); break;
						case "RsToolData": shape = CreateShape((RsToolData) obj); break;
						case "RsWorkObject": shape = CreateShape((RsWorkObject) obj); break;
						case "RsPathProcedure": shape = CreateShape((RsPathProcedure) obj); break;
						case "RsTarget": shape = CreateShape((RsTarget) obj); break;
						case "RsJointTarget": shape = CreateShape((RsJointTarget) obj); break;
						case "Camera": shape = CreateShape((Camera) obj); break;
						case "Markup": shape = CreateShape((Markup) obj); break;
						case "Light": shape = CreateShape((Light) obj); break;
						case "ClipPlane": shape = CreateShape((ClipPlane) obj); break;
						case "ParticleSystem":	shape = CreateShape(gfxShape, (ParticleSystem) obj); break;
						case "PointCloud": shape = CreateShape((PointCloud) obj); break;
						case "ConveyorConnection": shape = CreateShape((ConveyorConnection) obj); break;
						case "Cable": shape = CreateShape(gfxShape, (Cable) obj); break;
						default: shape = gfxShape; break;
					}
				}
				catch (Exception e)
				{
					// After a logged exception, shape stays null; if the object had a shape, the
					// check below disposes it and leaves the object with no shape.
					ApplicationLogger.LogException(e);
				}
				// A new or null result disposes the previous native shape before assigning, so
				// each GfxData owns one shape at a time.
				if (shape != gfxShape)
				{
					if (gfx.Shape != null)
					{
						gfx.Shape.Dispose();
					}
					gfx.Shape = shape;
				}
				else if (shape != null)
				{
					// Reached when a builder updated the existing shape in place or the type is
					// unhandled; consumers refresh without replacing the shape.
					GfxEvents.NotifyChange(obj, GfxChange.GfxShapeStates, null); // notify gfx consumers without re-creating gfx
				}
			}
		}

		/// <summary>
		/// Returns null for fewer than two positions, which makes UpdateShapes drop the old shape.
		/// Otherwise the first call builds a mesh with the dynamic flag set to true. Later calls
		/// rebuild the geometry with the flag set to false and push it into the existing native
		/// shape, returning the same object.
		/// </summary>
		private static IGfxShape CreateShape(IGfxShape oldShape, Cable cable)
		{
			if (cable.Positions == null || cable.Positions.Length < 2)
			{
				return null;
			}

			if (oldShape == null)
			{
				GfxSimpleShapeHelper cableShape = new GfxSimpleShapeHelper();
				cableShape.AddCable(24, cable.Radius, cable.Positions, true);
				return new GfxShape(cableShape.CreateTriangleShape(new Material(cable.Color), 0, PickResultType.Root, true));
			}
			else
			{
				GfxSimpleShapeHelper cableShape = new GfxSimpleShapeHelper();
				cableShape.AddCable(24, cable.Radius, cable.Positions, false);
				cableShape.UpdateDynamicShape(oldShape.NativeShape);
				return oldShape;
			}
		}

		private static IGfxShape CreateShape(ConveyorConnection cnvConnection)
		{
			IntPtr nativeShape = GfxInterop.Shape_CreateCompositeShape();

			// Compute bounding box "y" values for shape
			var cnv = cnvConnection.Parent as Conveyor;
			// Default y-range of 0.5 is used when the parent is not a Conveyor or no child has a
			// valid bounding box.
			double yMin = -0.25, yMax = 0.25;
			if (cnv != null)
			{
				BoundingBox targetBb = BoundingBox.Empty;
				// Each child box is mapped by the inverse connection transform times the child
				// transform, giving its extent in the connection's own frame.
				Matrix4 T = cnvConnection.Transform.Matrix.InverseRigid();
				foreach (GraphicComponent g in cnv.ChildInstances)
				{
					BoundingBox elemBb = g.GetBoundingBox(false);
					if (elemBb.IsValid())
					{
						targetBb += elemBb.TransformAffine(T * g.Transform.Matrix);
					}
				}
				if (targetBb.IsValid())
				{
					yMin = targetBb.min.y;
					yMax = targetBb.max.y;
					double h = yMax - yMin;
					// Pads the range evenly to a height of at least 0.5. For example, y from 0.0
					// to 0.2 gives h = 0.2; each side grows by 0.15, giving -0.15 to 0.35.
					if (h < 0.5)
					{
						yMin -= (0.5 - h) * 0.5;
						yMax += (0.5 - h) * 0.5;
					}
				}
			}

			double h2 = yMax - yMin;

			// Create wire shape lines
			var wireShape = new GfxSimpleShapeHelper();
			var triShape = new GfxSimpleShapeHelper();
			var start = new Vector3(0, yMin, 0);
			// The box spans the start window width in x and the y-range, and takes a depth in z
			// equal to that same height.
			var end = new Vector3(cnvConnection.StartWindowWidth, yMax, h2);
			triShape.AddBox(start, end);
			// The closed outline is a rectangle in the x = 0 plane, tracing the box's near face.
			wireShape.AddLines(true, new[] { new Vector3(0, yMin, 0), new Vector3(0, yMax, 0), new Vector3(0, yMax, h2), new Vector3(0, yMin, h2) });
			// Each part is added to the composite only if it produced vertices. The fill is yellow
			// with alpha 64; the outline is opaque yellow.
			if (triShape.Vertices.Count > 0)
				GfxInterop.Shape_AddToCompositeShape(nativeShape, triShape.CreateTriangleShape(new Material(Color.FromArgb(64, Color.Yellow)), MeshFlags.UseMaterial, PickResultType.Markup, false));
			if (wireShape.Vertices.Count > 0)
				GfxInterop.Shape_AddToCompositeShape(nativeShape, wireShape.CreateWireShape(new Material(Color.Yellow), 1.0f, PickResultType.Markup));

			// Create and return IGfxShape
			return new GfxShape(nativeShape);
		}

		private static IGfxShape CreateShape(RsTarget target)
		{
			GfxFrameShapeData data = default(GfxFrameShapeData);

			data.type = GfxFrameType.CoordSys;
			data.gfxId = -1;
			data.lineWidth = 2.0f;

			data.p0 = data.p2 = data.p4 = new GfxVector3(0.0f, 0.0f, 0.0f);

			// Axis length is FrameSize times 1000, or times 1500 on the approach axis in either
			// direction. For example, FrameSize 0.1 with approach Z gives x and y axes of 100 and
			// z of 150.
			uint lengthX = (target.ApproachVector == AxisDirection.X || target.ApproachVector == AxisDirection.MinusX) ? 1500u : 1000u;
			uint lengthY = (target.ApproachVector == AxisDirection.Y || target.ApproachVector == AxisDirection.MinusY) ? 1500u : 1000u;
			uint lengthZ = (target.ApproachVector == AxisDirection.Z || target.ApproachVector == AxisDirection.MinusZ) ? 1500u : 1000u;

			data.p1 = new GfxVector3(target.FrameSize * lengthX, 0, 0);
			data.p3 = new GfxVector3(0, target.FrameSize * lengthY, 0);
			data.p5 = new GfxVector3(0, 0, target.FrameSize * lengthZ);

			// An empty colour gives red, green and blue axes; otherwise all six endpoints share
			// the target colour.
			if (target.Color.IsEmpty)
			{
				data.c0 = data.c1 = new GfxColor(1.0f, 0.0f, 0.0f, 1.0f);
				data.c2 = data.c3 = new GfxColor(0.0f, 1.0f, 0.0f, 1.0f);
				data.c4 = data.c5 = new GfxColor(0.0f, 0.0f, 1.0f, 1.0f);
			}
			else
			{
				data.c0 = data.c1 = data.c2 = data.c3 = data.c4 = data.c5 = new GfxColor(target.Color);
			}

			if (target.ShowName)
			{
				data.label = target.Name;
				data.labelSize = 12.0f;
			}

			IntPtr ptr;
			// With a reference frame, a composite holds the target frame plus a second frame for
			// the reference.
			if (target.ShowReferenceFrame)
			{
				ptr = GfxInterop.Shape_CreateCompositeShape();
				GfxInterop.Shape_AddToCompositeShape(ptr, GfxInterop.Shape_CreateFrameShape(data));

				// always draw from the higher frame of reference
				var glob = target.Gfx.Matrix;
				// The reference matrix is premultiplied by the inverse of the target's global
				// matrix. This expresses the reference frame in the target's local coordinates,
				// since the shape is drawn relative to the target.
				glob.InvertRigid();

				var trf = glob*(target.ReferenceFrame.Matrix);

				// data is reused, so any label set above carries into this second frame. The axes
				// are half of FrameSize, without the 1000 factor, and drawn yellow at line width
				// 1.
				data.lineWidth = 1f;
				data.coordLabels = true;
				data.p0 = data.p2 = data.p4 = GfxVector3.FromPoint(trf.MultiplyPoint(Vector3.ZeroVector));
				data.p1 = GfxVector3.FromPoint(trf.MultiplyPoint(new Vector3(target.FrameSize * 0.5, 0, 0)));
				data.p3 = GfxVector3.FromPoint(trf.MultiplyPoint(new Vector3(0.0, target.FrameSize * 0.5, 0)));
				data.p5 = GfxVector3.FromPoint(trf.MultiplyPoint(new Vector3(0, 0, target.FrameSize * 0.5)));
				data.c0 = data.c1 = data.c2 = data.c3 = data.c4 = data.c5 = new GfxColor(1.0f, 1.0f, 0.0f, 1.0f);

				GfxInterop.Shape_AddToCompositeShape(ptr, GfxInterop.Shape_CreateFrameShape(data));
			}
			else
			{
				ptr = GfxInterop.Shape_CreateFrameShape(data);
			}
			return new GfxShape(ptr);
		}

		private static IGfxShape CreateShape(Frame frame)
		{
			GfxFrameShapeData data = default(GfxFrameShapeData);

			data.type = GfxFrameType.CoordSys;
			data.gfxId = -1;
			data.lineWidth = 2.0f;

			data.p0 = data.p2 = data.p4 = new GfxVector3(0.0f, 0.0f, 0.0f);

			data.p1 = new GfxVector3(frame.FrameSize * 1000, 0, 0);
			data.p3 = new GfxVector3(0, frame.FrameSize * 1000, 0);
			data.p5 = new GfxVector3(0, 0, frame.FrameSize * 1000);

			// Muted axis colours and label size 16, with axis labels always on; only the name
			// label depends on ShowName.
			data.c0 = data.c1 = new GfxColor(0.75f, 0.2f, 0.2f, 1.0f);
			data.c2 = data.c3 = new GfxColor(0.2f, 0.75f, 0.2f, 1.0f);
			data.c4 = data.c5 = new GfxColor(0.2f, 0.2f, 0.75f, 1.0f);

			if (frame.ShowName)
			{
				data.label = frame.Name;
			}

			data.labelSize = 16.0f;
			data.coordLabels = true;

			return new GfxShape(GfxInterop.Shape_CreateFrameShape(data));
		}

		private static IGfxShape CreateShape(RsJointTarget jointTarget)
		{
			GfxFrameShapeData data = default(GfxFrameShapeData);

			data.type = GfxFrameType.CoordSys;
			data.gfxId = -1;
			data.lineWidth = 2.0f;

			data.p0 = data.p2 = data.p4 = new GfxVector3(0.0f, 0.0f, 0.0f);

			data.p1 = new GfxVector3(jointTarget.FrameSize * 1000, 0, 0);
			data.p3 = new GfxVector3(0, jointTarget.FrameSize * 1000, 0);
			data.p5 = new GfxVector3(0, 0, jointTarget.FrameSize * 1000);

			// Pure red, green and blue axes with label size 12 and no axis labels, unlike Frame.
			data.c0 = data.c1 = new GfxColor(1.0f, 0.0f, 0.0f, 1.0f);
			data.c2 = data.c3 = new GfxColor(0.0f, 1.0f, 0.0f, 1.0f);
			data.c4 = data.c5 = new GfxColor(0.0f, 0.0f, 1.0f, 1.0f);

			if (jointTarget.ShowName)
			{
				data.label = jointTarget.Name;
			}

			data.labelSize = 12.0f;

			return new GfxShape(GfxInterop.Shape_CreateFrameShape(data));
		}

		private static IGfxShape CreateShape(RsWorkObject wobj)
		{
			GfxFrameShapeData data = default(GfxFrameShapeData);

			data.type = GfxFrameType.CoordSys;
			data.gfxId = -1;
			data.lineWidth = 2.0f;

			data.p0 = data.p2 = data.p4 = new GfxVector3(0.0f, 0.0f, 0.0f);

			data.p1 = new GfxVector3(wobj.FrameSize * 1000, 0, 0);
			data.p3 = new GfxVector3(0, wobj.FrameSize * 1000, 0);
			data.p5 = new GfxVector3(0, 0, wobj.FrameSize * 1000);

			data.c0 = data.c1 = new GfxColor(0.75f, 0.0f, 0.0f, 1.0f);
			data.c2 = data.c3 = new GfxColor(0.0f, 0.75f, 0.0f, 1.0f);
			data.c4 = data.c5 = new GfxColor(0.0f, 0.0f, 0.75f, 1.0f);

			data.labelSize = 16.0f;

			var trf = wobj.ObjectFrame.Matrix;
			IntPtr ptr;
			// An identity object frame means the user and object frames coincide, so one frame is
			// enough.
			if (trf.IsIdentity())
			{
				// if the user frame is identity just render it as a single frame
				if (wobj.ShowName && wobj.Name != "wobj0")
				{
					data.label = wobj.Name;
				}
				ptr = GfxInterop.Shape_CreateFrameShape(data);
			}
			else
			{
				// if the user frame has a non-identity transform, render two frames
				// (we are using a composite shape as the top level shape)
				ptr = GfxInterop.Shape_CreateCompositeShape();
				if (wobj.ShowName && wobj.Name != "wobj0")
				{
					// The first frame, at the origin, gets the "_of" suffix and is skipped for
					// wobj0.
					data.label = wobj.Name + "_of";
				}
				GfxInterop.Shape_AddToCompositeShape(ptr, GfxInterop.Shape_CreateFrameShape(data));

				// The inverted object frame places the second frame, with axes of FrameSize
				// without the 1000 factor, at the user frame's position relative to the object
				// frame.
				trf.InvertRigid();

				data.p0 = data.p2 = data.p4 = GfxVector3.FromPoint(trf.MultiplyPoint(Vector3.ZeroVector));
				data.p1 = GfxVector3.FromPoint(trf.MultiplyPoint(new Vector3(wobj.FrameSize, 0, 0)));
				data.p3 = GfxVector3.FromPoint(trf.MultiplyPoint(new Vector3(0, wobj.FrameSize, 0)));
				data.p5 = GfxVector3.FromPoint(trf.MultiplyPoint(new Vector3(0, 0, wobj.FrameSize)));

				// This "_uf" label depends only on ShowName.
				if (wobj.ShowName)
				{
					data.label = wobj.Name + "_uf";
				}
				GfxInterop.Shape_AddToCompositeShape(ptr, GfxInterop.Shape_CreateFrameShape(data));
			}
			return new GfxShape(ptr);
		}

		private static IGfxShape CreateShape(RsToolData tool)
		{
			GfxFrameShapeData data = default(GfxFrameShapeData);

			data.type = GfxFrameType.CoordSys;
			data.gfxId = -1;
			data.lineWidth = 2.0f;

			data.p0 = data.p2 = data.p4 = new GfxVector3(0.0f, 0.0f, 0.0f);

			data.p1 = new GfxVector3(tool.FrameSize * 1000, 0, 0);
			data.p3 = new GfxVector3(0, tool.FrameSize * 1000, 0);
			data.p5 = new GfxVector3(0, 0, tool.FrameSize * 1000);

			data.c0 = data.c1 = new GfxColor(0.75f, 0.0f, 0.0f, 1.0f);
			data.c2 = data.c3 = new GfxColor(0.0f, 0.75f, 0.0f, 1.0f);
			data.c4 = data.c5 = new GfxColor(0.0f, 0.0f, 0.75f, 1.0f);

			// The default tool0 frame is drawn without a name label.
			if (tool.ShowName && tool.Name != "tool0")
			{
				data.label = tool.Name;
			}
			data.labelSize = 16.0f;

			return new GfxShape(GfxInterop.Shape_CreateFrameShape(data));
		}

		private static IGfxShape CreateShape(Markup markup)
		{
			GfxMarkupData data = default(GfxMarkupData);
			data.text = markup.Text;
			data.textSize = markup.FontSize;
			data.textColor = new GfxColor(markup.TextColor);
			// Alpha is forced to 1 so text and background are opaque whatever the markup colours
			// carry.
			data.textColor.a = 1f;
			data.backgroundColor = new GfxColor(markup.BackgroundColor);
			data.backgroundColor.a = 1f;
			// The text sits 1.25 font sizes above the anchor; for example, font size 12 gives an
			// offset of 15.
			data.textOffset = new GfxVector2(0f, markup.FontSize * 1.25f);
			// A texture is created only when an image is set; otherwise a null pointer is passed.
			data.pTexture = ((markup.Image != null) ? GfxTextureService.CreateGfxTexture(markup.Image, null, TextureType.RectangleMapping, false) : IntPtr.Zero);
			data.arrow = true;

			return new GfxShape(GfxInterop.Shape_CreateMarkupShape(data));
		}

		private static IGfxShape CreateShape(Light light)
		{
			var helper = new GfxSimpleShapeHelper();
			switch (light.Type)
			{
				case LightType.Ambient:
					helper.AddSphere(24, Vector3.ZeroVector, 0.1);
					break;
				case LightType.Spot:
					// The spot cone runs from z = -0.2 with radius 0.05 to the origin, widened by
					// 0.2·tan(half the spot angle). For example, an angle of π/2 gives 0.05 +
					// 0.2·1 = 0.25.
					helper.AddCylinder(24, new Vector3(0, 0, -0.2), 0.05, Vector3.ZeroVector, 0.05 + 0.2 * Math.Tan(0.5 * light.SpotAngle));
					helper.AddSphere(24, Vector3.ZeroVector, 0.05);
					break;
				case LightType.Directional:
					// Directional lights are drawn as an arrow: a shaft from z = -0.3 to 0.2, then
					// a head narrowing from radius 0.1 to 0 at z = 0.3.
					helper.AddCylinder(24, new Vector3(0, 0, -0.3), 0.05, new Vector3(0, 0, 0.2), 0.05);
					helper.AddCylinder(24, new Vector3(0, 0, 0.2), 0.1, new Vector3(0, 0, 0.3), 0.0);
					break;
				default:
					// Other light types get no shape, so UpdateShapes removes any existing one.
					return null;
			}
			// A disabled light is drawn dark gray instead of its own colour.
			return new GfxShape(helper.CreateTriangleShape(new Material(light.Enabled ? (System.Drawing.Color)light.Color : System.Drawing.Color.DarkGray), 0, PickResultType.Transformation, false));
		}

		private static IGfxShape CreateShape(Camera camera)
		{
			var helper = new GfxSimpleShapeHelper();
			// The body box ends at z = 0, where the lens cylinder starts and extends 0.075 along
			// +z.
			helper.AddBox(new Vector3(-0.15, -0.1, -0.1), new Vector3(0.15, 0.1, 0.0));
			helper.AddCylinder(24, Vector3.ZeroVector, 0.075, new Vector3(0, 0, 0.075), 0.075);
			return new GfxShape(helper.CreateTriangleShape(new Material(Color.LightGray), 0, PickResultType.Transformation, false));
		}

		private static IGfxShape CreateShape(ClipPlane plane)
		{
			var helper = new GfxSimpleShapeHelper();
			// This gives a square of 5 by 5 in the z = 0 plane, centred on the origin.
			const double planeExtent = 2.5;
			helper.Vertices.AddRange(new[]
			{
				new Vector3(-planeExtent, -planeExtent, 0.0),
				new Vector3( planeExtent, -planeExtent, 0.0),
				new Vector3( planeExtent,  planeExtent, 0.0),
				new Vector3(-planeExtent,  planeExtent, 0.0),
			});

			// Two triangles, 0-1-2 and 0-2-3, cover the quad; all four normals point along +Z.
			helper.Indices.AddRange(new[] { 0, 1, 2, 0, 2, 3 });

			helper.Normals.AddRange(new[] { Vector3.ZVector, Vector3.ZVector, Vector3.ZVector, Vector3.ZVector });

			Color color = Color.FromArgb(92, Color.LightYellow);
			return new GfxShape(helper.CreateTriangleShape(new Material(color), MeshFlags.UseMaterial, PickResultType.Transformation, false));
		}

		private static IGfxShape CreateShape(IGfxShape shape, ParticleSystem particleSystem)
		{
			// An existing particle shape receives the new data in place and is returned unchanged.
			// UpdateShapes then only notifies consumers instead of replacing it.
			if (shape != null)
			{
				GfxInterop.Shape_SetParticleSystemData(shape.NativeShape, new GfxParticleSystemData(particleSystem.Data));
			}
			else
			{
				shape = new GfxShape(GfxInterop.Shape_CreateParticleSystem(new GfxParticleSystemData(particleSystem.Data)));
			}
			return shape;
		}

		private static IGfxShape CreateShape(PointCloud pointCloud)
		{
			var pointCloudData = new GfxPointCloudData(pointCloud.Points, pointCloud.Color, pointCloud.Colors, pointCloud.PointSize);
			var shape = new GfxShape(GfxInterop.Shape_CreatePointCloud(pointCloudData));
			// The interop data is disposed right after the native point cloud is created, so it is
			// not held past this call.
			pointCloudData.Dispose();
			return shape;
		}

		private static IGfxShape CreateShape(RsPathProcedure path)
		{
			return GfxPathShapeUpdater.CreateShape(path);
		}
	}
}
