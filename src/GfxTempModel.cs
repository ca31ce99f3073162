using System;
using System.Linq;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio.Stations.Forms;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Graphics
{
	/// <summary>
	/// Secondary render list showing a temporary graphics collection: each graphic as push of its
	/// transform, its shape, pop. It is rebuilt whenever something was drawn or deleted.
	/// </summary>
	internal class GfxTempModel : GfxModelBase
	{
		private const int CircleSegments = 48;
		private int _changeCount = -1;

		static GfxTempModel()
		{
			TemporaryGraphicCollection.ShapeBuilder = CreateShape;
		}

		public GfxTempModel(TemporaryGraphicCollection collection) : base(collection, false)
		{
		}

		public override void Update(bool force)
		{
			lock (this)
			{
				var collection = (TemporaryGraphicCollection)RootObject;
				// The count is read before the graphics, so a draw in between is caught next time.
				int changeCount = collection.ChangeCount;
				if (!force && changeCount == _changeCount)
					return;

				BeginUpdate(true);
				int id = 0;
				foreach (TemporaryGraphic graphic in collection.Graphics)
				{
					IGfxShape shape = graphic.Shape;
					if (shape == null)
						continue;
					AddPush(id, GfxRenderFlags.None, graphic.Transform);
					AddShape(id, GfxRenderFlags.None, shape);
					AddPop();
					id++;
				}
				EndUpdate();

				_changeCount = changeCount;
				GfxUpdater.NeedRedraw = true;
			}
		}

		/// <summary>
		/// The display shape of a graphic in its own coordinates (the transform places it):
		/// triangles for spheres, cones and filled circles, lines for the rest.
		/// </summary>
		private static IGfxShape CreateShape(TemporaryGraphic graphic)
		{
			var helper = new GfxSimpleShapeHelper();
			var material = new Material(graphic.Color);
			Vector3[] circle = Enumerable.Range(0, CircleSegments).Select(j => 2 * Math.PI * j / CircleSegments)
				.Select(a => new Vector3(graphic.Radius * Math.Cos(a), graphic.Radius * Math.Sin(a), 0)).ToArray();
			switch (graphic.Type)
			{
				case TemporaryGraphicType.Sphere:
					helper.AddSphere(24, Vector3.ZeroVector, graphic.Radius);
					break;
				case TemporaryGraphicType.Cone:
					helper.AddCylinder(24, Vector3.ZeroVector, graphic.Radius, new Vector3(0, 0, graphic.Height), 0);
					break;
				case TemporaryGraphicType.SurfaceCircle:
					// A fan around the centre (vertex 0), facing +z.
					helper.Vertices.Add(Vector3.ZeroVector);
					helper.Vertices.AddRange(circle);
					helper.Normals.AddRange(Enumerable.Repeat(Vector3.ZVector, CircleSegments + 1));
					for (int j = 0; j < CircleSegments; j++)
						helper.Indices.AddRange(new[] { 0, j + 1, (j + 1) % CircleSegments + 1 });
					break;
				case TemporaryGraphicType.Circle:
					helper.AddLines(true, circle);
					return new GfxShape(helper.CreateWireShape(material, (float)graphic.LineWidth, PickResultType.None));
				default:
					helper.AddLines(false, graphic.Points);
					return new GfxShape(helper.CreateWireShape(material, (float)graphic.LineWidth, PickResultType.None));
			}
			return new GfxShape(helper.CreateTriangleShape(material, MeshFlags.UseMaterial, PickResultType.None, false));
		}
	}
}
