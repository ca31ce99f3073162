/*
 * Forwards each error message with its severity to the RobotStudio logger.
 */
namespace RobotStudio.Services.Graphics
{
	class GfxHost : IGfxHost
	{
		public void OnError(string msg, ABB.Robotics.RobotStudio.LogMessageSeverity severity)
		{
			ABB.Robotics.RobotStudio.Logger.AddMessage(new ABB.Robotics.RobotStudio.LogMessage(msg, severity));
		}
	}
}
