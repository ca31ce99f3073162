/*
 * Tests how the graphics service turns roots into models with native render lists, and how those
 * lists follow later changes. The roots are stations, shapes and temporary graphic collections.
 * Each test acquires a model through Harness.Service on the UI thread, changes objects, and calls
 * Update so that UpdateGraphics passes the changes on. It then reads the list back through the
 * GfxEngine library's Test_ functions, or through the model's lookups and transforms. Acquire and
 * release are counted per root; each test releases its models and closes its views at its end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio.Stations.Forms;
using RobotStudio.API.Internal;
using RobotStudio.Services.Graphics;
using Xunit;

namespace Graphics.Tests
{
	public class ModelTests
	{
		/// <summary>
		/// Read-back functions of the native library: command count, up to max state types written
		/// into types, an item's flags, and a bone's matrix.
		/// </summary>
		[DllImport("GfxEngine")] static extern int Test_RenderListCommandCount(IntPtr renderList);
		[DllImport("GfxEngine")] static extern int Test_RenderListStates(IntPtr renderList, int[] types, int max);
		[DllImport("GfxEngine")] static extern int Test_RenderListItem(IntPtr renderList, int id, out int flags);
		[DllImport("GfxEngine")] static extern bool Test_RenderListBone(IntPtr renderList, int id, int i, out GfxMatrix4 m);

		static int[] States(IApiGfxModel m)
		{
			var t = new int[16];
			// Takes only as many entries as the library reports, so at most 16 state types are
			// read.
			return t.Take(Test_RenderListStates(m.NativeRenderList, t, t.Length)).ToArray();
		}

		static int Flags(IApiGfxModel m, IGfxObject o)
		{
			// Only the flags are needed here; the return value is not checked.
			Test_RenderListItem(m.NativeRenderList, o.Gfx.GfxId, out int flags);
			return flags;
		}

		/// <summary>
		/// An unforced update; the forced one appears only where a test needs it.
		/// </summary>
		static void Update() => Harness.Ui(() => Harness.Service.UpdateGraphics(null, false));

		/// <summary>
		/// Value throws if the model has no transform for the object.
		/// </summary>
		static Vector3 Origin(IApiGfxStationModel m, IGfxObject o) => m.GetGlobalTransform(o).Value.Translation;

		static void Near(Vector3 a, Vector3 b) => Assert.True((a - b).Length() < 1e-6, a + " != " + b);

		[Fact]
		public void ModelsAreCountedPerRootAndTheLastReleaseDisposesThem()
		{
			var station = Harness.NewStation();
			var service = Harness.Service;
			IApiGfxModel model = Harness.Ui(() => service.AcquireGfxModel(station));
			// Acquiring the same root again returns the same model and adds to its count, so it
			// takes two releases to dispose.
			Assert.Same(model, Harness.Ui(() => service.AcquireGfxModel(station)));
			Update();
			Assert.True(Test_RenderListCommandCount(model.NativeRenderList) > 0);
			Harness.Ui(() => service.ReleaseGfxModel(station));
			// After the first release the native list still exists.
			Assert.NotEqual(IntPtr.Zero, model.NativeRenderList);
			Harness.Ui(() => service.ReleaseGfxModel(station));
			// The last release disposes the list and zeroes its pointer.
			Assert.Equal(IntPtr.Zero, model.NativeRenderList);
			// A release with no model left for the root throws, as does acquiring an object that
			// is not a root.
			Assert.Throws<KeyNotFoundException>(() => service.ReleaseGfxModel(station));
			Assert.Throws<InvalidOperationException>(() => service.AcquireGfxModel("not a root"));
		}

		[Fact]
		public void StationModelBuildsTheTreeAndFollowsGfxEvents()
		{
			var station = Harness.NewStation();
			var frame = (Frame)station.Gfx.GetGfxChildren().First(o => o is Frame);
			var part = (Part)station.Gfx.GetGfxChildren().First(o => o is Part);
			var bone = station.Add(new GraphicComponent("Bone"));
			part.SetSkeleton(new[] { bone }, new[] { Matrix4.Identity });
			GraphicView view = Harness.NewView();
			var model = (IApiGfxStationModel)Harness.Show(view, station);
			// The command count before the attach, which moving the part under its owner must not
			// change.
			int count = Test_RenderListCommandCount(model.NativeRenderList);
			// The station built by Harness puts its frame at (1, 0, 0).
			Near(new Vector3(1, 0, 0), Origin(model, frame));
			Assert.Same(frame, model.LookupObject(frame.Gfx.GfxId));
			// An unknown id gives null rather than throwing.
			Assert.Null(model.LookupObject(-5));
			Assert.Equal(1, Test_RenderListItem(model.NativeRenderList, part.Gfx.GfxId, out _));
			// Asking for the part's bounding box with true is not supported.
			Assert.Throws<NotSupportedException>(() => model.GetBoundingBox(part, true));

			// Attached: once, under its owner.
			frame.Attach(part);
			Update();
			Assert.Equal(count, Test_RenderListCommandCount(model.NativeRenderList));
			Near(new Vector3(1, 0, 0), Origin(model, part));

			// Transform, render flags, tag.
			frame.Gfx.Matrix = new Matrix4(new Vector3(0, 2, 0));
			bone.Gfx.RenderFlags = GfxRenderFlags.HiddenInGraphics;
			Update();
			Near(new Vector3(0, 2, 0), Origin(model, part));
			// Bit 1 of an item's flags is the hidden flag, set here by HiddenInGraphics on the
			// bone.
			Assert.Equal(1, Flags(model, bone) & 1);
			frame.TagHidden = true;
			Update();
			// Hiding the frame's tag sets the same bit on the frame.
			Assert.Equal(1, Flags(model, frame) & 1);
			frame.TagHidden = false;
			station.Gfx.Matrix = new Matrix4(new Vector3(0, 0, 3));
			Update();
			// Transforms compose down the tree: the station's (0, 0, 3) plus the frame's (0, 2, 0)
			// gives the part (0, 2, 3).
			Near(new Vector3(0, 2, 3), Origin(model, part));

			// A turned bone, in the part's frame.
			bone.Gfx.Matrix = new Matrix4(Vector3.ZVector, Math.PI / 2);
			Update();
			Matrix4 toPart = model.GetGlobalTransform(part).Value;
			toPart.InvertRigid();
			Assert.True(Test_RenderListBone(model.NativeRenderList, part.Gfx.GfxId, 0, out GfxMatrix4 boneMat));
			// The list keeps the bone's matrix relative to the part. Inverting the part's global
			// transform and multiplying it by the bone's global transform gives the expected
			// translation.
			Near((toPart * model.GetGlobalTransform(bone).Value).Translation, boneMat.ToApi(true).Translation);

			// Shape replaced in place (collisions are checked again); one the list cannot replace rebuilds next time.
			GfxUpdater.NeedCheckCollisions = false;
			bone.Gfx.Shape = (IGfxShape)Harness.LoadBox(0.2);
			Update();
			Assert.True(GfxUpdater.NeedCheckCollisions);
			// After the first update the bone's bounding box is still null; it appears only after
			// the second.
			Assert.Null(model.GetBoundingBox(bone, false));
			Update();
			Near(new Vector3(0.2, 0.2, 0.2), model.GetBoundingBox(bone, false).Value.max);
			bone.Gfx.Shape = (IGfxShape)Harness.LoadBox(0.3);
			Update();
			// The next replacement shows at once, after a single update.
			Near(new Vector3(0.3, 0.3, 0.3), model.GetBoundingBox(bone, false).Value.max);

			// Structure on the root.
			var added = station.Add(new Frame("Added"));
			Update();
			Assert.Same(added, model.LookupObject(added.Gfx.GfxId));
			// A frame added to the root gets a shape once the update has run.
			Assert.NotNull(added.Gfx.Shape);

			Harness.Ui(() => Harness.Service.ReleaseGfxModel(station));
			Harness.Close(view);
		}

		[Fact]
		public void RenderStatesAreSentByUsage()
		{
			var station = Harness.NewStation();
			var c = station.Add(new GraphicComponent("C"));
			// Builds a state of the given usage, with a red material whose alpha is given and a
			// plane through the origin.
			GfxRenderState S(GfxRenderStateUsage u, int alpha = 255) =>
				new GfxRenderState { Usage = u, Material = new Material(Color.FromArgb(alpha, Color.Red)), Plane = new Plane(Vector3.ZVector, Vector3.ZeroVector) };
			// A body's states are gathered from its part on the first build.
			var body = new Body(station.Gfx.GetGfxChildren().OfType<Part>().First(), "Body");
			body.Gfx.SetRenderStates(S(GfxRenderStateUsage.Hide));
			var model = Harness.Ui(() => Harness.Service.AcquireGfxModel(station));
			Update();
			// A Hide usage arrives as state type 4.
			Assert.Equal(new[] { 4 }, States(model));
			// A state made with the default view id holds in every view.
			GraphicView view = Harness.NewView();
			Harness.Ui(() => view.AddRenderList(model.NativeRenderList));
			var down = new PickRay { Ray = new Ray(new Vector3(0.05, 0.05, 1), -Vector3.ZVector), ProjType = GraphicProjection.Perspective };
			// A ray straight down at (0.05, 0.05) would hit the 0.1 m box, but the hidden body
			// gives no surface pick.
			Assert.Empty(Harness.Ui(() => view.Pick(down, PickResultType.Surface).ToArray()));
			Harness.Close(view);
			body.Gfx.SetRenderStates();
			Update();
			Assert.Empty(States(model));
			// Set while a rebuild is pending (bodies are not traversed).
			station.Add(new Frame("F"));
			body.Gfx.SetRenderStates(S(GfxRenderStateUsage.Outline));
			Update();
			// An Outline usage arrives as state type 2.
			Assert.Equal(new[] { 2 }, States(model));
			body.Gfx.SetRenderStates();
			c.Gfx.SetRenderStates(S(GfxRenderStateUsage.Outline), S(GfxRenderStateUsage.Effect), S(GfxRenderStateUsage.HighlightAndOutline),
				S(GfxRenderStateUsage.Hide), S(GfxRenderStateUsage.Selection, 239), S(GfxRenderStateUsage.Selection, 240), S(GfxRenderStateUsage.Custom));
			Update();
			// The types follow the usages in order: Outline 2, Effect 8, HighlightAndOutline 3,
			// Hide 4, Custom 0x10. A Selection with alpha 239 gives 0x20, while one with alpha 240
			// gives 8.
			Assert.Equal(new[] { 2, 8, 3, 4, 0x20, 8, 0x10 }, States(model));
			Harness.Ui(() => Harness.Service.UpdateGraphics(null, true));
			// A forced update sends the seven states again without doubling them.
			Assert.Equal(7, States(model).Length);
			c.Gfx.SetRenderStates();
			Update();
			Assert.Empty(States(model));
			Harness.Ui(() => Harness.Service.ReleaseGfxModel(station));
		}

		[Fact]
		public void ShapeModelSelectionReplacesOutlines()
		{
			var shape = Harness.LoadBox(0.1);
			var model = (IApiGfxShapeModel)Harness.Ui(() => Harness.Service.AcquireGfxModel(shape));
			// A loaded box shape gives a list of 3 commands.
			Assert.Equal(3, Test_RenderListCommandCount(model.NativeRenderList));
			model.SetSelection(new[] { 1, 2 });
			// Each selected id gets an outline state (2), and a new selection replaces the
			// previous one.
			Assert.Equal(new[] { 2, 2 }, States(model));
			model.SetSelection(new[] { 2 });
			Assert.Equal(new[] { 2 }, States(model));
			model.SetSelection(new int[0]);
			Assert.Empty(States(model));
			Harness.Ui(() => Harness.Service.ReleaseGfxModel(shape));
		}

		[Fact]
		public void TempModelShowsTheCollectionAndGroupsClear()
		{
			var graphics = new TemporaryGraphicCollection();
			GraphicView view = Harness.NewView();
			var model = Harness.Show(view, graphics);
			var group = new TempGfxGroup();
			group.Add(graphics.DrawSphere(Vector3.ZeroVector, 0.1, Color.Red));
			group.Add(graphics.DrawLine(Vector3.ZeroVector, Vector3.XVector, 2, Color.Blue));
			Update();
			// The sphere and the line give 6 commands.
			Assert.Equal(6, Test_RenderListCommandCount(model.NativeRenderList));
			group.Clear();
			Update();
			Assert.Equal(0, Test_RenderListCommandCount(model.NativeRenderList));
			group.Add(graphics.DrawCircle(Matrix4.Identity, 0.1, 1, Color.Green));
			Update();
			Assert.Equal(3, Test_RenderListCommandCount(model.NativeRenderList));
			group.Clear();
			// Clearing the group also removes its graphics from the collection.
			Assert.Empty(graphics.Graphics);
			Harness.Ui(() => Harness.Service.ReleaseGfxModel(graphics));
			Harness.Close(view);
		}

		[Fact]
		public void UpdateGraphicsRebuildsDependentPathsAndRedrawsOnlyOnChange()
		{
			var station = Harness.NewStation();
			var task = station.Gfx.GetGfxChildren().OfType<RsIrc5Controller>().First().Gfx.GetGfxChildren().OfType<RsTask>().First();
			var path = task.Gfx.GetGfxChildren().OfType<RsPathProcedure>().First();
			var target = task.Gfx.GetGfxChildren().OfType<RsRobTarget>().First(t => t.Name == "Target_1");
			GraphicView view = Harness.NewView();
			Harness.Show(view, station);
			Update();
			// After an update with nothing changed, no redraw is pending.
			Assert.False(GfxUpdater.NeedRedraw);
			double before = path.Gfx.Shape.GetBoundingBox(-1).max.x;
			target.Gfx.Matrix = new Matrix4(new Vector3(1, 0, 0));
			Update();
			Assert.True(GfxUpdater.NeedRedraw);
			// Moving Target_1 by 1 along x rebuilds the path's shape through it and flags a
			// redraw, so its box reaches more than 0.5 further.
			Assert.True(path.Gfx.Shape.GetBoundingBox(-1).max.x > before + 0.5);
			Harness.Ui(() => Harness.Service.ReleaseGfxModel(station));
			Harness.Close(view);
		}
	}
}
