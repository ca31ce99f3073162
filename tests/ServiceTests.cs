/*
 * Tests the shared graphics service. A started service reports advanced lighting support, and a
 * view's centre ray starts at the eye and points at LookAt. A view's sample count is limited to
 * the device maximum, and a forced engine failure is both logged and thrown.
 */
using System;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio.Diagnostics;
using RobotStudio.Services.Graphics;
using Xunit;

namespace Graphics.Tests
{
	public class ServiceTests
	{
		[Fact]
		public void StartedServiceRendersAViewOfAStation()
		{
			Assert.True(Harness.Service.Caps.SupportsAdvancedLighting);
			GraphicView view = Harness.NewView();
			Harness.Show(view, Harness.NewStation());
			Ray ray = Harness.Ui(() => view.RayFromScreenPos(view.Width / 2.0, view.Height / 2.0));
			Vector3 toLookAt = view.LookAt - view.LookFrom;
			Assert.True((ray.origin - view.LookFrom).Length() < 1e-3);
			Assert.True(ray.direction.Dot(toLookAt) / toLookAt.Length() > 0.999);
			Harness.Close(view);
		}

		[Fact]
		public void ViewGetsAtMostTheDevicesSampleCount()
		{
			GraphicView view = Harness.NewView(multiSampleCount: 64);
			// 64 samples are requested, and the view gets the device maximum reported in Caps.
			Assert.Equal(Harness.Service.Caps.MaxMultiSampleCount, view.MultiSampleCount);
			Harness.Close(view);
		}

		[Fact]
		public void FailedEngineStartIsLoggedAndThrown()
		{
			// The variable is set only for this construction of GfxService and is cleared in
			// finally, so other tests in the process start the engine without it.
			Environment.SetEnvironmentVariable("GFX_ENGINE_FAIL", "1");
			int logged = ApplicationLogger.Messages.Count;
			try
			{
				Assert.ThrowsAny<Exception>(() => Harness.Ui(() => new GfxService(true)));
				Assert.True(ApplicationLogger.Messages.Count > logged);
			}
			finally
			{
				Environment.SetEnvironmentVariable("GFX_ENGINE_FAIL", null);
			}
		}
	}
}
