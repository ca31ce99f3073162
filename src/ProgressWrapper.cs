/*
 * Adapts progress reports either to a ProgressNotification delegate, rescaled into a start–end
 * sub-range, or to an IProgressCallback that receives the raw value; each constructor sets just
 * one of them.
 */
using ABB.Robotics.RobotStudio;

namespace RobotStudio.Services.Graphics
{
    internal class ProgressWrapper : IGfxProgress
    {
        ProgressNotification _progress;
        IProgressCallback _iprogress;
        double _progressStart;
        double _progressEnd;

        public ProgressWrapper(ProgressNotification progressNotification,
            double progressStart, double progressEnd)
        {
            _progress = progressNotification;
            _progressStart = progressStart;
            _progressEnd = progressEnd;
        }

        public ProgressWrapper(IProgressCallback progress)
        {
            _iprogress = progress;
        }

        /// <summary>
        /// With start 0.2 and end 0.6, a report of 0.5 reaches the delegate as 0.2 + 0.5 * 0.4 =
        /// 0.4.
        /// </summary>
        public void OnProgress(double dProgress)
        {
            // _progress and _iprogress are mutually exclusive.
            if (_progress != null)
                _progress(_progressStart + dProgress * (_progressEnd - _progressStart));
            if (_iprogress != null)
                _iprogress.SetProgress(dProgress);
        }
    }

}
