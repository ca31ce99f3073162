// Stand-in for the 3D-mouse driver's COM interop (TDx.TDxInput: Device, Sensor and the sensor's
// vectors). No driver is behind it: a try feeds a reading by calling
// Sensor.Input(tx, ty, tz, rx, ry, rz, angle, period) on the device's Sensor, which stores the
// values and raises SensorInput synchronously on the calling thread while the device is connected.
namespace TDx.TDxInput
{
	public delegate void ISensorEvents_SensorInputEventHandler();

	public class Vector3D
	{
		public double X { get; internal set; }
		public double Y { get; internal set; }
		public double Z { get; internal set; }
	}

	public class AngleAxis
	{
		public double X { get; internal set; }
		public double Y { get; internal set; }
		public double Angle { get; internal set; }
	}

	public class Sensor
	{
		internal bool Connected;

		public event ISensorEvents_SensorInputEventHandler SensorInput;
		public Vector3D Translation { get; } = new Vector3D();
		public AngleAxis Rotation { get; } = new AngleAxis();
		public double Period { get; private set; }

		public void Input(double tx, double ty, double tz, double rx, double ry, double rz, double angle, double period)
		{
			Translation.X = tx; Translation.Y = ty; Translation.Z = tz;
			Rotation.X = rx; Rotation.Y = ry; Rotation.Angle = angle;
			Period = period;
			if (Connected)
				SensorInput?.Invoke();
		}
	}

	public class Device
	{
		public Sensor Sensor { get; } = new Sensor();
		public void Connect() => Sensor.Connected = true;
		public void Disconnect() => Sensor.Connected = false;
	}
}
